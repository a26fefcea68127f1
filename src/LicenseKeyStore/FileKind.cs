namespace torneTec.SessionManagerGUI.LicenseKeyStore
{
    #region FileKind

    /// <summary>
    /// Type of a given file.
    /// </summary>
    public enum FileKind
    {
        /// <summary>
        /// File is a runtime in terms of text file.
        /// </summary>
        RuntimeFile = 0,

        /// <summary>
        /// File is a key in terms of "pfk", "pak" or "plic".
        /// </summary>
        KeyFile = 1,

        /// <summary>
        /// File is a "zip" one.
        /// </summary>
        ZipFile = 2,

        /// <summary>
        /// File is a "piz" one aka EMV.
        /// </summary>
        PizFile = 3,

        /// <summary>
        /// Unknown file type.
        /// </summary>
        Unknown = 4
    }
    #endregion
}
