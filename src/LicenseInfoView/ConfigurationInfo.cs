namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// A license configuration of the license view (type of <see cref="LicenseInfoView.ConfigurationInfos"/>).
    /// </summary>
    public class ConfigurationInfo
    {
    }
}
