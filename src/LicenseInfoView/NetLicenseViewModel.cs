/*
 * Builds one row per installation set in a shared static table, describing that set's network
 * license server settings, and lets the user edit the server name and port for the selected rows.
 * ReadToCache creates each row and calls Init. Init decides, once and then cached, whether any of
 * the set's runtime license files contain network licenses. If so, it makes sure a license.dat
 * exists next to each license file path, recreating it empty when missing or unreadable, and
 * collects those paths. The first collected file supplies the displayed server and port. Rows
 * without network licenses or without readable settings become read-only and show placeholder
 * text. A tri-state select-all value is kept in step with the row selections, and
 * SetLicServerAndPortForSelected writes new settings to every license.dat of each selected row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;

using torneTec.SessionManagerInterfaces;

using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.FileAccessor;


namespace torneTec.SessionManagerGUI.LicenseInfoView
{    
    public class NetLicenseViewModel : INotifyPropertyChanged
    {        
        #region Attributes
        /// <summary>
        /// Tri-state: null marks a row that is not selectable, because it has no network licenses
        /// or its settings could not be read. Init assigns the real starting value.
        /// </summary>
        private Nullable<bool> isSelected = false;
        /// <summary>
        /// Shared by all rows. ReadToCache only appends to it, so calling it twice without Clear
        /// lists every set twice.
        /// </summary>
        private static ObservableCollection<NetLicenseViewModel> table = new ObservableCollection<NetLicenseViewModel>();

        private string licenseServerName = string.Empty;
        private string licenseServerPort = string.Empty;
            
        /// <summary>
        /// Cache for UsesNetworkLicenses: null until the first check, then that result for the
        /// lifetime of the row.
        /// </summary>
        private Nullable<bool> usesNetworkLicenses;

        /// <summary>
        /// Paths of the license.dat files that Init found, repaired or created, one per license
        /// file path of the set. SaveChangesToDisk writes to all of them.
        /// </summary>
        private List<string> licPaths = new List<string>();
        private IInstallationSet installationset;
        
        #endregion

        #region Properties
        public static ObservableCollection<NetLicenseViewModel> Table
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
        /// Refreshes the cache information.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Refreshes the cache information using the given <c>SessionManager</c>.
        /// </para>
        /// </remarks>
        internal static bool ReadToCache(ISessionManager sessionManager)
        {
            // Each row is added to the table whatever its Init returns. The result is true only if
            // every Init call returned true.
            bool success = true;

            // Copies the sets into a list first, so the loop runs over a snapshot of the session
            // manager's sets.
            List<IInstallationSet> installationsets = new List<IInstallationSet>(sessionManager.InstallationSets);

            NetLicenseViewModel nlvm;
            foreach (IInstallationSet installationset in installationsets)
            {
                nlvm = new NetLicenseViewModel(installationset);
                success &= nlvm.Init();
                table.Add(nlvm);
            }

            return success;
        }

        /// <summary>
        /// A null select-all value (mixed selection) changes nothing. True or false is pushed to
        /// every row with IsNetworkLicense set, including read-only rows whose selection was null.
        /// Rows without network licenses keep their null selection.
        /// </summary>
        public static void UpdateNetLicViewModel(Nullable<bool> selectAll)
        {
            if (!selectAll.HasValue)
                return;

            foreach (NetLicenseViewModel nlvm in table)
            {
                if (nlvm.IsNetworkLicense)
                    nlvm.IsSelected = selectAll.Value;
            }
        }


        #region Private Methods

        /// <summary>
        /// Computes the select-all state after one row's selection changes to newVal, using newVal
        /// for that row in place of its stored IsSelected. It returns null as soon as both a
        /// selected and an unselected network row have been seen. Example: with three network rows,
        /// two of them selected, changing the third to true gives true, and changing it to false
        /// gives null. With no network rows at all, the result is true.
        /// </summary>
        public static Nullable<bool> UpdateSelectAllNetLic(NetLicenseViewModel model, Nullable<bool> oldVal, Nullable<bool> newVal)
        {
            #region Preconditions
            // A null new value makes the select-all state null without scanning the table.
            if (!newVal.HasValue)
            {
                return null;
            }
            #endregion

            bool allTrue = true;
            bool allFalse = true;
            foreach (NetLicenseViewModel nlvm in table)
            {
                if (nlvm.IsNetworkLicense)
                {
                    if (object.ReferenceEquals(nlvm, model))
                    {
                        if (newVal.Value)
                        {
                            allFalse = false;
                        }
                        else
                        {
                            allTrue = false;
                        }
                    }
                    else
                    {
                        // Rows whose selection is null are skipped, so they push the result
                        // neither towards true nor towards false.
                        if (!nlvm.IsSelected.HasValue)
                        {
                            continue;
                        }
                        else if (nlvm.IsSelected.Value)
                        {
                            allFalse = false;
                        }
                        else
                        {
                            allTrue = false;
                        }
                    }

                    if (!allFalse && !allTrue)
                    {
                        return null;
                    }
                }

            }
            return allTrue;
        }
        
        private NetLicenseViewModel(IInstallationSet installationset)
        {
            this.installationset = installationset;
            // Placeholder state until Init runs. The null cache forces the first
            // UsesNetworkLicenses call to scan the license files.
            IsReadOnly = false;
            IsNetworkLicense = false;
            usesNetworkLicenses = null;
        }

        /// <summary>
        /// Must be called once after construction; the display fields mean nothing before that.
        /// Each call appends to licPaths again.
        /// </summary>
        public bool Init()
        {
            IEnumerable<string> licenseFilePaths = installationset.LicenseFilePaths;

            if(UsesNetworkLicenses())
            {
                try
                {
                    string licFile;
                    string serverName, unused, port;

                    foreach (string licenseFilePath in licenseFilePaths)
                    {
                        // The license.dat path comes from the directory of each license file: for
                        // example, dir\rt.lic gives dir\license.dat. Two license files in the same
                        // directory therefore add the same path twice.
                        licFile = Path.GetDirectoryName(licenseFilePath);
                        licFile = Path.Combine(licFile, "license.dat");
                        if (File.Exists(licFile))
                        {
                            unused = string.Empty;
                            // An existing file that cannot be parsed is logged and overwritten
                            // with an empty server and port.
                            if (!NetLicenseFileAccessor.Read(licFile, out serverName, out unused, out port))
                            {                                
                                //In case of syntax error overwrite file with empty license.dat.
                                MessageHandler.GetInstance().WriteToLog(string.Format("License.dat syntax error - erasing old - creating empty new: {0}", licFile), true);
                                NetLicenseFileAccessor.Write(licFile, string.Empty, string.Empty);
                            }
                        }
                        else
                        {
                            // This scenario occurs, if network licenses were installed only once, but installationsets are used
                            // which require dedicated network license ports. To resolve the issue, 
                            // when creating the view model an empty license.dat is automatically created.

                            MessageHandler.GetInstance().WriteToLog(string.Format("Create empty license.dat: {0}", licFile), false);
                            NetLicenseFileAccessor.Write(licFile, string.Empty, string.Empty);
                        }
                        // The path is added whether the file was read, repaired or newly created.
                        licPaths.Add(licFile);
                    }
                }
                catch (Exception x)
                {
                    // An exception ends the loop early. licPaths keeps only the paths added before
                    // it, and the next block decides the display from those.
                    MessageHandler.GetInstance().WriteExceptionToLog(string.Format("Failed to read network licenses for installation set: {0},{1}", installationset.DisplayName, installationset.RootDirectory), x, true);
                }
            }
            

            // Uses the cached result, so the license files are not scanned a second time.
            if (UsesNetworkLicenses())
            {
                string unused;
                string serverName, serverPort;

                // The first license path is used as reference for the displayed server settings.
                // Reading above may have failed; in this case the settings are shown as not available.

                unused = string.Empty;
                // The count check covers the case where the loop above threw before adding any
                // path. Either failure marks the row as a network license that is read-only, shows
                // '-----', and sets a null selection, which UpdateSelectAllNetLic ignores while it
                // stays null.
                if (licPaths.Count == 0 || !NetLicenseFileAccessor.Read(licPaths[0], out serverName, out unused, out serverPort))
                {
                    IsSelected = null;
                    IsNetworkLicense = true;
                    IsReadOnly = true;
                    LicenseServerName = "-----";
                    LicenseServerPort = "-----";
                }
                else
                {
                    IsSelected = false;
                    IsNetworkLicense = true;
                    IsReadOnly = false;
                    LicenseServerName = serverName;
                    LicenseServerPort = serverPort;
                }

                
            }
            else
            {
                // Sets without network licenses get '#####', which differs from the '-----' shown
                // when reading failed. IsNetworkLicense false keeps these rows out of all
                // select-all handling.
                IsSelected = null;
                IsNetworkLicense = false;
                IsReadOnly = true;                                          
                LicenseServerName = "#####";
                LicenseServerPort = "#####";    
            }
            return true;
        }

        
        /// <summary>
        /// Scans the set's license file paths at most once and caches the answer. It is true as
        /// soon as one file loads and reports network licenses, and false if none does or the set
        /// has no paths. A file that fails to load counts as one without network licenses, and the
        /// scan moves on.
        /// </summary>
        private bool UsesNetworkLicenses()
        {
            if (!usesNetworkLicenses.HasValue)
            {
                usesNetworkLicenses = false;
                IEnumerable<string> licenseFilePaths = installationset.LicenseFilePaths;
                bool error = false;
                RuntimeLicenseFileAccessor rlfa;
                foreach (string licenseFilePath in licenseFilePaths)
                {
                    rlfa = new RuntimeLicenseFileAccessor();
                    if ( rlfa.TryLoad(licenseFilePath) && rlfa.ContainsNetworkLicenses())
                    {
                        usesNetworkLicenses = true;
                        break;
                    }
                    else
                    {
                        if (error)
                            break;
                    }
                    
                }
                    
            }
            return usesNetworkLicenses.Value;
        }
        #endregion
        #endregion

        #region Bindings        
        public string InstallationName 
        {
            get
            {
                return installationset.DisplayName;
            }
        }



        /// <summary>
        /// Raises IsSelected only on a real change, and a change between null and a value counts as
        /// one.
        /// </summary>
        public Nullable<bool> IsSelected
        {
            get
            {
                return isSelected;
            }

            set
            {
                if (value != isSelected)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }                
            }
        }

        public string InstallationRoot 
        { 
            get
            {
                return installationset.RootDirectory;
            }        
        }

        public string LicenseServerName
        {
            get
            {
                return licenseServerName;
            }

            set
            {
                if (value != licenseServerName)
                {
                    licenseServerName = value;
                    OnPropertyChanged("LicenseServerName");                    
                }
            }
        }

        public string LicenseServerPort
        {
            get
            {
                return licenseServerPort;
            }


            set
            {
                if (value != licenseServerPort)
                {
                    licenseServerPort = value;
                    OnPropertyChanged("LicenseServerPort");                    
                }                              
            }
        }

        public bool IsReadOnly
        {
            get;
            set;
        }

        public bool IsNetworkLicense
        {
            get;
            set;
        }

        /// <summary>
        /// Depends only on the cached network-license check, so it offers editing even for rows
        /// whose settings could not be read.
        /// </summary>
        public string ToolTip
        {
            get
            {                
                if (UsesNetworkLicenses())
                {
                    return
                        "Enter the license servers name and port here. To edit multiple installations at one time select the installations first.";
                }
                else
                {
                    return
                        "License server settings cannot be edited for this installation. Possible reasons are e.g. that network licenses are not available (have not been installed) for this installation set or (network) licenses are not required at all.";
                }                              
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler to a local before the null check, so a handler removed between the
        /// check and the call cannot cause a call on null.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler h = this.PropertyChanged;
            if (h != null)
                h(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Writes the row's current server and port to every license.dat in licPaths, not only the
        /// first one whose values are shown. A failed write is logged for that file, and the loop
        /// continues.
        /// </summary>
        internal static void SaveChangesToDisk(NetLicenseViewModel nlvm)
        {
            string serverName = nlvm.LicenseServerName;
            string port = nlvm.LicenseServerPort;

            foreach(string filePath in nlvm.licPaths)
            {
                if (!NetLicenseFileAccessor.Write(filePath, serverName, port))
                {
                    MessageHandler.GetInstance().WriteToLog(string.Format("Failed writing license.dat: {0}, {1}, {2}", filePath, serverName, port), true);
                }
            }
        }

        /// <summary>
        /// Only rows whose selection is true are changed; null and false rows are skipped. Each
        /// changed row is written to disk at once.
        /// </summary>
        internal static void SetLicServerAndPortForSelected(string serverName, string serverPort)
        {
            foreach (NetLicenseViewModel nlvm in table)
            {
                if ((nlvm.IsSelected ?? false))
                { 
                    nlvm.LicenseServerName = serverName;
                    nlvm.LicenseServerPort = serverPort;
                    NetLicenseViewModel.SaveChangesToDisk(nlvm);
                }
            }
        }

    }
}
