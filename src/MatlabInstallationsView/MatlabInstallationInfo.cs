namespace torneTec.SessionManagerGUI.MatlabInstallationsView
{
    using System.ComponentModel;
    using torneTec.Common.Matlab;

    /// <summary>
    /// A MATLAB installation of the MATLAB integration view and whether the torneTec hook is installed in it.
    /// </summary>
    public class MatlabInstallationInfo : INotifyPropertyChanged
    {
        private string integrationStatus;
        private string actionText;

        /// <summary>
        /// Initializes a new instance of the MatlabInstallationInfo class.
        /// </summary>
        /// <param name="installService">Install service of the MATLAB installation.</param>
        public MatlabInstallationInfo(IInstallService installService)
        {
            // Every descriptive property reads through this service on each get. None of them are
            // cached or raise PropertyChanged, so a bound UI does not see later changes to them.
            this.InstallService = installService;
        }

        /// <summary>
        /// Gets the install service of the MATLAB installation.
        /// </summary>
        public IInstallService InstallService { get; private set; }

        /// <summary>
        /// Gets the root directory of the MATLAB installation.
        /// </summary>
        public string MatlabRootDirectory
        {
            get { return this.InstallService.MatlabRootFullPath; }
        }

        /// <summary>
        /// Gets the MATLAB release, e.g. R2018b.
        /// </summary>
        public string Release
        {
            get { return this.InstallService.MatlabRelease; }
        }

        /// <summary>
        /// Gets the MATLAB version, e.g. 9.5.
        /// </summary>
        public string MatlabVersion
        {
            get { return this.InstallService.MatlabVersionShort; }
        }

        /// <summary>
        /// Gets whether it is a 32 or 64 bit installation.
        /// </summary>
        public string BitVersion
        {
            // Any installation not reported as native 64-bit is shown as 32 Bit.
            get { return this.InstallService.IsNative64Bit ? "64 Bit" : "32 Bit"; }
        }

        /// <summary>
        /// Gets the text telling whether the torneTec hook is installed.
        /// </summary>
        public string IntegrationStatus
        {
            // Null until InitializeUIState or SetIntegrationStatus has run.
            get { return this.integrationStatus; }
        }

        /// <summary>
        /// Gets the text of the integration button: what it will do.
        /// </summary>
        public string ActionText
        {
            // Null until InitializeUIState or SetActionText has run.
            get { return this.actionText; }
        }

        /// <summary>
        /// Sets status and action text from the current state of the torneTec hook.
        /// </summary>
        public void InitializeUIState()
        {
            // The hook state is read once, and both texts are derived from that single value so
            // they stay consistent.
            bool isHookInstalled = this.InstallService.IsDSMatlabHookInstalled;
            this.SetIntegrationStatus(isHookInstalled);
            this.SetActionText(isHookInstalled);
        }

        /// <summary>
        /// Sets the status text.
        /// </summary>
        /// <param name="isHookInstalled">Whether the torneTec hook is installed.</param>
        public void SetIntegrationStatus(bool isHookInstalled)
        {
            this.integrationStatus = isHookInstalled ? "torneTec integration installed" : "torneTec integration not installed";
            // The name passed must match the property name exactly, or bindings to
            // IntegrationStatus are not refreshed.
            this.OnPropertyChanged("IntegrationStatus");
        }

        /// <summary>
        /// Sets the text of the integration button.
        /// </summary>
        /// <param name="isHookInstalled">Whether the torneTec hook is installed.</param>
        public void SetActionText(bool isHookInstalled)
        {
            this.actionText = isHookInstalled ? "Remove Integration" : "Install Integration";
            // The name passed must match the property name exactly, or the button caption is not
            // refreshed.
            this.OnPropertyChanged("ActionText");
        }

        #region Implementation of INotifyPropertyChanged interface

        /// <summary>
        /// An event that clients can use to be notified whenever a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises an event.
        /// </summary>
        /// <param name="property">value of a property</param>
        public void OnPropertyChanged(string property)
        {
            // PropertyChanged is null while nothing is bound, so raising it then would throw.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        #endregion // Implementation of INotifyPropertyChanged interface
    }
}
