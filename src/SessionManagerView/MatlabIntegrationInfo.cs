using System;
using System.Windows;
using System.ComponentModel;

using torneTec.Common.Matlab;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerInterfaces.Enums;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Class providing most information to integrate a matlab installation into an installation set.
    /// </summary>
    public class MatlabIntegrationInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="installService">Install Service that represents a matlab installation</param>
        /// <param name="matlabIntegrationInfo">Matlab integration info that contains all information about matlab integrations</param>
        /// <param name="installationSet">Installation set, that the integration will use</param>
        /// <param name="matlabQuery">Matlab query that can operate on matlab installations.</param>
        public MatlabIntegrationInfo(IInstallService installService, IMatlabIntegrationInfo matlabIntegrationInfo, InstallationSetInfo installationSet, IMatlabQuery matlabQuery)
        {
            this.InstallationSet = installationSet;
            this.MatlabIntegration = matlabIntegrationInfo;
            this.InstallService = installService;
            this.MatlabQuery = matlabQuery;
        }

        #region Properties

        #region private Properties

        /// <summary>
        /// The installation set
        /// </summary>
        internal InstallationSetInfo InstallationSet
        {
            get;
            private set;
        }

        /// <summary>
        /// The matlab integration
        /// </summary>
        internal IMatlabIntegrationInfo MatlabIntegration
        {
            get;
            private set;
        }

        /// <summary>
        /// Install service for a matlab installation
        /// </summary>
        internal IInstallService InstallService
        {
            get;
            private set;
        }

        /// <summary>
        /// IMatlab query to operate with matlab installations
        /// </summary>
        internal IMatlabQuery MatlabQuery
        {
            get;
            private set;
        }

        #endregion private Properties

        #region bool IsMatlabInstallationConnectable

        /// <summary>
        /// Determines whether a matlab version is connectable or not.
        /// </summary>
        public bool IsMatlabInstallationConnectable
        {
            // The backing field is isCheckBoxEnabled. The setter notifies on every assignment,
            // even when the value is unchanged.
            get
            {
                return this.isCheckBoxEnabled;
            }

            set
            {
                this.isCheckBoxEnabled = value;
                this.OnPropertyChanged("IsMatlabInstallationConnectable");
            }
        }
        #endregion bool IsMatlabInstallationConnectable

        #region IsRCPAndHILLess72
        /// <summary>
        /// Determines if the installation set is HIL and RCP opposition and hil version is smaller
        /// than 72
        /// </summary>
        private bool IsRCPAndHILLess72
        {
            get
            {
                return this.InstallationSet.IsRCPAndHILLess72;
            }
        }
        #endregion

        #region bool HasPreferredMatlab
        /// <summary>
        /// Determines if the given installation set has a preferred matlab.
        /// </summary>
        public bool HasPreferredMatlab
        {
            get
            {
                return InstallationSet.HasPreferredMatlab;
            }
        }
        #endregion

        #region bool IsPreferred
        /// <summary>
        /// Null means not yet computed. The getter computes the value once through
        /// PreferredMatlabHandler and caches it. SetIsChecked resets it to null so the next read
        /// recomputes.
        /// </summary>
        private bool? isPreferred = null;

        /// <summary>
        /// Determines whether the current matlab installation is the preferred one or not.
        /// </summary>
        public bool IsPreferred
        {
            get
            {
                if (!this.isPreferred.HasValue)
                {
                    PreferredMatlabHandler preferredMatlabHandler = new PreferredMatlabHandler(MatlabIntegration);
                    this.isPreferred = preferredMatlabHandler.IsPreferredMatlabInstallation(InstallationSet, InstallService);
                }

                return this.isPreferred.Value;
            }

            // Only the cached value changes and is announced. Nothing here writes a preference
            // back to MatlabIntegration.
            set
            {
                if (!this.isPreferred.HasValue || value != this.isPreferred.Value)
                {
                    this.isPreferred = value;
                    this.OnPropertyChanged("IsPreferred");
                }
            }
        }
        #endregion

        /// <summary>
        /// The getter overwrites this on every read, so the setter compares against the last value
        /// read. A set before any read always goes through to SetIsChecked.
        /// </summary>
        bool? isChecked = null;
        #region bool IsChecked
        /// <summary>
        /// Determines whether this matlab installation is integrated or not
        /// </summary>
        public bool IsChecked
        {
            get
            {
                // For RcpAndHil below 7.2 and for Release sets, the state comes from the classic
                // MATLAB association. It is compared case-insensitively with this MATLAB root.
                // Newer sets use the per-root list in MatlabIntegration.
                if (this.IsRCPAndHILLess72 == true)
                {
                    string matlabForRCP;

                    bool hasMatlabPathForRCP = MatlabQuery.GetMatlabInstallationForClassicTornetecInstallation(InstallationSet.RootDirectory, out matlabForRCP);
                    if (hasMatlabPathForRCP == true)
                    {
                        isChecked = string.Equals(matlabForRCP, this.InstallService.MatlabRootFullPath,StringComparison.OrdinalIgnoreCase) ;
                    }
                    else
                    {
                        isChecked = false;
                    }
                }
                else
                {
                    isChecked = this.MatlabIntegration.IsIntegrated(InstallationSet.RootDirectory, InstallService.MatlabRootFullPath);
                }
                // Both branches above assign isChecked, so the cast cannot see null.
                return (bool)this.isChecked;
            }
            set
            {
                if (this.isChecked.HasValue == true)
                {
                    if (this.isChecked.Value != value)
                    {
                        this.SetIsChecked(value); 
                    }
                }
                else
                {
                    this.SetIsChecked(value); 
                }
            }
        }

        /// <summary>
        /// Toggles the current state of whether this matlab version is integrated or not
        /// </summary>
        private void SetIsChecked(bool value)
        {
            // Order: record the integration, add the hook DLLs, save, then notify. Any exception
            // is logged and stops the rest, so neither notification is raised.
            try
            {
                if (value == true)
                {
                    if (this.InstallService.IsDSMatlabHookInstalled == true)
                    {
                        // The notice about unofficially supported versions is shown before
                        // anything is recorded or copied.
                        this.SwitchToNotOfficiallySupportedMatlab();

                        // Add matlab version to the installation sets list of connectable matlab versions
                        this.MatlabIntegration.SetIntegrated(this.InstallationSet.RootDirectory, InstallService.MatlabRootFullPath);
                        
                        // Add the matlab hook dlls to the installation set bin folder
                        this.InstallService.AddDsMatlabHook();
                    }
                    else if (this.InstallService.CanAddDsMatlabHook == true)
                    {
                        this.SwitchToNotOfficiallySupportedMatlab();

                        // Add matlab version to the installation sets list of connectable matlab versions
                        this.MatlabIntegration.SetIntegrated(this.InstallationSet.RootDirectory, InstallService.MatlabRootFullPath);
                        
                        // Add the matlab hook dlls to the installation set bin folder
                        this.InstallService.AddDsMatlabHook();
                    }
                    else
                    {
                        // When the hook is neither installed nor addable, nothing is recorded.
                        // SaveChanges below still runs with no pending change.
                        MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.Msg_CannotAddDsMatlabHook, Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Exclamation, false);
                    }
                }
                else
                {
                    // Remove matlab version to the installation sets list of connectable matlab versions
                    this.MatlabIntegration.ClearIntegrated(this.InstallationSet.RootDirectory, InstallService.MatlabRootFullPath);
                }
                
                // Write the changes of the matlab integration
                this.MatlabIntegration.SaveChanges();

                this.OnPropertyChanged("IsChecked");
                // This is cleared after saving, because a changed integration can change which
                // MATLAB is preferred. The next IsPreferred read recomputes it.
                this.isPreferred = null;
                this.OnPropertyChanged("IsPreferred");
            }
            catch (Exception ex)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Toggling matlab startup integration failed.", ex, true);
            }
        }


        #endregion IsChecked

        /// <summary>
        /// The supported list depends on the installation set's platform. Any other platform leaves
        /// the list null, skips the check and returns true. An empty list means no version matches,
        /// so the notice is shown. Versions match through AreVersionsEqual on the short version,
        /// not by string equality.
        /// </summary>
        private bool SwitchToNotOfficiallySupportedMatlab()
        {
            bool isContinueOperationWithSelectedDLLChange = true;

            System.Collections.Generic.IEnumerable<string> supportedMatlabVersions = null;
            if (this.InstallationSet.InstallationSet.PlatformType == PlatformType.Type32Bit)
            {
                supportedMatlabVersions = this.InstallationSet.InstallationSet.SupportedMatlabVersions32Bit;
            }
            else if (this.InstallationSet.InstallationSet.PlatformType == PlatformType.Type64Bit)
            {
                supportedMatlabVersions = this.InstallationSet.InstallationSet.SupportedMatlabVersions64Bit;
            }
            if (supportedMatlabVersions != null)
            {
                bool isMatlabSupported = false;
                foreach (string supportedMatlabVersion in supportedMatlabVersions)
                {
                    if (this.MatlabQuery.AreVersionsEqual(supportedMatlabVersion, InstallService.MatlabVersionShort) == true)
                    {
                        isMatlabSupported = true;
                        break;
                    }
                }

                if (isMatlabSupported == false)
                {

                    MessageBoxResult result = MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.SmView_OfficiallySupported, Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
                    // The box offers only OK, so this is true whenever the dialog reports OK.
                    isContinueOperationWithSelectedDLLChange = (result == MessageBoxResult.OK);
                }
            }

            return isContinueOperationWithSelectedDLLChange;
        }

        #region string MatlabRootDirectory

        /// <summary>
        /// Gets the matlab root directory.
        /// </summary>
        public string MatlabRootDirectory
        {
            get
            {
                return this.InstallService.MatlabRootFullPath;
            }
        }
        # endregion MatlabRootDirectory

        #region string Release
        /// <summary>
        /// Gets the release of the current matlab version
        /// </summary>
        public string Release
        {
            get
            {
                // An unverified installation gives an empty string. The bitness comes from
                // IsNative64Bit of the MATLAB installation, not from the installation set. For
                // example, release "R2010b" on native 64 bit gives "R2010b (64 Bit)".
                if (InstallService.VerifyMatlabInstallation() == true)
                {
                    return InstallService.MatlabRelease + " (" + (InstallService.IsNative64Bit ? "64 Bit" : "32 Bit") + ")";
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        #endregion

        #region string BitVersion {get, set}
        /// <summary>
        /// Gets the its a 32 or 64 bit version
        /// </summary>
        public string BitVersion
        {
            get;
            set;
        }
        #endregion

        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// Raised when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Method that raises "OnPropertyChanged" events to update the GUI...
        /// </summary>
        /// <param name="property"></param>
        public void OnPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        #endregion
        #region private fields

        /// <summary>
        /// Determines whether a matlab version is connectable or not.
        /// </summary>
        private bool isCheckBoxEnabled;
        #endregion private fields

    }
}
