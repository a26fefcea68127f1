/*
 * Keeps one shared list of key-file rows for display, built up per key disk. Add loads the disk's
 * local key file through an installation key file accessor. For each key item the accessor yields,
 * Add creates one row and puts it both into the shared Table and into that disk view model's own
 * KeyInfo list. Remove uses the per-disk list to take exactly those rows back out of Table and
 * then empties it, so calling Add and Remove per disk keeps the two lists in step. Row getters
 * read straight through to the disk view model and the key item.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public class InstallationKeyInfo
    {
        #region Attributes
        /// <summary>
        /// Static, so every row from every disk lands in this one list. Being an
        /// ObservableCollection, it raises change notifications on each Add, Remove and Clear.
        /// </summary>
        private static ObservableCollection<InstallationKeyInfo> table = new ObservableCollection<InstallationKeyInfo>();

        private KeyDiskViewModel kdvm;
        private FileAccessor.KeyFileItem kfi;
        #endregion

        #region Properties
        public static ObservableCollection<InstallationKeyInfo> Table
        {
            get { return table; }
        }
        #endregion

        #region Methods
        public static void Clear()
        {
            table.Clear();
        }

        /// <summary>
        /// Walks the disk's KeyInfo list rather than the shared Table, so only the rows Add created
        /// for this disk are removed and rows from other disks stay. KeyInfo is emptied afterwards,
        /// so a second call for the same disk removes nothing.
        /// </summary>
        internal static void Remove(KeyDiskViewModel kdvm)
        {           
            foreach(InstallationKeyInfo info in kdvm.KeyInfo)
            {
                Table.Remove(info);
            }

            kdvm.KeyInfo.Clear();            
        }

        internal static void Add(KeyDiskViewModel kdvm)
        {
            FileInfo fi = kdvm.Item.LocalFullPath;
            FileAccessor.InstallationKeyFileAccessor fa = new FileAccessor.InstallationKeyFileAccessor();
            // If the key file cannot be parsed, the failure is logged as an error and the method
            // returns before adding any row for this disk.
            if (!fa.TryLoad(fi.FullName))
            {
                UserMessages.MessageHandler.GetInstance().WriteToLog("Failed parsing keyfile: " + fi.FullName, true);
                return;
            }

            InstallationKeyInfo info;
            // One row per key item in the file. Each row goes into both lists so that Remove can
            // later find it by disk.
            foreach(FileAccessor.KeyFileItem item in fa.KeyFileItems)
            {
                info = new InstallationKeyInfo(kdvm, item);
                Table.Add(info);
                kdvm.KeyInfo.Add(info);
            }
            
           
        }

        #region Private Methods
        /// <summary>
        /// Private, so rows are only created through Add, which registers every row in both lists.
        /// </summary>
        private InstallationKeyInfo(KeyDiskViewModel kdvm, FileAccessor.KeyFileItem item)
        {
            this.kdvm = kdvm;
            this.kfi = item;
        }

        /// <summary>
        /// Looks up the release by the key item's CD build number, converted to text, and its CD
        /// version. Whatever the lookup returns is passed on unchanged.
        /// </summary>
        private string DetermineInstallationSetName()
        {
            //search for the release entry corresponding to the key file version
            string installationsetName = FileAccessor.ReleasesAccessor.GetInstance().GetReleaseByCDBuildNumberAndVersion(kfi.CdBuildNumber.ToString(), kfi.CdVersion);
            return installationsetName;
        }
        #endregion
        
        #endregion

        #region Bindings        
        public string Filename 
        {
            get
            {
                return kdvm.Path;
            }
        }
        public string KeyName
        {
            get
            {
                return kfi.KeyName;
            }
        }
        public string Product 
        {
            get
            {
                return "TBD AlexM";
            }
        }
        public string Version
        {
            get
            {
                return kfi.Version;
            }
        }
        public string CDBuildNo
        {
            get
            {
                return kfi.CdBuildNumber.ToString();
            }
        }
        public string CDVersion
        {
            get
            {
                return kfi.CdVersion;
            }
        }

        /// <summary>
        /// Computed by a fresh release lookup on every read; nothing is cached.
        /// </summary>
        public string CDName
        {
            get
            {
                return DetermineInstallationSetName();                
            }
        }
        #endregion
    }
}
