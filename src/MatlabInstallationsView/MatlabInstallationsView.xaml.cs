namespace torneTec.SessionManagerGUI.MatlabInstallationsView
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using System.Windows.Input;
    using torneTec.Common.Matlab;
    using torneTec.SessionManagerGUI.Properties;
    using torneTec.SessionManagerGUI.SessionManagerView;
    using torneTec.SessionManagerGUI.UserMessages;
    using torneTec.SessionManagerInterfaces;
    using torneTec.SessionManagerInterfaces.Exceptions;
    using Button = System.Windows.Controls.Button;
    using KeyEventArgs = System.Windows.Input.KeyEventArgs;
    using UserControl = System.Windows.Controls.UserControl;

    /// <summary>
    /// View of information and actions for matlab integrations.
    /// </summary>
    public partial class MatlabInstallationsView : UserControl, IUpdateView, INotifyPropertyChanged
    {
        /// <summary>
        /// Access to the InstallServiceProvider instance
        /// </summary>
        private InstallServiceProvider mlService;

        /// <summary>
        /// Reference to matlab installation query
        /// </summary>
        private IMatlabQuery mlQuery;

        /// <summary>
        /// The current custom torneTec Matlab installation path
        /// </summary>
        private string currentMatlabPath;

        /// <summary>
        /// Initializes a new instance of the MatlabInstallationsView class.
        /// </summary>
        /// <param name="sessionManager">Reference to the session manager </param>
        public MatlabInstallationsView(ISessionManager sessionManager)
        {
            this.mlService = ApplicationState.GetInstance().MatlabServiceProvider;
            this.mlQuery = ApplicationState.GetInstance().MatlabServiceProvider.CreateMatlabQuery();
            this.MlInstallations = new ObservableCollection<MatlabInstallationInfo>();
            this.MruMatlabPaths = new ObservableCollection<string>();

            this.InitializeComponent();

            // This must run after InitializeComponent, because it writes to comboBox_MatlabPath.
            this.LoadSettingsToMRU();

            this.AssembleMatlabInstallations();

            // Sorting is set up after the list is filled. The selection of Items[0] below relies
            // on it.
            this.SetSortingOrderOfListboxes();

            if (this.listBoxMatlabInstallations.Items.Count > 0)
            {
                // Clearing the selection first means that assigning item 0 is a real change and
                // raises SelectionChanged, even if item 0 was already selected. Items[0] is the
                // first entry in the sorted view, because the sort descriptions are applied before
                // this point.
                this.listBoxMatlabInstallations.SelectedItem = null;
                this.listBoxMatlabInstallations.SelectedItem = this.listBoxMatlabInstallations.Items[0];
                this.listBoxMatlabInstallations.ScrollIntoView(this.listBoxMatlabInstallations.Items[0]);
            }
            else
            {
                this.listBoxMatlabInstallations.SelectedItem = null;
            }
        }

        /// <summary>
        /// Sets the sorting order of the Listbox.
        /// </summary>
        private void SetSortingOrderOfListboxes()
        {
            // Sort keys apply in order: Release first, then MatlabVersion, BitVersion and root
            // directory as tie-breakers. The names are strings and must match public properties of
            // MatlabInstallationInfo, so renaming a property is not caught at compile time.
            this.listBoxMatlabInstallations.Items.SortDescriptions.Clear();
            this.listBoxMatlabInstallations.Items.SortDescriptions.Add(
                new SortDescription("Release", ListSortDirection.Ascending));
            this.listBoxMatlabInstallations.Items.SortDescriptions.Add(
                new SortDescription("MatlabVersion", ListSortDirection.Ascending));
            this.listBoxMatlabInstallations.Items.SortDescriptions.Add(
                new SortDescription("BitVersion", ListSortDirection.Ascending));
            this.listBoxMatlabInstallations.Items.SortDescriptions.Add(
                new SortDescription("MatlabRootDirectory", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Gets a value indicating whether the DSMatlabHook DLL was already successfully called, 
        /// thus being active, and integrates torneTec products in COMPATIBLE Matlab Installations.
        /// </summary>
        public bool IsTornetecMatlabIntegrationInstalled
        {
            get
            {
                // Read through from ApplicationState on every access. This class raises no change
                // notification for it.
                return ApplicationState.GetInstance().IsTornetecMatlabIntegrationInstalled;
            }
        }

        /// <summary>
        /// Gets or sets a collection of MatlabInstallationInfo data for each installed instance of Matlab.
        /// </summary>
        public ObservableCollection<MatlabInstallationInfo> MlInstallations { get; set; }

        /// <summary>
        /// Gets or sets a collection of the previously used matlab installation paths.
        /// </summary>
        public ObservableCollection<string> MruMatlabPaths { get; set; }

        /// <summary>
        /// Gets or sets the currently custom torneTec Matlab installation path.
        /// </summary>
        public string CurrentMatlabPath
        {
            get
            {
                return currentMatlabPath;
            }

            set
            {
                this.currentMatlabPath = value;
                this.OnPropertyChanged("CurrentMatlabPath");

                // The value is stored and the change is raised before validation, so an invalid
                // path stays in CurrentMatlabPath even though the setter then throws. Null, empty
                // or whitespace values are accepted without an exception.
                if (!this.IsValidMatlabInstallationPath(value) && !string.IsNullOrWhiteSpace(value))
                {
                    throw new SessionManagerException("Not a valid MATLAB installation path.");
                }
            }
        }

        /// <summary>
        /// Gets or sets the current custom torneTec Matlab installation path validation message.
        /// </summary>
        public string CurrentMatlabPathValidationStatusMessage { get; set; }

        /// <summary>
        /// Method to fill the list view with Matlab installations info
        /// </summary>
        private void AssembleMatlabInstallations()
        {
            // A failure in any installation stops the loop. Entries added before the failure stay
            // in the view.
            try
            {
                var matlabIntegrationInfo = this.mlService.CreateMatlabIntegrationInfo();
                matlabIntegrationInfo.Initialize();
                var mlInstallations = matlabIntegrationInfo.GetMatlabInstallations(MatlabPlatformFilter.All);

                IInstallService installService;

                foreach (string item in mlInstallations)
                {
                    installService = this.mlService.CreateInstallService(item);
                    CreateMatlabInstallationInfo(installService);
                }
            }
            catch (System.Exception exc)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Failed assembling matlab installations for view: ", exc, true);
            }
        }

        /// <summary>
        /// Handles Mru List Events.
        /// </summary>
        /// <param name="newPath">Value of new Path.</param>
        private void MRUHandler(string newPath)
        {
            // add the path only if it is not already present, dropping the oldest entry when the list is full
            if (!this.MruMatlabPaths.Contains(newPath))
            {
                // The list holds at most four paths. New paths are appended, so index 0 is the
                // oldest. Example: adding E to A,B,C,D gives B,C,D,E. An existing path is not
                // moved to the end, and Contains compares case-sensitively.
                if (this.MruMatlabPaths.Count >= 4)
                {
                    this.MruMatlabPaths.RemoveAt(0);
                }

                this.MruMatlabPaths.Add(newPath);
            }
        }

        /// <summary>
        /// Deserializes the stored MRU list paths from the last run to the MRU list
        /// </summary>
        private void LoadSettingsToMRU()
        {
            string mruMatlabPath = Settings.Default.MruMatlabPath;

            if (mruMatlabPath != string.Empty)
            {
                // split the string with the delimiter ';'
                string[] splitPaths = mruMatlabPath.Split(new[] { ';' });

                // add each item, but not the Empty ones, to the list
                foreach (var item in splitPaths)
                {
                    // Empty segments are skipped, so "A;;B;" loads as A and B. Loading does not
                    // apply the four-entry limit or remove duplicates.
                    if (item != string.Empty)
                    {
                        this.MruMatlabPaths.Add(item);
                    }
                }
            }

            if (this.MruMatlabPaths.Count > 0)
            {
                // The last stored entry is treated as the most recent and is shown as the initial
                // path.
                this.comboBox_MatlabPath.Text = this.MruMatlabPaths[this.MruMatlabPaths.Count - 1];
            }
        }

        /// <summary>
        /// Serializes the MRU list paths to the string setting.
        /// </summary>
        private void SaveMRUToSettings()
        {
            // Serialize entries of MRU list
            string mruString = string.Empty;
            foreach (string path in this.MruMatlabPaths)
            {
                mruString += path;
                mruString += ";";
            }

            // if empty the whole list dont attempt to remove the last, useles character
            if (mruString.Length > 0)
            {
                // Drops the trailing delimiter. Example: A,B becomes "A;B". An empty list stores
                // the empty string.
                mruString = mruString.Remove(mruString.Length - 1);
            }

            Settings.Default.MruMatlabPath = mruString;
            // Persists immediately, so the list survives even if the view closes abnormally.
            Settings.Default.Save();
        }

        /// <summary>
        /// Creates a Matlab install info from the path given.
        /// </summary>
        /// <param name="installService">Install Service of Matlab installation.</param>
        private void CreateMatlabInstallationInfo(IInstallService installService)
        {
            MatlabInstallationInfo matlabInfo = new MatlabInstallationInfo(installService);

            this.AddToViewIfRequired(matlabInfo);
        }

        /// <summary>
        /// Only add to the matlab installations if it is not already present.
        /// </summary>
        /// <param name="mlInfo">Installations info to be added.</param>
        private void AddToViewIfRequired(MatlabInstallationInfo mlInfo)
        {
            MatlabInstallationInfo matlabInfo = null;

            foreach (MatlabInstallationInfo installInfo in this.MlInstallations)
            {
                // Duplicates are detected by root path, ignoring case, so "C:\ML" and "c:\ml"
                // count as the same installation. If several entries match, the last one is
                // selected.
                if (installInfo.InstallService.MatlabRootFullPath.Equals(mlInfo.InstallService.MatlabRootFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    matlabInfo = installInfo;
                }
            }

            if (matlabInfo == null)
            {
                // The entry is added to the collection before its UI state is initialized.
                this.MlInstallations.Add(mlInfo);
                mlInfo.InitializeUIState();

                // Save new custom Matlab installation to list
                if (ApplicationState.GetInstance().IsMatlabIntegrationWorkingProperly)
                {
                    try
                    {
                        IMatlabIntegrationInfo mlSetInfo = ApplicationState.GetInstance().MatlabServiceProvider.CreateMatlabIntegrationInfo();
                        mlSetInfo.Initialize();
                        mlSetInfo.AddMatlabInstallation(mlInfo.InstallService.MatlabRootFullPath);
                        mlSetInfo.SaveChanges();

                        MessageHandler.GetInstance().WriteToLog("Added new Matlab installation.", false);
                    }
                    catch (System.Exception exc)
                    {
                        MessageHandler.GetInstance().WriteExceptionToLog("Adding new Matlab installation failed.", exc, true);
                    }
                }
                else
                {
                    MessageHandler.GetInstance().WriteToLog("Adding new Matlab installation omitted due to insufficient file access rights.", true);
                }
            }
            else
            {
                MessageHandler.GetInstance().WriteToLog("Trying to add an already added instance of a Matlab installation.", false);
                // For a duplicate, the existing row is selected instead of adding a second one.
                this.listBoxMatlabInstallations.SelectedItem = matlabInfo;
            }
        }

        /// <summary>
        /// Add a custom matlab installation to the list via path
        /// </summary>
        /// <param name="path">Location of matlab installation</param>
        private void AddMatlabInstallationByPath(string path)
        {
            // The install service is created only after validation, and only valid paths enter the
            // MRU list.
            if (this.IsValidMatlabInstallationPath(path))
            {
                IInstallService installService = this.mlService.CreateInstallService(path);
                this.CreateMatlabInstallationInfo(installService);
                this.MRUHandler(path);
            }
            else
            {
                MessageHandler.GetInstance().WriteToLogAndDisplay(
                    string.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_InvalidMatlabInstallationPath, path),
                    torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    false);
            }
        }

        /// <summary>
        /// Checks if a path is the valid Installation directory of Matlab,
        /// respecting the VerifyMatlabInstallation of the install service
        /// </summary>
        /// <param name="path">Installation directory of matlab</param>
        /// <returns>true if valid Matlab installation, false otherwise</returns>
        private bool IsValidMatlabInstallationPath(string path)
        {
            bool pathIsValid = false;

            if (string.IsNullOrEmpty(path))
            {
                // Besides returning a result, this method updates the validation message as a side
                // effect. A valid path leaves the previous message unchanged.
                this.CurrentMatlabPathValidationStatusMessage = torneTec.SessionManagerGUI.Properties.Resources.Info_InvalidMatlabInstallationPath;
                return false;
            }

            DirectoryInfo matlabInstallationPath = new DirectoryInfo(@path);
            if (matlabInstallationPath.Exists)
            {
                IInstallService installService = this.mlService.CreateInstallService(path);
                if (installService.VerifyMatlabInstallation())
                {
                    pathIsValid = true;
                }
                else
                {
                    // The directory exists but failed VerifyMatlabInstallation. This uses a
                    // different message from the missing-path case.
                    this.CurrentMatlabPathValidationStatusMessage = torneTec.SessionManagerGUI.Properties.Resources.Info_InvalidMatlabInstallationPath_1;
                }
            }
            else
            {
                this.CurrentMatlabPathValidationStatusMessage = torneTec.SessionManagerGUI.Properties.Resources.Info_InvalidMatlabInstallationPath;
            }

            return pathIsValid;
        }

        /// <summary>
        /// Event handler that is fired when the window is about to close.
        /// </summary>
        /// <param name="sender">Source of the event</param>
        /// <param name="e">Cancel event</param>
        internal void IsClosing(object sender, CancelEventArgs e)
        {
            // Store all previously used Matlab installation paths
            this.SaveMRUToSettings();
        }

        /// <summary>
        /// Check if all preconditions for removing a matlab installation are met from the InstallationManager.
        /// Delete MATLAB entry from DSMI file.
        /// </summary>
        private void HandleUserRequestToDeleteMatlabIntegrationEntry()
        {
            MatlabInstallationInfo selectedMlInstallation = this.listBoxMatlabInstallations.SelectedItem as MatlabInstallationInfo;

            if (selectedMlInstallation == null)
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Could not determine the MATLAB installation to be removed.", true);
                return;
            }

            InstallServiceProvider isp = ApplicationState.GetInstance().MatlabServiceProvider;
            IMatlabIntegrationInfo mii = isp.CreateMatlabIntegrationInfo();
            mii.Initialize();

            // Remove DSMatlab integration if present
            if (selectedMlInstallation.InstallService.IsDSMatlabHookInstalled)
            {
                // If the hook is installed but cannot be removed, the entry stays in the list and
                // the integration info is left untouched. The hook is always removed before the
                // entry.
                if (selectedMlInstallation.InstallService.CanRemoveDsMatlabHook)
                {
                    selectedMlInstallation.InstallService.RemoveDsMatlabHook();
                    PerformUserRequestToDeleteMatlabIntegrationEntry(selectedMlInstallation, mii);
                }
                else
                {
                    MessageHandler.GetInstance().WriteToLogAndDisplay(
                        torneTec.SessionManagerGUI.Properties.Resources.Msg_RemoveMatlabHook,
                        torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information,
                        true);
                }
            }
            else
            {
                PerformUserRequestToDeleteMatlabIntegrationEntry(selectedMlInstallation, mii);
            }
        }

        /// <summary>
        /// Main Logic of the Remove Button, for Removing a custom Matlab installation entry.
        /// </summary>
        /// <param name="info">installation information of the removed matlab installation.</param>
        /// <param name="mii">initialized matlab integration info used to remove the entry.</param>
        private void PerformUserRequestToDeleteMatlabIntegrationEntry(MatlabInstallationInfo info, IMatlabIntegrationInfo mii)
        {
            // The row is removed from the view first, so it disappears even if persisting the
            // removal fails below.
            this.MlInstallations.Remove(info);

            // remove the Matlab installation from application state
            try
            {
                mii.RemoveMatlabInstallation(info.InstallService.MatlabRootFullPath);
                mii.SaveChanges();
            }
            catch (System.Exception exc)
            {
                MessageHandler.GetInstance().WriteExceptionToLog(string.Format("Failed to remove custom MATLAB installation '{0}'", info.InstallService.MatlabRootFullPath), exc, true);
            }
        }

        /// <summary>
        /// The main logic of the matlab intagration Button.
        /// Handles if intagration is already there, and then removes it, and vice versa.
        /// </summary>
        /// <param name="sender">Source object</param>
        /// <param name="e">Event arguments for bubbled routing event</param>
        private void buttonMatlabIntegration_Click(object sender, RoutedEventArgs e)
        {
            MatlabInstallationInfo mlInfo = this.listBoxMatlabInstallations.SelectedItem as MatlabInstallationInfo;
            if (mlInfo == null)
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Selected Matlab Installation could not be identified.", true);
                return;
            }

            if (mlInfo.InstallService.IsDSMatlabHookInstalled)
            {
                if (mlInfo.InstallService.CanRemoveDsMatlabHook)
                {
                    this.UninstallDSMatlabHook(mlInfo);
                    // Associated products are cleared only after the hook was removed, and only on
                    // this path. Adding a hook clears nothing.
                    this.ClearAssociatedTornetecProducts(mlInfo);
                }
                else
                {
                    MessageHandler.GetInstance().WriteToLogAndDisplay(
                        torneTec.SessionManagerGUI.Properties.Resources.Msg_CannotRemoveDsMatlabHook,
                        torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation,
                        false);
                }
            }
            else
            {
                if (mlInfo.InstallService.CanAddDsMatlabHook)
                {
                    this.InstallDSMatlabHook(mlInfo);
                }
                else
                {
                    MessageHandler.GetInstance().WriteToLogAndDisplay(
                        torneTec.SessionManagerGUI.Properties.Resources.Msg_CannotAddDsMatlabHook,
                        torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation,
                        false);
                }
            }
        }

        /// <summary>
        /// Clears the associated torneTec products, installed with a Matlab installation
        /// </summary>
        /// <param name="mlInfo">The ml info.</param>
        private void ClearAssociatedTornetecProducts(MatlabInstallationInfo mlInfo)
        {
            // need to remove instances of torneTec products installed with this Matlab installation.
            InstallServiceProvider isp = ApplicationState.GetInstance().MatlabServiceProvider;

            IMatlabQuery mlquery = isp.CreateMatlabQuery();
            IMatlabIntegrationInfo mii = isp.CreateMatlabIntegrationInfo();
            mii.Initialize();

            IList<string> associatedInstallationSets = mii.GetAssociatedInstallationsSets(mlInfo.MatlabRootDirectory);

            try
            {
                // Changes are saved after each set. If one set fails, the sets already cleared
                // stay saved and the remaining ones are skipped.
                foreach (var instSetName in associatedInstallationSets)
                {
                    mii.ClearIntegrated(instSetName, mlInfo.MatlabRootDirectory);
                    mii.SaveChanges();
                }
            }
            catch (System.Exception exc)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Failed when clearing associated torneTec products for matlab installation: " + mlInfo.MatlabRootDirectory, exc, true);
            }

            // Update the current preferred matlab after this clear
            PreferredMatlabHandler mle = new PreferredMatlabHandler(mii);
            // This runs outside the try block, so the preferred MATLAB is recomputed even when
            // clearing failed part way.
            mle.ReInitializePreferredMatlab();
        }

        /// <summary>
        /// Installs the DS matlab hook, to make it possible to integrate torneTec products
        /// </summary>
        /// <param name="mlInfo">The ml information.</param>
        private void InstallDSMatlabHook(MatlabInstallationInfo mlInfo)
        {
            try
            {
                mlInfo.InstallService.AddDsMatlabHook();

                // Integration status and action text change only after the hook call returns. On
                // an exception, the UI keeps its previous state.
                mlInfo.SetIntegrationStatus(true);
                mlInfo.SetActionText(true);
            }
            catch (System.Exception exc)
            {
                MessageHandler.GetInstance().WriteToLogAndDisplay(
                    torneTec.SessionManagerGUI.Properties.Resources.Msg_CannotAddDsMatlabHook,
                    torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation,
                    false);

                MessageHandler.GetInstance().WriteExceptionToLog("Adding MATLAB hook failed.", exc, true);
            }
        }

        /// <summary>
        /// Uninstalls the DS matlab hook.
        /// </summary>
        /// <param name="mlInfo">The ml information.</param>
        private void UninstallDSMatlabHook(MatlabInstallationInfo mlInfo)
        {
            try
            {
                mlInfo.InstallService.RemoveDsMatlabHook();

                // As with installing, the UI state is flipped only after the hook call has
                // succeeded.
                mlInfo.SetIntegrationStatus(false);
                mlInfo.SetActionText(false);
            }
            catch (System.Exception exc)
            {
                MessageHandler.GetInstance().WriteToLogAndDisplay(
                    torneTec.SessionManagerGUI.Properties.Resources.Msg_CannotRemoveDsMatlabHook,
                    torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation,
                    false);

                MessageHandler.GetInstance().WriteExceptionToLog("Removing MATLAB hook failed.", exc, true);
            }
        }

        /// <summary>
        /// The method is called if a the remove integration button is clicked
        /// </summary>
        /// <param name="sender">Source object</param>
        /// <param name="e">Event arguments for bubbled routing event</param>
        private void buttonRemoveIntegration_Click(object sender, RoutedEventArgs e)
        {
            this.HandleUserRequestToDeleteMatlabIntegrationEntry();
        }

        /// <summary>
        /// Handles Delete-button event
        /// </summary>
        /// <param name="sender">Source object</param>
        /// <param name="e">Event arguments for bubbled routing event</param>
        private void listBoxMatlabInstallations_KeyUp(object sender, KeyEventArgs e)
        {
            // Delete goes through the same checks as the remove button, including the hook removal
            // rules.
            if (e.Key == Key.Delete)
            {
                this.HandleUserRequestToDeleteMatlabIntegrationEntry();
            }
        }

        /// <summary>
        /// Handles Return-key event
        /// </summary>
        /// <param name="sender">Source object</param>
        /// <param name="e">Event arguments for bubbled routing event</param>
        private void comboBox_MatlabPath_KeyUp(object sender, KeyEventArgs e)
        {
            // add matlab installation by enter
            if (e.Key == Key.Return)
            {
                // This uses the bound CurrentMatlabPath rather than the combo box text, so it
                // depends on the binding having already pushed the typed value.
                this.AddMatlabInstallationByPath(this.CurrentMatlabPath);
            }
        }

        /// <summary>
        /// The method is called if a the add installation button is clicked
        /// </summary>
        /// <param name="sender">Source object</param>
        /// <param name="e">Event arguments for bubbled routing event</param>
        private void buttonAddMatlabIntegration_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog folderBrowserDlg = new FolderBrowserDialog();
            folderBrowserDlg.ShowNewFolderButton = true;
            folderBrowserDlg.Description = "Select the Matlab Installation root directory, to integrate torneTec Software in a Matlab Installation:";

            // select Matlab Installation Path from Search Dialog
            if (string.IsNullOrEmpty(this.CurrentMatlabPath))
            {
                // With no current path, browsing starts at My Computer. Otherwise the dialog opens
                // on the current path.
                folderBrowserDlg.RootFolder = Environment.SpecialFolder.MyComputer;
            }
            else
            {
                folderBrowserDlg.SelectedPath = this.CurrentMatlabPath;
            }

            if (folderBrowserDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.comboBox_MatlabPath.Text = folderBrowserDlg.SelectedPath;
                this.AddMatlabInstallationByPath(folderBrowserDlg.SelectedPath);
            }
        }

        /// <summary>
        /// Update all associated data.
        /// </summary>
        public void Update()
        {
            // Update Matlab installation view
            this.MlInstallations.Clear();
            this.AssembleMatlabInstallations();
        }

        /// <summary>
        /// Handle eventual change of matlab installation path
        /// </summary>
        /// <param name="sender">Source object</param>
        /// <param name="e">Event arguments for bubbled routing event</param>
        private void comboBox_MatlabPath_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The message is cleared first. On a valid single selection, the message is set to the
            // path itself. A selection change affecting anything other than exactly one added item
            // only clears it.
            this.CurrentMatlabPathValidationStatusMessage = string.Empty;
            if (e.AddedItems.Count == 1)
            {
                string path = e.AddedItems[0] as string;
                if (this.IsValidMatlabInstallationPath(path))
                {
                    this.CurrentMatlabPathValidationStatusMessage = path;
                }
            }
        }

        #region Implementation of INotifyPropertyChanged interface

        /// <summary>
        /// An event that clients can use to be notified whenever a
        /// property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises an event.
        /// </summary>
        /// <param name="property">value of a property</param>
        public void OnPropertyChanged(string property)
        {
            // With no subscribers the event is null, and raising it would throw.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        #endregion // Implementation of INotifyPropertyChanged interface

        #region Listbox item double click handling
        /// <summary>
        /// Handles the double-click event on the listbox to show the MATLAB installation in Windows File explorer.
        /// </summary>
        /// <param name="sender">the list box item</param>
        /// <param name="e">the event argument</param>
        private void listBoxMatlabInstallation_DoubleClick(object sender, RoutedEventArgs e)
        {
            // retrieve the new selection
            ListBoxItem listBoxItem = sender as ListBoxItem;
            if (listBoxItem == null)
            {
                return;
            }

            MatlabInstallationInfo matlabInstallationInfo = listBoxItem.Content as MatlabInstallationInfo;
            if (matlabInstallationInfo == null)
            {
                return;
            }

            DirectoryInfo dirinfo = new DirectoryInfo(matlabInstallationInfo.MatlabRootDirectory);
            // A missing directory is only logged. Explorer is still launched with the path.
            if (!dirinfo.Exists)
            {
                MessageHandler.GetInstance().WriteToLog("Internal: MATLAB root does not exist: '" + dirinfo.FullName + "'.", true);
            }

            if (!this.StartExternalProcess("explorer.exe", "/root," + dirinfo.FullName))
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Launching explorer.exe failed.", true);
            }
        }

        /// <summary>
        /// Selects the list box item when it or one of its buttons gets the keyboard focus, so that the buttons act on their row.
        /// </summary>
        /// <param name="sender">the list box item</param>
        /// <param name="e">the event argument</param>
        private void SelectCurrentItem(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The direct cast requires the handler to be attached to ListBoxItem instances. Any
            // other sender throws InvalidCastException.
            ListBoxItem item = (ListBoxItem)sender;
            item.IsSelected = true;
        }
        #endregion

        /// <summary>
        /// This function start a process if it is not already running
        /// </summary>
        /// <param name="nameOfFile">Name of the executable file.</param>
        /// <param name="arguments">Command line arguments.</param>
        /// <returns>value to indicate successful creation of process</returns>
        private bool StartExternalProcess(string nameOfFile, string arguments)
        {
            bool success = false;

            try
            {
                Process[] processExplorer = Process.GetProcessesByName(nameOfFile);
                // A new process starts only when GetProcessesByName finds no process matching
                // nameOfFile. Otherwise the method returns false without starting anything.
                if (processExplorer.Length == 0)
                {
                    // explorer.exe /root C:\somePath\toFolder
                    Process customPathProc = new Process
                    {
                        StartInfo =
                        {
                            FileName = nameOfFile,
                            Arguments = arguments
                        }
                    };

                    success = customPathProc.Start();
                }
            }
            catch (System.Exception exc)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Launching '" + nameOfFile + "' failed. Possibly the file does not exist at the specified location.", exc, true);
            }

            // Also false when an exception was caught and logged.
            return success;
        }

        #region Previously used matlab installation locations
        /// <summary>
        /// Handles the Click event of the menuItemClearMlMru button.
        /// </summary>
        /// <param name="sender">Source of the event</param>
        /// <param name="e">Event Data</param>
        private void menuItemClearMlMru_Click(object sender, RoutedEventArgs e)
        {
            // This assigns the backing field directly and bypasses the setter, so no
            // PropertyChanged is raised and no validation exception can occur.
            this.currentMatlabPath = string.Empty;
            this.MruMatlabPaths.Clear();
            // The cleared list is persisted right away instead of waiting for IsClosing.
            this.SaveMRUToSettings();
        }
        #endregion
    }
}
