/*
 * Hosts a WPF user control that lists installation sets and, for the set selected, fills tabs with
 * its license files, products, MATLAB connections, classic integration entries and any
 * plugin-supplied editors. The constructor collects the sets into InstallationSetInfos and
 * root2InstallationSet. When the layout loads, the first set is selected, and
 * listBoxInstallationSets_SelectionChanged calls ReInitView to rebuild every tab. Activate,
 * deactivate, reset and remove share one sequence: confirm, CheckForRunningPrograms, a
 * BackgroundWorker behind a progress overlay, then a completion handler that restores the UI and
 * calls NotifyUserActionCompleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Input;

using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;
using torneTec.SessionManagerInterfaces.Plugins;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Properties;

using torneTec.Common.Matlab;

using torneTec.SessionManagerGUI.Utils;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Interaction logic for SessionManagerView.xaml
    /// </summary>
    public partial class SessionManagerView : UserControl, IUpdateView
    {
        /// <summary>
        /// Taken from ApplicationState in the constructor. It creates mIntInfo, matlabQuery and, in
        /// AssembleMatlabIntegrationInfos, one InstallService for each MATLAB root found.
        /// </summary>
        InstallServiceProvider installServiceProvider = null;
        /// <summary>
        /// Shared integration state. It is initialized in the constructor and again on every
        /// ReInitView, then queried for installations and associations and changed by
        /// ClearAndLockMatlabAssociationforInstallationSet. The menu handlers for the MATLAB root
        /// and for opening MATLAB declare a local of the same name, which hides this field inside
        /// them.
        /// </summary>
        IMatlabIntegrationInfo mIntInfo = null;
        /// <summary>
        /// Passed into every MatlabIntegrationInfo. The version checks in
        /// SetUIStateForMatlabIntegrationInfos reach it again through mInfo.MatlabQuery.
        /// </summary>
        IMatlabQuery matlabQuery = null;
        /// <summary>
        /// root directory -> installation set.
        /// </summary>
        Dictionary<String, IInstallationSet> root2InstallationSet = null;
        // List of matlab installations which cannot be connected due to 32/64 bit incompatibility
        List<MatlabIntegrationInfo> unconnectableMatlabInstallations = new List<MatlabIntegrationInfo>();

        /// <summary>
        /// Holds exactly the tabs that AdaptCustomViewsForInstallationSet added for the current
        /// set. The next selection can then remove those tabs and leave the fixed XAML tabs in
        /// place.
        /// </summary>
        List<TabItem> customTabItems = new List<TabItem>();

        /// <summary>
        /// Becomes true only after InitializeComponent returns. Until then, ReInitView returns at
        /// once, so no tab is rebuilt while the named controls are still being created.
        /// </summary>
        bool initializeComponentPerformed = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionManagerView"/> class.
        /// </summary>
        /// <param name="sessionManager">The session manager.</param>
        internal SessionManagerView(ISessionManager sessionManager)
        {
            // Services and collections are set up before InitializeComponent. This means the
            // fields are in place before any XAML-triggered handler runs, and
            // CollectInstallationSetInfos comes last because it reads SessionManager.
            installServiceProvider = ApplicationState.GetInstance().MatlabServiceProvider;
            this.mIntInfo = installServiceProvider.CreateMatlabIntegrationInfo();
            // Initialize runs once here and is repeated at the start of every ReInitView. A change
            // of installation set can change which MATLAB installations are associated.
            this.mIntInfo.Initialize();
            this.matlabQuery = installServiceProvider.CreateMatlabQuery();
            root2InstallationSet = new Dictionary<string, IInstallationSet>();

            LicenseFileInfos = new ObservableCollection<LicenseFileInfo>();
            // Products is not a new collection. It refers to ProductViewModel.Table, and its
            // contents are changed through ProductViewModel's static ReInit and Clear rather than
            // through this property.
            Products = ProductViewModel.Table;
            // Both collections belong to the ApplicationState singleton, so adding, removing or
            // clearing here changes that shared state rather than a copy owned by the view.
            MatlabIntegrationInfos = ApplicationState.GetInstance().MatlabIntegrationInfos;
            InstallationSetInfos = ApplicationState.GetInstance().InstallationSetInfos;

            TornetecClassicInfos = new ObservableCollection<TornetecClassicInfo>();

            this.SessionManager = sessionManager;
            InitializeComponent();
            // Set immediately after InitializeComponent so that ReInitView calls from then on,
            // including the one caused by LayoutRoot_Loaded, do real work.
            initializeComponentPerformed = true;

            // Fills root2InstallationSet and appends to InstallationSetInfos.
            // ApplyToRelatedInstallationSets later depends on the map to turn associated root
            // directories back into set objects.
            CollectInstallationSetInfos();
        }

       
        
        /// <summary>
        /// Sets the sorting order of all list boxes.
        /// </summary>
        private void SetSortingOrderOfListboxes()
        {
            // License File Paths
            listBox_Licenses.Items.SortDescriptions.Clear();
            // Each list is cleared before keys are added, so repeated Loaded events cannot stack
            // duplicate sort keys. The strings must match property names on the item types,
            // because the view looks them up by name.
            listBox_Licenses.Items.SortDescriptions.Add(new SortDescription("Path", ListSortDirection.Ascending));

            // Products
            listBox_Products.Items.SortDescriptions.Clear();
            // Version only breaks ties. For example, two products with the same DisplayName are
            // ordered by Version, while different names never look at Version.
            listBox_Products.Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
            listBox_Products.Items.SortDescriptions.Add(new SortDescription("Version", ListSortDirection.Ascending));

            // Matlab Integration
            listBox_MlIntegration.Items.SortDescriptions.Clear();
            // Three-level order: for two installations of the same Release, the one with the lower
            // BitVersion comes first, and the root directory decides if both also match.
            listBox_MlIntegration.Items.SortDescriptions.Add(new SortDescription("Release", ListSortDirection.Ascending));
            listBox_MlIntegration.Items.SortDescriptions.Add(new SortDescription("BitVersion", ListSortDirection.Ascending));
            listBox_MlIntegration.Items.SortDescriptions.Add(new SortDescription("MatlabRootDirectory", ListSortDirection.Ascending));


            // torneTec Integration
            listBox_TornetecIntegration.Items.SortDescriptions.Clear();
            // Classic integration rows are ordered by name, with the root directory separating
            // rows that share a display name.
            listBox_TornetecIntegration.Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
            listBox_TornetecIntegration.Items.SortDescriptions.Add(new SortDescription("RootDirectory", ListSortDirection.Ascending));

            // InstallationSets
            listBoxInstallationSets.Items.SortDescriptions.Clear();
            // Installation sets are ordered by category first. Sets of one category therefore stay
            // together, then sort by name and finally by root path.
            listBoxInstallationSets.Items.SortDescriptions.Add(new SortDescription("CategoryDisplayName", ListSortDirection.Ascending));
            listBoxInstallationSets.Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
            listBoxInstallationSets.Items.SortDescriptions.Add(new SortDescription("RootDirectory", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Collects the installation set infos.
        /// </summary>
        private void CollectInstallationSetInfos()
        {
            // Only the root map is cleared here; InstallationSetInfos is appended to. This method
            // is called only from the constructor, so the collection starts out as the view
            // receives it from ApplicationState.
            root2InstallationSet.Clear();

            // Admin rights and the reboot flag are read once, before the loop, and applied to
            // every set. RefreshButtonState repeats the same rule after each action.
            bool isUserAdmin = ApplicationState.GetInstance().HasUserAdminRights;
            bool isRebootRequired = ApplicationState.GetInstance().IsSystemRebootRequired();
            foreach (IInstallationSet isetTmp in SessionManager.InstallationSets)
            {
                // Root directory is the key. When two sets report the same root, the first one
                // wins and each later one is only reported in a message box; it never gets an
                // InstallationSetInfo or a map entry.
                if (root2InstallationSet.ContainsKey(isetTmp.RootDirectory))
                {
                    MessageHandler.GetInstance().WriteToLogAndDisplay(String.Format(Properties.Resources.SmView_IdenticalInstallationSet
                        , isetTmp.RootDirectory), Properties.Resources.IM_CaptionInstallationManager
                        , MessageBoxButton.OK, MessageBoxImage.Asterisk, true);
                }
                else
                {
                    root2InstallationSet.Add(isetTmp.RootDirectory, isetTmp);

                    InstallationSetInfo installationSetInfo = new InstallationSetInfo(isetTmp);
                    InstallationSetInfos.Add(installationSetInfo);

                    // Copied from the model so the list shows the current activation state.
                    // UpdateIsActive and RefreshButtonState keep it in step after later actions.
                    installationSetInfo.IsActive = isetTmp.IsActive;
                    
                    // Without admin rights, or while a reboot is pending, all four action buttons
                    // of every set are disabled, whatever the set itself allows.
                    if (!isUserAdmin || isRebootRequired)
                    {
                        installationSetInfo.SetButtonState(false, false, false, false);
                    }
                    else
                    {
                        // The second flag passed to SetButtonState is CanRestoreToFactorySettings,
                        // except that an inactive RCP-and-HIL set always gets false. For example,
                        // CanRestoreToFactorySettings true with IsRCPAndHIL true and IsActive
                        // false gives false. The arguments are in this order: remove, restore,
                        // activate, deactivate.
                        bool isActivatedOrDeactuveted = isetTmp.CanRestoreToFactorySettings; 
                        if(installationSetInfo.IsRCPAndHIL && !isetTmp.IsActive)
                        {
                            isActivatedOrDeactuveted = false;
                        }
                        installationSetInfo.SetButtonState(isetTmp.CanRemove,
                            isActivatedOrDeactuveted, isetTmp.CanActivate, isetTmp.CanUserDeactivate);
                    }

                }
            }
        }

        /// <summary>
        /// Gets or sets the session manager.
        /// </summary>
        /// <value>The session manager.</value>
        public ISessionManager SessionManager { get; set; }

        /// <summary>
        /// Gets or sets the TORNETEC classic infos.
        /// </summary>
        /// <value>The TORNETEC classic infos.</value>
        public ObservableCollection<TornetecClassicInfo> TornetecClassicInfos { get; set; }

        /// <summary>
        /// Gets or sets the installation set infos.
        /// </summary>
        /// <value>The installation set infos.</value>
        public ObservableCollection<InstallationSetInfo> InstallationSetInfos { get; set; }
        
        /// <summary>
        /// Gets or sets the matlab integration infos.
        /// </summary>
        /// <value>The matlab integration infos.</value>
        public ObservableCollection<MatlabIntegrationInfo> MatlabIntegrationInfos { get; set; }

        /// <summary>
        /// Products of the selected installation set.
        /// </summary>
        /// <value>The products.</value>
        public ObservableCollection<ProductViewModel> Products { get; set; }

        /// <summary>
        /// Gets or sets the license file infos.
        /// </summary>
        /// <value>The license file infos.</value>
        public ObservableCollection<LicenseFileInfo> LicenseFileInfos { get; set; }

        /// <summary>
        /// Handles the SelectionChanged event of the listBoxInstallationSets control.
        /// When clicked on a new InstallationSetListBoxItem, reinitalisation of all
        /// ListBoxes must be called. ReInitView(sender)
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void listBoxInstallationSets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Handlers attached to anything other than a ListBox are ignored. The box is passed on
            // so ReInitView reads its SelectedItem and not some other list's.
            ListBox lbSender = sender as ListBox;
            if (lbSender == null)
            {
                return;
            }

            ReInitView(lbSender);
        }

        /// <summary>
        /// Rebuilds all content tabs from the set selected in the list it is given. It is reached
        /// both from selection changes and from the IUpdateView.Update call.
        /// </summary>
        private void ReInitView(ListBox lb) 
        {
            if (!initializeComponentPerformed)
            {
                return;
            }

            // InstallationSet changed
            // --> associated Matlab Installations may have been changed
            mIntInfo.Initialize();

            // Search if there is currently a preferred matlab installation
            PreferredMatlabHandler preferredMatlabhandler = new PreferredMatlabHandler(mIntInfo);
            // Built on the freshly re-initialized mIntInfo, so the preferred MATLAB is worked out
            // from the associations that are current now.
            preferredMatlabhandler.ReInitializePreferredMatlab();

            // With no selection, for example after the last set is removed, the content tabs are
            // not rebuilt. Only the tab-selection fallback below still runs.
            InstallationSetInfo instSet = lb.SelectedItem as InstallationSetInfo;
            if (instSet != null)
            {
                // Order matters for the fallback below. The MATLAB and classic-integration steps
                // decide whether their tabs are visible, so they must finish before the selected
                // tab is checked.
                AssembleLicenseFileInfos(instSet);
                AssembleMatlabIntegrationInfos(instSet);
                AssembleProductInfos(instSet);
                AssembleTornetecClassicInfos(instSet);
                AdaptCustomViewsForInstallationSet(instSet.InstallationSet);
            }

            // The Products tab is selected when no tab is selected or when the selected tab was
            // just hidden. For example, if the MATLAB tab was open and a PythonExtension set with
            // IsPyExtLess12 is picked, the MATLAB tab becomes Hidden and Products is shown
            // instead.
            TabItem tabItem = tabControl_InstallationSetContent.SelectedItem as TabItem;
            if(tabItem == null)
            {
                tabControl_InstallationSetContent.SelectedItem = tabItem_Products;
            }
            else if (tabItem.Visibility != Visibility.Visible)
            {
                tabControl_InstallationSetContent.SelectedItem = tabItem_Products;
            }
        }

        /// <summary>
        /// Fills TornetecClassicInfos for the selected set after the classic tab's visibility has
        /// been decided.
        /// </summary>
        private void AssembleTornetecClassicInfos(InstallationSetInfo instSet)
        {
            AddTornetecIntegrationViewIfRequired(instSet);

            TornetecClassicInfos.Clear();

            // Rows are built only for sets of kind TargetLink, TL_BLOCKSET or ModelCompare. Each
            // of them gets one TornetecClassicInfo per Release-kind set known to SessionManager;
            // for every other kind the list stays empty.
            if (instSet.Type == InstallationSetKind.TargetLink || instSet.Type == InstallationSetKind.TL_BLOCKSET 
                || instSet.Type == InstallationSetKind.ModelCompare)
            {
                foreach (IInstallationSet iSet in SessionManager.InstallationSets)
                {
                    if (iSet.Type == InstallationSetKind.Release)
                    {
                        // Each row is added to the collection first and then initialized; this
                        // order is kept as is.
                        TornetecClassicInfo dClassicInfo = new TornetecClassicInfo(iSet, instSet);
                        TornetecClassicInfos.Add(dClassicInfo);
                        dClassicInfo.Initialize();
                    }
                }
            }

            // Select first item of not empty list box. Related view items depend on selection 
            if (listBox_TornetecIntegration.Items != null && listBox_TornetecIntegration.Items.Count > 0)
            {
                // Setting SelectedItem to the item it already holds raises no SelectionChanged.
                // Clearing it first makes sure that views depending on the selection are refreshed
                // even when the same first item comes back.
                listBox_TornetecIntegration.SelectedItem = null;
                listBox_TornetecIntegration.SelectedItem = TornetecClassicInfos[0];
                listBox_TornetecIntegration.ScrollIntoView(TornetecClassicInfos[0]);
            }
            else
            {
                listBox_TornetecIntegration.SelectedItem = null;
            }
        }

        /// <summary>
        /// Refills the product list for the selected set. The Products tab is hidden while
        /// ProductViewModel.ReInit runs and always ends up Visible, even when the set has no
        /// products.
        /// </summary>
        private void AssembleProductInfos(InstallationSetInfo instSet)
        {
            tabItem_Products.Visibility = System.Windows.Visibility.Hidden;

            // Build display name mapping for installationSetContent,
            // but above all clear! (note this if you have no installation set content - clear is in this case essential!
            ProductViewModel.ReInit(instSet);

            tabItem_Products.Visibility = System.Windows.Visibility.Visible;

            // Select first item of not empty list box. Related view items depend on selection 
            if (listBox_Products.Items != null && listBox_Products.Items.Count > 0)
            {
                // Items[0] is the first item in the sorted and filtered view, not in the
                // underlying collection. The first row shown is therefore selected, for example
                // the alphabetically first DisplayName that matches the filter text.
                listBox_Products.SelectedItem = null;
                listBox_Products.SelectedItem = listBox_Products.Items[0];
                listBox_Products.ScrollIntoView(listBox_Products.Items[0]);
            }
            else
            {
                listBox_Products.SelectedItem = null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [is TORNETEC matlab integration installed].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is TORNETEC matlab integration installed]; otherwise, <c>false</c>.
        /// </value>
        public bool IsTornetecMatlabIntegrationInstalled 
        {
            get
            {
                // Read from ApplicationState on every get, never cached, so bindings see the
                // current value whenever they re-query.
                return ApplicationState.GetInstance().IsTornetecMatlabIntegrationInstalled;
            }
        }

        /// <summary>
        /// Assembles the matlab integration infos.
        /// </summary>
        /// <param name="instSet">The inst set.</param>
        private void AssembleMatlabIntegrationInfos(InstallationSetInfo instSet)
        {
            // The tab's visibility is set and both the shown list and the unconnectable list are
            // emptied first. The unconnectable list therefore only ever describes the set now
            // selected.
            SetMatlabIntegrationViewState(instSet);
            ClearMatlabIntegrationInfos();

            String dSPACErootDirectory = instSet.InstallationSet.RootDirectory;
            // All platforms are requested, 32-bit and 64-bit alike; filtering by bit width happens
            // below against the set's PlatformType.
            IList<String> mIntegrations = mIntInfo.GetMatlabInstallations(MatlabPlatformFilter.All);

            List<MatlabIntegrationInfo> mInfos = new List<MatlabIntegrationInfo>();
            foreach (string rootDir in mIntegrations)
            {
                // Empty entries are logged and skipped, so they never get an InstallService or a
                // row.
                if (string.IsNullOrEmpty(rootDir))
                {
                    MessageHandler.GetInstance().WriteToLog("MATLAB root directory is null or empty.", true);
                }
                else
                {
                    // One InstallService per MATLAB root. It supplies the verification,
                    // IsNative64Bit and MatlabVersionShort values used by the checks that follow.
                    InstallService iService = this.installServiceProvider.CreateInstallService(rootDir);
                    MatlabIntegrationInfo matlabIntegInfo = new MatlabIntegrationInfo(iService, mIntInfo, instSet, matlabQuery);
                    mInfos.Add(matlabIntegInfo);
                }
            }

            // Connectability is worked out for every candidate before the candidates are split
            // into shown and held-back lists. Rows that appear later through the check box already
            // carry their state.
            SetUIStateForMatlabIntegrationInfos(mInfos);

            // A three-state check box can report null. It is turned into false here, so the branch
            // below is always taken as "show all" in that case, and IsChecked.Value cannot throw.
            if (checkBoxAvailableMatlabInstallations.IsChecked == null)
            {
                checkBoxAvailableMatlabInstallations.IsChecked = false;
            }

            // Checked means only compatible installations are shown. A row is shown only if
            // VerifyMatlabInstallation succeeds and its bit width matches the set; for example, a
            // native 64-bit MATLAB under a Type32Bit set goes into
            // unconnectableMatlabInstallations.
            if (checkBoxAvailableMatlabInstallations.IsChecked.Value)
            {
                foreach (MatlabIntegrationInfo mInfo in mInfos)
                {
                    // Verification is called again here, in addition to the call made in
                    // SetUIStateForMatlabIntegrationInfos.
                    bool mInfoIsCorrectMatlab= mInfo.InstallService.VerifyMatlabInstallation();

                    bool mInfoIs64BitCompatible = mInfoIsCorrectMatlab && mInfo.InstallService.IsNative64Bit
                        && instSet.InstallationSet.PlatformType == PlatformType.Type64Bit;

                    bool mInfoIs32BitCompatible = mInfoIsCorrectMatlab && !mInfo.InstallService.IsNative64Bit
                        && instSet.InstallationSet.PlatformType == PlatformType.Type32Bit;

                    if (mInfoIs32BitCompatible || mInfoIs64BitCompatible)
                    {
                        MatlabIntegrationInfos.Add(mInfo);
                    }
                    else
                    {
                        // Held back rather than dropped.
                        // checkBoxAvailableMatlabInstallations_Unchecked can add these rows again
                        // without another full rebuild.
                        unconnectableMatlabInstallations.Add(mInfo);
                    }
                }
            }
            else
            {
                // show all matlab installations, remember the ones with incompatible bit version (x32/x64)
                foreach (MatlabIntegrationInfo mInfo in mInfos)
                {
                    // In this branch every row is shown. Only a bit-width mismatch puts a row in
                    // the unconnectable list; verification is not consulted here.
                    MatlabIntegrationInfos.Add(mInfo);

                    bool mInfoIs64BitCompatible = mInfo.InstallService.IsNative64Bit
                        && instSet.InstallationSet.PlatformType == PlatformType.Type64Bit;

                    bool mInfoIs32BitCompatible = !mInfo.InstallService.IsNative64Bit
                        && instSet.InstallationSet.PlatformType == PlatformType.Type32Bit;

                    // Recorded so that checking the box later can remove exactly these rows from
                    // the shown list.
                    if (!mInfoIs32BitCompatible && !mInfoIs64BitCompatible)
                    {
                        unconnectableMatlabInstallations.Add(mInfo);
                    }
                }
            }

            if (MatlabIntegrationInfos.Count > 0)
            {
                // workaround: guarantee SelectionChange event (to trigger the right one)
                listBox_MlIntegration.SelectedItem = null;
                // Same null-then-item sequence as the other lists, so that the row-dependent
                // controls refresh even when the first row has not changed.
                listBox_MlIntegration.SelectedItem = MatlabIntegrationInfos[0];
                listBox_MlIntegration.ScrollIntoView(MatlabIntegrationInfos[0]);
            }
            else
            {
                listBox_MlIntegration.SelectedItem = null;
            }

            // The list box has changed. It is important to call UpdateLayout()
            // before calling OnListItemPositionChanged, otherwise the itemsControl
            // might not have created all the template data items.
            listBox_MlIntegration.UpdateLayout();
        }

        /// <summary>
        /// Sets ui state of matlab integration infos. UI state is for example defaults of
        /// 'incompatible with selected torneTec installation'
        /// </summary>
        private void SetUIStateForMatlabIntegrationInfos(List<MatlabIntegrationInfo> mInfoList)
        {
            // Works out IsMatlabInstallationConnectable for each candidate through a chain of
            // checks. Each stage runs only while the row is still enabled, and the final global
            // check can disable any row.
            IInstallationSet iSetActiveTornetec = null;
            // Stays empty unless the active release reports exactly one associated MATLAB root.
            // With zero or two roots the blockset check further down is skipped, even if an active
            // release was found.
            string associatedMatlab = "";
            try
            {
                // Only the first Release-kind set that is active is used; the loop stops there.
                foreach (IInstallationSet iSet in SessionManager.InstallationSets)
                {
                    if (iSet.Type == InstallationSetKind.Release && iSet.IsActive)
                    {
                        iSetActiveTornetec = iSet;
                        break;
                    }
                }

                if (iSetActiveTornetec != null)
                {
                    IList<string> list = mIntInfo.GetAssociatedMatlabInstallations(iSetActiveTornetec.RootDirectory);
                    if (list.Count == 1)
                    {
                        associatedMatlab = list[0];
                    }
                }
            }
            catch (Exception exc)
            {
                // A failure here is logged, and evaluation goes on with whatever had been found.
                // iSetActiveTornetec may therefore be set while associatedMatlab is still empty.
                MessageHandler.GetInstance().WriteExceptionToLog("Failed to query the MATLAB installations associated with the active torneTec release.", exc, true);
            }

            foreach (MatlabIntegrationInfo mInfo in mInfoList)
            {
                // Every row starts out connectable; each check below can only switch it off.
                bool enabled = true;

                if (enabled)
                {
                    // Check whether Matlab is HIL or PV or RCP or whatsoever...
                    if (!mInfo.InstallService.VerifyMatlabInstallation())
                    {
                        // A message box is shown for each MATLAB that fails verification, every
                        // time this view is rebuilt for a set.
                        MessageHandler.GetInstance().WriteToLogAndDisplay(
                            string.Format(torneTec.SessionManagerGUI.Properties.Resources.SmView_CorruptedMatlab,
                            mInfo.MatlabRootDirectory), Properties.Resources.IM_CaptionInstallationManager,
                            MessageBoxButton.OK, MessageBoxImage.Asterisk, true);
                        enabled = false;
                    }
                    else
                    {
                        // Check whether the bit versions of installationset and matlab installation are equal
                        if ( !(mInfo.InstallService.IsNative64Bit == true 
                                && mInfo.InstallationSet.InstallationSet.PlatformType == PlatformType.Type64Bit
                              || mInfo.InstallService.IsNative64Bit == false 
                                && mInfo.InstallationSet.InstallationSet.PlatformType == PlatformType.Type32Bit))
                        {
                            // Bit widths must match in both directions. A native 64-bit MATLAB
                            // needs a Type64Bit set and a non-native one needs a Type32Bit set;
                            // any other pairing disables the row.
                            enabled = false;
                        }
                    }
                }

                // RCP-and-HIL sets older than 7.2 never allow a connection. Newer ones allow it
                // only while that set is active.
                if (enabled)
                {
                    // Check whether MATLAB Version is less than 7.2 or whether RCP and HIL 7.2- is with MATLAB 2006a and greater
                    enabled = enabled && !mInfo.InstallationSet.IsRCPAndHILLess72;
                    
                    if (enabled && mInfo.InstallationSet.IsRCPAndHILGreaterEqual72 && !mInfo.InstallationSet.IsActive)
                    {
                        enabled = false;
                    }
                }

                // check if matlab version is valid for this installation set
                if (enabled)
                {
                    // Check if selected MATLAB version is compatible to this torneTec release
                    string leastSupportedMatlabVersion = null;
                    // The least supported version is chosen from the set's PlatformType: the
                    // 32-bit value for Type32Bit sets and the 64-bit value otherwise.
                    if (mInfo.InstallationSet.InstallationSet.PlatformType == PlatformType.Type32Bit)
                    {
                        leastSupportedMatlabVersion = mInfo.InstallationSet.InstallationSet.LeastSupportedMatlabVersion32Bit;
                    }
                    else
                    {
                        leastSupportedMatlabVersion = mInfo.InstallationSet.InstallationSet.LeastSupportedMatlabVersion64Bit;
                    }
                    // An invalid least version is only logged. The comparison below requires both
                    // strings to be valid, so an invalid one leaves the row enabled.
                    if (!mInfo.MatlabQuery.IsValidVersion(leastSupportedMatlabVersion))
                    {
                        MessageHandler.GetInstance().WriteToLog(
                            "Least supported MATLAB version is not valid '" + leastSupportedMatlabVersion + "'; Installationset root directory: "
                            + mInfo.InstallationSet.InstallationSet.RootDirectory, false);
                    }
                    string matlabVersion = mInfo.InstallService.MatlabVersionShort;

                    bool matlabVersionIsLessThenExpected = false;
                    try
                    {
                        // The MATLAB version counts as too old only if both strings are valid and
                        // it is neither greater than nor equal to the least supported one. Equal
                        // versions stay connectable.
                        if (mInfo.MatlabQuery.IsValidVersion(matlabVersion) && 
                            mInfo.MatlabQuery.IsValidVersion(leastSupportedMatlabVersion) &&
                            !mInfo.MatlabQuery.IsSourceVersionGreaterDestinationVersion(matlabVersion, leastSupportedMatlabVersion)
                            && !mInfo.MatlabQuery.AreVersionsEqual(matlabVersion, leastSupportedMatlabVersion))
                        {
                            matlabVersionIsLessThenExpected = true;
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception from the comparison is logged, and the flag stays false, so
                        // the row keeps its enabled state.
                        MessageHandler.GetInstance().WriteExceptionToLog("Invalid matlab version strings: '"+matlabVersion+"' '"+leastSupportedMatlabVersion+"'", e,false);
                    }
                    if (matlabVersionIsLessThenExpected)
                    {
                        enabled = false;
                    }
                }

                // Check Blocksets
                if (enabled && iSetActiveTornetec != null)
                {
                    // Block-set rule: for a ModelCompare, TargetLink or TL_BLOCKSET set whose
                    // matching product is in the active release, the one MATLAB associated with
                    // that release is disabled. For example, if the release holds tl_base and is
                    // associated with a given root, a TargetLink row for that same root, compared
                    // ignoring case, is not connectable.
                    if (!string.IsNullOrEmpty(associatedMatlab)) // Is installed <==> we need this information later on
                    {
                        switch (mInfo.InstallationSet.Type)
                        {
                            case InstallationSetKind.ModelCompare:
                                if (ContainsModelCompare(iSetActiveTornetec))
                                {
                                    if (string.Compare(mInfo.MatlabRootDirectory, associatedMatlab, true) == 0)
                                    {
                                        enabled = false;
                                    }
                                }
                                break;
                            case InstallationSetKind.TargetLink:
                                if (ContainsTargetLink(iSetActiveTornetec))
                                {
                                    if (string.Compare(mInfo.MatlabRootDirectory, associatedMatlab, true) == 0)
                                    {
                                        enabled = false;
                                    }
                                }
                                break;
                            case InstallationSetKind.TL_BLOCKSET:
                                if (ContainsTargetLinkBS(iSetActiveTornetec))
                                {
                                    if (string.Compare(mInfo.MatlabRootDirectory, associatedMatlab, true) == 0)
                                    {
                                        enabled = false;
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }

                // Global override applied last. When ApplicationState reports the MATLAB
                // integration as not working, every row is disabled, whatever the checks above
                // decided.
                if (ApplicationState.GetInstance().IsMatlabIntegrationWorkingProperly == false)
                {
                    enabled = false;
                }

                // Set Enabled State
                mInfo.IsMatlabInstallationConnectable = enabled;
            }
        }

        /// <summary>
        /// Returns true when any product's UniqueName, in lower case, equals "tl_blockset", so the
        /// match ignores case. The scan stops at the first hit.
        /// </summary>
        private bool ContainsTargetLinkBS(IInstallationSet iSetActiveTornetec)
        {
            bool containsTargetLink = false;
            foreach (IProduct product in iSetActiveTornetec.Products)
            {
                if (product.UniqueName.ToLower() == "tl_blockset")
                {
                    containsTargetLink = true;
                    break;
                }
            }
            return containsTargetLink;
        }

        /// <summary>
        /// Same scan for "tl_base". It decides whether TargetLink-kind sets take part in the
        /// association rules.
        /// </summary>
        private bool ContainsTargetLink(IInstallationSet iSetActiveTornetec)
        {
            bool containsTargetLink = false;
            foreach (IProduct product in iSetActiveTornetec.Products)
            {
                if (product.UniqueName.ToLower() == "tl_base")
                {
                    containsTargetLink = true;
                    break;
                }
            }
            return containsTargetLink;
        }

        /// <summary>
        /// Same scan for "modelcompare". It is used for ModelCompare-kind sets in the
        /// connectability and association rules.
        /// </summary>
        private bool ContainsModelCompare(IInstallationSet iSetActiveTornetec)
        {
            bool containsModelCompare = false;
            foreach (IProduct product in iSetActiveTornetec.Products)
            {
                if (product.UniqueName.ToLower() == "modelcompare")
                {
                    containsModelCompare = true;
                    break;
                }
            }
            return containsModelCompare;
        }
        /// <summary>
        /// Rebuilds the license rows. The enumerable of paths is copied into a list once, so it is
        /// enumerated a single time before the rows are created.
        /// </summary>
        private void AssembleLicenseFileInfos(InstallationSetInfo instSet)
        {
            LicenseFileInfos.Clear();

            IEnumerable<String> licFilePaths = instSet.InstallationSet.LicenseFilePaths;
            List<String> licenseFilePaths = new List<string>(licFilePaths);

            listBox_Licenses.SelectedItem = null;
            foreach (String licenseFilePath in licenseFilePaths)
            {
                // Create License file info here
                LicenseFileInfo licInfo = new LicenseFileInfo(licenseFilePath);
                LicenseFileInfos.Add(licInfo);
            }

            // Selects the first row in collection order. If there are no license paths, the
            // selection is simply left empty.
            if (LicenseFileInfos.Count > 0)
            {
                listBox_Licenses.SelectedItem = null;
                listBox_Licenses.SelectedItem = LicenseFileInfos[0];
                listBox_Licenses.ScrollIntoView(LicenseFileInfos[0]);
            }
            else
            {
                listBox_Licenses.SelectedItem = null;
            }

            // The list box has changed. It is important to call UpdateLayout()
            // before calling OnListItemPositionChanged, otherwise the itemsControl
            // might not have created all the template data items.
            listBox_Licenses.UpdateLayout();
        }

        /// <summary>
        /// Adapts the custom views for installation set.
        /// </summary>
        /// <param name="instSet">The inst set.</param>
        private void AdaptCustomViewsForInstallationSet(IInstallationSet instSet)
        {
            // Remove old tab items (custom)
            foreach (TabItem oldTabItem in customTabItems)
            {
                // Content is set to null as the tab is removed. A WPF element can have only one
                // parent, so a configurator that hands back the same control again can have it
                // placed in a new TabItem.
                tabControl_InstallationSetContent.Items.Remove(oldTabItem);
                oldTabItem.Content = null;
            }
            customTabItems.Clear();

            // Add custom tab items (if any)
            ISessionManagerUI smUI = instSet as ISessionManagerUI;
            // Only installation sets that also implement ISessionManagerUI contribute tabs. For
            // all others the custom tabs are just removed.
            if (smUI != null)
            {
                if (smUI.CustomConfigurations != null)
                {
                    // The configurations are copied into a list before the tab items are built.
                    List<ICustomConfigurator> customConfigurators = new List<ICustomConfigurator>(smUI.CustomConfigurations);
                    foreach (ICustomConfigurator custConfig in customConfigurators)
                    {
                        // A configurator is shown only if it is a UserControl and has a non-empty
                        // DisplayName, which becomes the tab header. Otherwise it is logged and
                        // skipped.
                        UserControl uc = custConfig as UserControl;
                        if (uc != null)
                        {
                            if (!string.IsNullOrEmpty(custConfig.DisplayName))
                            {
                                TabItem tabItem = new TabItem();
                                tabItem.Content = uc;
                                tabItem.Header = custConfig.DisplayName;
                                tabControl_InstallationSetContent.Items.Add(tabItem);
                                // Tracked so that the next selection removes exactly the tabs
                                // added here.
                                customTabItems.Add(tabItem);
                            }
                            else
                            {
                                MessageHandler.GetInstance().WriteToLog(instSet.DisplayName + ": Custom Editor is not presented as the display name is null or empty.", true);
                            }
                        }
                        else
                        {
                            MessageHandler.GetInstance().WriteToLog(instSet.DisplayName + ": Custom Editor is not presented as the custom configurator is not a user control.", true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The MATLAB tab is visible for the six kinds listed, for PythonExtension unless
        /// IsPyExtLess12, and for AUD unless IsAUDLess35; every other kind hides it. Hidden, not
        /// Collapsed, is what ReInitView checks for when it falls back to Products.
        /// </summary>
        private void SetMatlabIntegrationViewState(InstallationSetInfo instSet) 
        {
            switch (instSet.InstallationSet.Type)
            {
                case InstallationSetKind.Release:
                case InstallationSetKind.TORNETEC_CLASSIC:
                case InstallationSetKind.TargetLink:
                case InstallationSetKind.ModelCompare:
                case InstallationSetKind.TL_BLOCKSET:
                case InstallationSetKind.RcpAndHil:
                    tabItem_MatlabIntegration.Visibility = Visibility.Visible;
                break;
                case InstallationSetKind.PythonExtension:
                    if (!instSet.IsPyExtLess12)
                    {
                        tabItem_MatlabIntegration.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tabItem_MatlabIntegration.Visibility = Visibility.Hidden;
                    }
                    break;
                case InstallationSetKind.AUD:
                    if (!instSet.IsAUDLess35)
                    {
                        tabItem_MatlabIntegration.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tabItem_MatlabIntegration.Visibility = Visibility.Hidden;
                    }
                    break;
                default:
                    tabItem_MatlabIntegration.Visibility = Visibility.Hidden;
                break;
            }
        }

        /// <summary>
        /// The classic integration tab is visible only for ModelCompare and TargetLink sets with
        /// IsMOCLess22 or IsTLLess33 set. It is hidden for every other kind.
        /// </summary>
        private void AddTornetecIntegrationViewIfRequired(InstallationSetInfo instSet) 
        {
            switch (instSet.InstallationSet.Type)
            {
                case InstallationSetKind.ModelCompare:
                case InstallationSetKind.TargetLink:
                    if (instSet.IsMOCLess22 || instSet.IsTLLess33)
                    {
                        tabItem_TornetecIntegration.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tabItem_TornetecIntegration.Visibility = Visibility.Hidden;
                    }
                    break;
                default:
                    tabItem_TornetecIntegration.Visibility = Visibility.Hidden;
                break;
            }
        }

        /// <summary>
        /// Runs doWork on a new BackgroundWorker. doWork runs on a pool thread and any exception it
        /// throws arrives as Error in runWorkerCompleted, which is raised back on the UI thread.
        /// Every completion handler must call StopProgressBar and re-enable the tab items itself.
        /// </summary>
        private void DoWorkAsyncronously(DoWorkEventHandler doWork,
                                    string workDescription, RunWorkerCompletedEventHandler runWorkerCompleted)
        {
            // The application window's tab items are locked before the work starts. Each
            // completion delegate in this file unlocks them again.
            ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(false);

            StartProgressBar(workDescription);

            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;

            backgroundWorker.DoWork += doWork;
            backgroundWorker.RunWorkerCompleted += runWorkerCompleted;
            backgroundWorker.RunWorkerAsync();
        }

        private void StartProgressBar(String actionDescription)
        {
            // The wait cursor is applied to the whole application and stays until StopProgressBar
            // sets OverrideCursor back to null.
            Mouse.OverrideCursor = Cursors.Wait;
            // Disabling the control blocks every button and list while the worker runs, so no
            // second action can be started from this view.
            this.IsEnabled = false;

            textBlockActionDescription.Text = actionDescription;
            gridShowProgress.Visibility = Visibility.Visible;
        }

        private void StopProgressBar()
        {
            // Reverses StartProgressBar step by step. It has to run on both the success and the
            // error path of every action.
            textBlockActionDescription.Text = "";
            gridShowProgress.Visibility = Visibility.Hidden;
            this.IsEnabled = true;

            Mouse.OverrideCursor = null;
        }


        /// <summary>
        /// Meant to be attached to a closing event. Setting Cancel keeps the window open while
        /// progressBarAction is visible, that is while an action is still running.
        /// </summary>
        internal void IsClosing(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Check first if any background work is performing - and prevent closing then...
            if (progressBarAction.IsVisible)
            {
                e.Cancel = true;
                return;
            }
        }

        /// <summary>
        /// Deactivation follows this order: confirm, re-read the selection, check
        /// CanUserDeactivate, check running programs, then deactivate on the worker and report in
        /// the completion handler.
        /// </summary>
        private void buttonInstallationSetDeActivate_Click(object sender, RoutedEventArgs e)
        {
            // Ask
            MessageBoxResult msgResult = MessageHandler.GetInstance().WriteToLogAndDisplay(
                String.Format(Properties.Resources.Msg_ConfirmAction, "Deactivating")
                , Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel,
                MessageBoxImage.Exclamation);
            if (msgResult == MessageBoxResult.Cancel)
            {
                return;
            }

            // The selection is read after the dialog is answered, so it is the set selected when
            // the user confirmed.
            InstallationSetInfo instSet = listBoxInstallationSets.SelectedItem as InstallationSetInfo;
            if (instSet == null)
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Cannot deactivate Installation Set: not selected.", true);
                return;
            }

            // The model flag is checked again, even though the button was enabled from that flag.
            // A call that is not allowed is only logged.
            if (instSet.InstallationSet.CanUserDeactivate)
            {
                try
                {
                    // False means the user cancelled while programs were still running; nothing is
                    // started in that case.
                    if (CheckForRunningPrograms())
                    {
                        DoWorkEventHandler doWork =
                                  delegate(object s, DoWorkEventArgs workerEvent)
                                  {
                                      // Runs on the worker thread. Any exception from Deactivate
                                      // or RefreshButtonState shows up as
                                      // workerCompletedEvent.Error.
                                      instSet.InstallationSet.Deactivate();
                                      RefreshButtonState();
                                  };

                        string workDescription = Properties.Resources.Info_DuringDeactivateInstSet;
                        RunWorkerCompletedEventHandler workerCompleted =
                            delegate(object s, RunWorkerCompletedEventArgs workerCompletedEvent)
                            {
                                // The UI is restored before Error is inspected, so the failure
                                // path also leaves the view enabled and the cursor reset.
                                StopProgressBar();
                                ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(true);
                                if (workerCompletedEvent.Error != null)
                                {
                                    string errMsg = String.Format(Properties.Resources.Msg_DeactivationInstSetFailed, instSet.DisplayName);
                                    MessageHandler.GetInstance().WriteExceptionToLog(errMsg, workerCompletedEvent.Error, false);
                                    NotifyUserActionCompleted(errMsg);
                                    return;
                                }
                                // Only after a successful run: this sets the local flag, and for
                                // RCP-and-HIL sets it also flips every other RCP-and-HIL set.
                                UpdateIsActive(instSet, false);
                                NotifyUserActionCompleted(String.Format(Properties.Resources.Msg_DeactivationInstSetCompleted, instSet.DisplayName));
                            };
                        
                        DoWorkAsyncronously(doWork, workDescription, workerCompleted);

                        // Logged right after the worker starts, before the outcome is known.
                        MessageHandler.GetInstance().WriteToLog(
                            string.Format("Deactivation of Installation Set: '{0}'",
                                    instSet.DisplayName), false);
                    }
                }
                catch (Exception ex)
                {
                    // Catches only the synchronous part, such as the running-program check or
                    // starting the worker. Failures inside the work are reported by the completion
                    // delegate.
                    string errMsg;
                    errMsg = String.Format(Properties.Resources.Msg_DeactivationInstSetFailed, instSet.DisplayName);
                    MessageHandler.GetInstance().WriteExceptionToLog(errMsg, ex, false);
                    NotifyUserActionCompleted(errMsg);

                }
            }
            else
            {
                MessageHandler.GetInstance().WriteToLog(
                    string.Format("Internal: Deactivation of Installation Set: '{0}' triggered even though not allowed.",
                                    instSet.DisplayName), true);
            }
        }

        /// <summary>
        /// Refreshes the state of the button. Adapts button visibility and availability.
        /// </summary>
        private void RefreshButtonState()
        {
            // Same rule as CollectInstallationSetInfos, applied to every listed set after an
            // action, with IsActive read again from the model first.
            bool isUserAdmin = ApplicationState.GetInstance().HasUserAdminRights;
            bool isRebootRequired = ApplicationState.GetInstance().IsSystemRebootRequired();
            foreach (InstallationSetInfo info in InstallationSetInfos)
            {
                info.IsActive = info.InstallationSet.IsActive;
                if (!isUserAdmin || isRebootRequired)
                {
                    info.SetButtonState(false, false, false, false);
                }
                else
                {
                    bool isActivatedOrDeactuveted = info.InstallationSet.CanRestoreToFactorySettings;
                    if (info.IsRCPAndHIL && !info.InstallationSet.IsActive)
                    {
                        isActivatedOrDeactuveted = false;
                    }
                    info.SetButtonState(info.InstallationSet.CanRemove, 
                        isActivatedOrDeactuveted, info.InstallationSet.CanActivate, info.InstallationSet.CanUserDeactivate);
                }
            }
        }

        /// <summary>
        /// Notifies the user that the action is completed and reboots system on request.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        private void NotifyUserActionCompleted(string msg)
        {
            // When a reboot is pending, every set's buttons are disabled first. An admin is then
            // asked Yes or No to reboot, and a non-admin only sees the message. In the admin case
            // the texts are joined with a space; in the other they are appended directly.
            bool isRebootRequired = ApplicationState.GetInstance().IsSystemRebootRequired();
            if (isRebootRequired)
            {
                // Disallow any other actions on uninstalled product
                DisableInstallationSetActions();
                    
                // Ask to reboot
                if (ApplicationState.GetInstance().HasUserAdminRights)
                {
                    string msgAppendix = Properties.Resources.Msg_RebootRequiredIsAdmin;
                    msgAppendix = string.Format("{0} {1}",msg, msgAppendix);

                    MessageBoxResult result = MessageHandler.GetInstance().WriteToLogAndDisplay(
                        msgAppendix, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.YesNo,
                        MessageBoxImage.Asterisk);
                    if (result == MessageBoxResult.Yes)
                    {
                        // Reboot returning false is reported in a second message box; on success
                        // nothing more is shown here.
                        if (SystemService.Reboot() == false)
                        {
                            MessageHandler.GetInstance().WriteToLogAndDisplay(
                                Properties.Resources.Msg_RebootFailed,
                                Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                        }
                    }
                }
                else
                {
                    string msgAppendix = Properties.Resources.Msg_RebootRequiredIsNotAdmin;
                    msgAppendix = msg + msgAppendix;
                    MessageHandler.GetInstance().WriteToLogAndDisplay(
                        msgAppendix, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                }
            }
            else
            {
                MessageHandler.GetInstance().WriteToLogAndDisplay(
                    msg, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Disables the installation set actions. Use this, if you want to lock a product's state
        /// until a system reboot is triggered.
        /// </summary>
        private void DisableInstallationSetActions()
        {
            // All four flags are false for every set. Because RefreshButtonState also disables
            // everything while a reboot is required, the lock holds across later refreshes until
            // that flag clears.
            foreach (InstallationSetInfo instSetInfo in InstallationSetInfos)
            {
                instSetInfo.SetButtonState(false, false, false, false);
            }
        }

        /// <summary>
        /// Same confirm, check and worker sequence as deactivation, gated by CanActivate. On
        /// success, MATLAB associations are handled as well.
        /// </summary>
        private void buttonInstallationSetActivate_Click(object sender, RoutedEventArgs e)
        {
            // Ask
            MessageBoxResult msgResult = MessageHandler.GetInstance().WriteToLogAndDisplay(
                String.Format(Properties.Resources.Msg_ConfirmAction, "Activating")
                , Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel,
                MessageBoxImage.Exclamation);
            if (msgResult == MessageBoxResult.Cancel)
            {
                return;
            }

            InstallationSetInfo instSet = listBoxInstallationSets.SelectedItem as InstallationSetInfo;
            if (instSet == null)
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Cannot activate Installation Set: not selected.", true);
                return;
            }

            if (instSet.InstallationSet.CanActivate)
            {
                try
                {
                    if (CheckForRunningPrograms())
                    {
                        DoWorkEventHandler doWork =
                                  delegate(object s, DoWorkEventArgs workerEvent)
                                  {
                                      // Runs on the worker thread. RefreshButtonState then reloads
                                      // IsActive and the button flags for every set from the
                                      // model.
                                      instSet.InstallationSet.Activate();
                                      RefreshButtonState();
                                  };

                        string workDescription = Properties.Resources.Info_DuringActivation;
                        RunWorkerCompletedEventHandler workerCompleted =
                            delegate(object s, RunWorkerCompletedEventArgs workerCompletedEvent)
                            {
                                StopProgressBar();
                                ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(true);
                                if (workerCompletedEvent.Error != null)
                                {
                                    MessageHandler.GetInstance().WriteExceptionToLog("Activation of Installation Set: '" + instSet.DisplayName + "' failed.", workerCompletedEvent.Error, false);
                                    NotifyUserActionCompleted(String.Format(Properties.Resources.Msg_ActivationInstSetFailed, instSet.DisplayName));
                                    return;
                                }
                                // On success the local flag is set first, then association
                                // handling runs. This happens only when the worker reported no
                                // Error.
                                UpdateIsActive(instSet, true);
                                // Has an effect only for Release-kind sets.
                                // ApplyToRelatedInstallationSets returns at once for any other
                                // kind.
                                ActivateTornetecHandleMatlabAssociations(instSet);
                                NotifyUserActionCompleted(String.Format(Properties.Resources.Msg_ActivationInstSetCompleted, instSet.DisplayName));
                            };
                        DoWorkAsyncronously(doWork, workDescription, workerCompleted);

                        MessageHandler.GetInstance().WriteToLog("Activation of Installation Set: '" + instSet.DisplayName + "'", false);
                    }
                }
                catch (Exception ex)
                {
                    // Cannot rollback anything here!
                    MessageHandler.GetInstance().WriteExceptionToLog("Activation of Installation Set: '" + instSet.DisplayName + "' failed.", ex, false);
                    NotifyUserActionCompleted(String.Format(Properties.Resources.Msg_ActivationInstSetFailed, instSet.DisplayName));

                }
            }
            else
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Activation of Installation Set: '" + instSet.DisplayName + "' triggered even though not allowed.", true);
            }
        }

        /// <summary>
        /// Sets the flag on the chosen set. If it is RCP-and-HIL, every other RCP-and-HIL set gets
        /// the opposite value: activating A among A, B and C marks B and C inactive, and
        /// deactivating A marks both active.
        /// </summary>
        private void UpdateIsActive(InstallationSetInfo instSet, bool isActive) 
        {
            instSet.IsActive = isActive;

            if (instSet.IsRCPAndHIL)
            {
                foreach (InstallationSetInfo otherInstSet in InstallationSetInfos)
                {
                    if (otherInstSet != instSet && otherInstSet.IsRCPAndHIL)
                    {
                        otherInstSet.IsActive = !isActive;
                    }
                }
            }
        }

        /// <summary>
        /// Factory reset uses the same sequence, gated by CanRestoreToFactorySettings. On success
        /// no IsActive update is made here beyond what RefreshButtonState does on the worker.
        /// </summary>
        private void buttonResetToFactoryDefaults_Click(object sender, RoutedEventArgs e)
        {
            // Ask
            MessageBoxResult msgResult = MessageHandler.GetInstance().WriteToLogAndDisplay(
                string.Format(Properties.Resources.Msg_ConfirmAction, "Resetting")
                , Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel,
                MessageBoxImage.Exclamation);
            if (msgResult == MessageBoxResult.Cancel)
            {
                return;
            }

            InstallationSetInfo instSet = listBoxInstallationSets.SelectedItem as InstallationSetInfo;
            if (instSet == null)
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Cannot deactivate Installation Set: not selected.", true);
                return;
            }

            if (instSet.InstallationSet.CanRestoreToFactorySettings)
            {
                try
                {
                    if (CheckForRunningPrograms())
                    {
                        DoWorkEventHandler doWork =
                                  delegate(object s, DoWorkEventArgs workerEvent)
                                  {
                                      // Runs on the worker. Any exception from the reset goes to
                                      // the completion delegate's Error branch.
                                      instSet.InstallationSet.RestoreToFactorySettings();
                                      RefreshButtonState();
                                  };

                        string workDescription = Properties.Resources.Info_DuringRestoreFactorySettings;
                        RunWorkerCompletedEventHandler workerCompleted =
                            delegate(object s, RunWorkerCompletedEventArgs workerCompletedEvent)
                            {
                                StopProgressBar();
                                ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(true);
                                if (workerCompletedEvent.Error != null)
                                {
                                    MessageHandler.GetInstance().WriteExceptionToLog(
                                        string.Format("Restoring factory settings of Installation Set: '{0}' failed.",
                                            instSet.DisplayName),
                                        workerCompletedEvent.Error, false);
                                    NotifyUserActionCompleted("Restoring factory settings of installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.");
                                    return;
                                }
                                string msg = "Factory settings of installation set '" + instSet.DisplayName + "' have been restored.";
                                NotifyUserActionCompleted(msg);
                            };
                        DoWorkAsyncronously(doWork, workDescription, workerCompleted);

                        MessageHandler.GetInstance().WriteToLog(
                            string.Format("Restore to factory settings triggerd for Installation Set: '{0}'",
                                instSet.DisplayName), false);
                    }
                    else
                    {
                        // Reached when the user cancels the running-program prompt; the
                        // cancellation is only written to the log.
                        MessageHandler.GetInstance().WriteToLog(
                            "Internal: Restore to factory settings triggerd though not possible.",
                            true);
                    }
                }
                catch (Exception ex)
                {
                    MessageHandler.GetInstance().WriteExceptionToLog(
                        string.Format("Restoring factory settings of Installation Set: '{0}' failed.",
                            instSet.DisplayName),
                        ex, false);
                    string msg = "Restoring factory settings of installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.";
                    NotifyUserActionCompleted(msg);
                }
            }
        }

        /// <summary>
        /// Starts the external process.
        /// </summary>
        /// <param name="nameOfFile">(Absolute or relative) Path to the executable</param>
        /// <param name="arguments">Arguments of the process.</param>
        /// <param name="workingDir">The working dir.</param>
        /// <returns>if start succeeded true</returns>
        private bool StartExternalProcess(String nameOfFile, string arguments, String workingDir)
        {
            // Returns true only if a process was started. It returns false when a process with
            // this name already runs or when starting throws; the exception is logged.
            bool retVal = false;
            try
            {
                // Matching is by process name. If any process is found under the given name,
                // nothing is started.
                Process[] processesByName = Process.GetProcessesByName(nameOfFile);
                if (processesByName.Length == 0)
                {
                    Process p = new Process();
                    p.StartInfo.FileName = nameOfFile;
                    p.StartInfo.Arguments = arguments;
                    // The working directory is set only for a non-blank value; otherwise the
                    // default of Process is kept.
                    if (!string.IsNullOrWhiteSpace(workingDir))
                    {
                        p.StartInfo.WorkingDirectory = workingDir;
                    }
                    retVal = p.Start();
                }
            }
            catch (Exception e)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Launching '" + nameOfFile + "' failed. Possibly the file does not exist at the specified location.",e, true);
            }
            return retVal;
        }

        /// <summary>
        /// Removal uses the same sequence, but it calls CanRemove and Remove on the
        /// InstallationSetInfo wrapper rather than on the model. On success the entry is also
        /// dropped from the list.
        /// </summary>
        private void buttonRemoveInstallationSet_Click(object sender, RoutedEventArgs e)
        {
            // Ask
            MessageBoxResult msgResult = MessageHandler.GetInstance().WriteToLogAndDisplay(
                String.Format(Properties.Resources.Msg_ConfirmAction, "Removing")
                , Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel,
                MessageBoxImage.Exclamation);
            if (msgResult == MessageBoxResult.Cancel)
            {
                return;
            }

            InstallationSetInfo instSet = listBoxInstallationSets.SelectedItem as InstallationSetInfo;
            if (instSet == null)
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Cannot remove Installation Set: not selected.", true);
                return;
            }

            if (instSet.CanRemove)
            {
                try
                {
                    if (CheckForRunningPrograms())
                    {
                        DoWorkEventHandler doWork =
                                  delegate(object s, DoWorkEventArgs workerEvent)
                                  {
                                      instSet.Remove();
                                  };

                        string workDescription = Properties.Resources.Info_DuringRemoveInstSet;
                        RunWorkerCompletedEventHandler workerCompleted =
                            delegate(object s, RunWorkerCompletedEventArgs workerCompletedEvent)
                            {
                                StopProgressBar();
                                ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(true);
                                if (workerCompletedEvent.Error != null)
                                {
                                    MessageHandler.GetInstance().WriteExceptionToLog("Removing the Installation Set: '" + instSet.DisplayName + "' failed.", workerCompletedEvent.Error, false);
                                    NotifyUserActionCompleted("Removing the installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.");
                                    return;
                                }
                                // Runs only when no error occurred, and before the user is
                                // notified. The list and the selection already reflect the removal
                                // when the message appears.
                                ClearCurrentInstallationSet(instSet);
                                string msg = "The installation set '" + instSet.DisplayName + "' has been removed.";
                                NotifyUserActionCompleted(msg);
                            };
                        
                        DoWorkAsyncronously(doWork, workDescription, workerCompleted);

                        MessageHandler.GetInstance().WriteToLog("'Remove' triggered for Installation Set: '" + instSet.DisplayName + "'", false);
                    }
                    else
                    {
                        MessageHandler.GetInstance().WriteToLog("Internal: 'Remove' triggered for Installation Set though not possible.", true);
                    }
                }
                catch (Exception ex)
                {
                    MessageHandler.GetInstance().WriteExceptionToLog("Removing the Installation Set: '" + instSet.DisplayName + "' failed.", ex, false);
                    string msg = "Removing the installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.";
                    NotifyUserActionCompleted(msg);
                }
            }
        }

        /// <summary>
        /// Checks for running programs. If this is the case, the user is asked to close the program
        /// and asked to check again
        /// </summary>
        /// <returns>false if the checking was canceld</returns>
        private bool CheckForRunningPrograms()
        {
            // Repeats the scan of ExecutablesWithGUI while any of them runs. Cancel returns false;
            // once none runs, ExecutablesWithoutGUI processes are killed and it returns true. For
            // example, with one listed program running, the user closes it and clicks OK, the
            // rescan finds nothing and the kill step follows.
            IList<String> processesNamesToScan = ApplicationState.GetInstance().ExecutablesWithGUI;

            List<string> processesFound = new List<string>();
            StringBuilder processesFoundText;

            do
            {
                processesFound.Clear();
                // A fresh builder on each pass keeps names from earlier passes out of the message.
                // The two blank lines separate the prefix text, inserted at position zero, from
                // the names.
                processesFoundText = new StringBuilder();

                processesFoundText.AppendLine();
                processesFoundText.AppendLine();
                foreach (String processName in processesNamesToScan)
                {
                    Process[] outPros = System.Diagnostics.Process.GetProcessesByName(processName);
                    if (outPros.Length > 0)
                    {
                        processesFound.Add(processName);
                        processesFoundText.AppendLine(processName);
                    }
                }
                
                if (processesFound.Count > 0)
                {
                    string beginText = Properties.Resources.IM_CheckRunningPrograms;
                    processesFoundText.Insert(0, beginText);
                    string output = processesFoundText.ToString();

                    MessageBoxResult result = MessageHandler.GetInstance().WriteToLogAndDisplay(output
                                                , Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel
                                                , MessageBoxImage.Exclamation);
                    if (result == MessageBoxResult.Cancel)
                    {

                        // Leaving the loop with names still found makes the check below return
                        // false.
                        break;
                    }
                }
            } while (processesFound.Count > 0);
            if (processesFound.Count > 0)
            {
                return false;
            }

            // Terminate processes without GUI
            processesNamesToScan = ApplicationState.GetInstance().ExecutablesWithoutGUI;
            // Every process under each name is killed, and a failure on one is ignored so the rest
            // are still tried.
            foreach (String processName in processesNamesToScan)
            {
                Process[] outPros = System.Diagnostics.Process.GetProcessesByName(processName);
                foreach (Process p in outPros)
                {
                    try
                    {
                        p.Kill();
                    }
                    catch { }
                }
            }

            return true;
        }

        private void ClearCurrentInstallationSet(InstallationSetInfo instSet)
        {
            // Removes the entry from the shown list. When the list is empty, all detail lists are
            // cleared; otherwise InstallationSetInfos[0] in collection order is selected, which
            // causes ReInitView to rebuild the tabs through the selection handler.
            InstallationSetInfos.Remove(instSet);
            if (InstallationSetInfos.Count == 0)
            {
                listBoxInstallationSets.SelectedItem = null;

                LicenseFileInfos.Clear();
                ClearMatlabIntegrationInfos();
                ProductViewModel.Clear();
            }
            else
            {
                listBoxInstallationSets.SelectedItem = InstallationSetInfos[0];
                listBoxInstallationSets.ScrollIntoView(InstallationSetInfos[0]);
            }
        }

        private void ClearMatlabIntegrationInfos() 
        {
            // Both lists are cleared together, so the check box handlers never move stale rows
            // back in.
            MatlabIntegrationInfos.Clear();
            unconnectableMatlabInstallations.Clear();
        }

        private void radioButtonPreferredMatlab_Unchecked(object sender, RoutedEventArgs e)
        {
            RadioButton rbSender = sender as RadioButton;
            if (rbSender == null)
            {
                return;
            }

            BindingExpression be = rbSender.GetBindingExpression(RadioButton.IsCheckedProperty);
            object selectedMatlab = be.DataItem;
        }

        private void radioButtonPreferredMatlab_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rbSender = sender as RadioButton;
            if (rbSender == null)
            {
                return;
            }

            BindingExpression be = rbSender.GetBindingExpression(RadioButton.IsCheckedProperty);
            // DataItem of the IsChecked binding is the MatlabIntegrationInfo of the clicked row.
            MatlabIntegrationInfo selectedMatlab = be.DataItem as MatlabIntegrationInfo;
            
            // Marked as checked before the handler is created from the row's own
            // MatlabIntegration, then recorded as the preferred installation.
            selectedMatlab.IsChecked = true;

            PreferredMatlabHandler preferredMatlabhandler = new PreferredMatlabHandler(selectedMatlab.MatlabIntegration);
            preferredMatlabhandler.SetPreferredMatlabInstallation(selectedMatlab);
        }

        private void checkBoxStartProductsWithMatlab_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cbSender = sender as CheckBox;
            if (cbSender == null)
            {
                return;
            }

            BindingExpression be = cbSender.GetBindingExpression(CheckBox.IsCheckedProperty);
            MatlabIntegrationInfo selectedMatlab = be.DataItem as MatlabIntegrationInfo;

            // Only a real check selects the row. The handler then decides whether the preferred
            // installation must change.
            if (cbSender.IsChecked == true)
            {
                listBox_MlIntegration.SelectedItem = selectedMatlab;
            }

            PreferredMatlabHandler preferredMatlabhandler = new PreferredMatlabHandler(selectedMatlab.MatlabIntegration);
            preferredMatlabhandler.UpdatePreferredMatlabInstallationIfRequired(selectedMatlab);
        }

        private void checkBoxStartProductsWithMatlab_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox cbSender = sender as CheckBox;
            if (cbSender == null)
            {
                return;
            }

            BindingExpression be = cbSender.GetBindingExpression(CheckBox.IsCheckedProperty);
            MatlabIntegrationInfo selectedMatlab = be.DataItem as MatlabIntegrationInfo;

            // The row is selected and its IsPreferred cleared before the handler chooses a new
            // preferred installation.
            if (cbSender.IsChecked == false)
            {
                listBox_MlIntegration.SelectedItem = selectedMatlab;

            }

            if (selectedMatlab.IsPreferred)
            {
                selectedMatlab.IsPreferred = false;
            }

            PreferredMatlabHandler preferredMatlabhandler = new PreferredMatlabHandler(selectedMatlab.MatlabIntegration);
            preferredMatlabhandler.SetNewPreferredMatlabInstallation(selectedMatlab);
        }

        #region IUpdateView Members

        /// <summary>
        /// IUpdateView entry point. It rebuilds the tabs from whatever listBoxInstallationSets
        /// currently has selected.
        /// </summary>
        public void Update()
        {
            ReInitView(listBoxInstallationSets);
        }

        #endregion

        private void checkBoxTlIntegration_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cbSender = sender as CheckBox;
            if (cbSender == null)
            {
                return;
            }

            if (cbSender.IsChecked == true)
            {
                BindingExpression be = cbSender.GetBindingExpression(CheckBox.IsCheckedProperty);
                TornetecClassicInfo selectedTornetecClassicInfo = be.DataItem as TornetecClassicInfo;

                // IndexOf returns -1 for an item not in TornetecClassicInfos, which leaves the
                // list with no selection.
                listBox_TornetecIntegration.SelectedIndex = TornetecClassicInfos.IndexOf(selectedTornetecClassicInfo);

                // Integrate runs on the UI thread right after the row is selected.
                selectedTornetecClassicInfo.Integrate();
            }
        }

        private void checkBoxTlIntegration_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox cbSender = sender as CheckBox;
            if (cbSender == null)
            {
                return;
            }

            if (cbSender.IsChecked == false)
            {
                BindingExpression be = cbSender.GetBindingExpression(CheckBox.IsCheckedProperty);
                TornetecClassicInfo selectedTornetecClassicInfo = be.DataItem as TornetecClassicInfo;

                listBox_TornetecIntegration.SelectedIndex = TornetecClassicInfos.IndexOf(selectedTornetecClassicInfo);

                // Mirrors the checked handler: select the row by its index, then call
                // Disintegrate.
                selectedTornetecClassicInfo.Disintegrate();
            }
        }

        private void ActivateTornetecHandleMatlabAssociations(InstallationSetInfo info) 
        {
            // Wraps ClearAndLockMatlabAssociationforInstallationSet as the action for every
            // related set that qualifies.
            HandleMatlabAssociation func = new HandleMatlabAssociation(ClearAndLockMatlabAssociationforInstallationSet);
            ApplyToRelatedInstallationSets(info, func);
        }
        private void DeactivateTornetecHandleMatlabAssociations(InstallationSetInfo info)
        {
            HandleMatlabAssociation func = new HandleMatlabAssociation(UnlockMatlabAssociationforInstallationSet);
            ApplyToRelatedInstallationSets(info, func);
        }

        /// <summary>
        /// Works only for Release-kind sets that have exactly one associated MATLAB. More than one
        /// is logged, none returns silently. The action is then applied to each set tied to that
        /// MATLAB whose kind matches a product in the release.
        /// </summary>
        private void ApplyToRelatedInstallationSets(InstallationSetInfo info, HandleMatlabAssociation func) 
        {
            if (info.InstallationSet.Type != InstallationSetKind.Release)
            {
                return;
            }
            try
            {
                String dSPACErootDirectory = info.InstallationSet.RootDirectory;
                IList<String> mIntegrations = mIntInfo.GetAssociatedMatlabInstallations(dSPACErootDirectory);
                if (mIntegrations.Count > 1)
                {
                    MessageHandler.GetInstance().WriteToLog(string.Format("torneTec Installation '{0}' with more than one associated MATLAB installations.",
                        dSPACErootDirectory), true);
                    return;
                }
                else if (mIntegrations.Count < 1)
                {
                    return;
                }
                string matlabRootDir = mIntegrations[0];

                IList<string> iSetRootDirs = mIntInfo.GetAssociatedInstallationsSets(matlabRootDir);
                IInstallationSet iSetMatlabRelated = null;
                foreach (string instSetTmp in iSetRootDirs)
                {
                    // Roots not in root2InstallationSet are ignored, including duplicates that
                    // CollectInstallationSetInfos skipped.
                    if (root2InstallationSet.ContainsKey(instSetTmp))
                    {
                        iSetMatlabRelated = root2InstallationSet[instSetTmp];
                        switch (iSetMatlabRelated.Type)
                        {
                            case InstallationSetKind.TargetLink:
                                if (!ContainsTargetLink(info.InstallationSet))
                                {
                                    continue;
                                }
                                break;
                            case InstallationSetKind.TL_BLOCKSET:
                                if (!ContainsTargetLinkBS(info.InstallationSet))
                                {
                                    continue;
                                }
                                break;
                            case InstallationSetKind.ModelCompare:
                                if (!ContainsModelCompare(info.InstallationSet))
                                {
                                    continue;
                                }
                                break;
                            default:
                                // Inside a switch in a loop, continue moves on to the next root.
                                // Only the break cases reach the call below: a TargetLink,
                                // TL_BLOCKSET or ModelCompare set whose matching product is in the
                                // release.
                                continue;
                        }

                        func(info.InstallationSet, iSetMatlabRelated, matlabRootDir);

                    }

                }
            }
            catch (Exception ex)
            {
                MessageHandler.GetInstance().WriteExceptionToLog(
                    string.Format("Handling associated Matlab Installations for torneTec Installation '{0}' failed.",
            info.InstallationSet.RootDirectory), ex, true);
            }
        }

        /// <summary>
        /// Takes the release set, the related set and the MATLAB root shared by both.
        /// </summary>
        private delegate void HandleMatlabAssociation(IInstallationSet iSetTornetec, IInstallationSet iSetMlRelated, String associatedMatlabRoot);

        /// <summary>
        /// Looks through the related set's associated MATLAB roots. When one equals
        /// associatedMatlabRoot, ignoring case, and is marked integrated, the flag is cleared and
        /// saved at once; failures are logged.
        /// </summary>
        private void ClearAndLockMatlabAssociationforInstallationSet(IInstallationSet iSetTornetec, IInstallationSet iSetMlRelated, String associatedMatlabRoot)
        {
            try
            {
                string instSetRootForMatlab = iSetMlRelated.RootDirectory;
                // Check ml integrated
                {
                    IList<string> mIntegrations = mIntInfo.GetAssociatedMatlabInstallations(instSetRootForMatlab);
                    foreach (string matlabRootDir in mIntegrations)
                    {
                        if (matlabRootDir.Equals(associatedMatlabRoot, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (mIntInfo.IsIntegrated(instSetRootForMatlab, associatedMatlabRoot))
                            {
                                mIntInfo.ClearIntegrated(instSetRootForMatlab, associatedMatlabRoot);
                                mIntInfo.SaveChanges();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageHandler.GetInstance().WriteExceptionToLog(
                    string.Format("Clearing the Matlab Installations '{0}' for InstallationSet '{1}' failed.",
                         associatedMatlabRoot, iSetMlRelated.RootDirectory), ex, true);
            }
        }
        
        private void UnlockMatlabAssociationforInstallationSet(IInstallationSet iSetTornetec, IInstallationSet iSetMlRelated, String associatedMatlabRoot)
        {
        }

        private void listBoxInstallationSets_DoubleClick(object sender, RoutedEventArgs e)
        {
            ListBoxItem lbiSender = sender as ListBoxItem;
            if (lbiSender == null)
            {
                return;
            }

            InstallationSetInfo instSetInfo = lbiSender.Content as InstallationSetInfo;
            if (instSetInfo == null)
            {
                return;
            }

            // A missing root is logged, but explorer is still launched. The /root switch opens the
            // folder as the top of explorer's tree.
            DirectoryInfo dInfo = new DirectoryInfo(instSetInfo.RootDirectory);
            if (!dInfo.Exists)
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Installation Set root does not exist: '" + dInfo.FullName + "'.", true);
            }
            if (!StartExternalProcess("explorer.exe", "/root," + dInfo.FullName, null))
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Launching explorer.exe failed.", true);
            }
        }

        private void menuItemContainingFolder_Click(object sender, RoutedEventArgs e)
        {
            LicenseFileInfo licFileInfo = listBox_Licenses.SelectedItem as LicenseFileInfo;
            if (licFileInfo == null)
            {
                return;
            }

            // Opens the folder that contains the selected license file, taken from
            // FileInfo.DirectoryName, even if the file itself no longer exists.
            FileInfo fInfo = new FileInfo(licFileInfo.Path);
            if (!fInfo.Exists)
            {
                MessageHandler.GetInstance().WriteToLog("Internal: License file does not exist: '" + fInfo.FullName + "'.", true);
            }
            if (!StartExternalProcess("explorer.exe", "/root," + fInfo.DirectoryName, null))
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Launching explorer.exe failed.", true);
            }
        }

        private void menuItemInstSetRoot_Click(object sender, RoutedEventArgs e)
        {
            InstallationSetInfo instSetInfo = listBoxInstallationSets.SelectedItem as InstallationSetInfo;
            if (instSetInfo == null)
            {
                return;
            }

            // Unlike the double-click handler, a missing root here returns silently, and the
            // launch result is not checked.
            DirectoryInfo dInfo = new DirectoryInfo(instSetInfo.RootDirectory);
            if (!dInfo.Exists)
            {
                return;
            }
            StartExternalProcess("explorer.exe", "/root," + dInfo.FullName, null);
        }

        private void menuItemMatlabRootFolder_Click(object sender, RoutedEventArgs e)
        {
            // This local hides the mIntInfo field; it is the row selected in the MATLAB list.
            MatlabIntegrationInfo mIntInfo = listBox_MlIntegration.SelectedItem as MatlabIntegrationInfo;
            if (mIntInfo == null)
            {
                return;
            }

            DirectoryInfo dInfo = new DirectoryInfo(mIntInfo.MatlabRootDirectory);
            if (!dInfo.Exists)
            {
                MessageHandler.GetInstance().WriteToLog("Internal: MATLAB root does not exist: '" + dInfo.FullName + "'.", true);
            }
            if (!StartExternalProcess("explorer.exe", "/root," + dInfo.FullName, null))
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Launching explorer.exe failed.", true);
            }
        }

        private void menuItemOpenMatlab_Click(object sender, RoutedEventArgs e)
        {
            MatlabIntegrationInfo mIntInfo = listBox_MlIntegration.SelectedItem as MatlabIntegrationInfo;
            if (mIntInfo == null)
            {
                return;
            }

            DirectoryInfo dInfo = new DirectoryInfo(mIntInfo.MatlabRootDirectory);
            if (!dInfo.Exists)
            {
                MessageHandler.GetInstance().WriteToLog("Internal: MATLAB root does not exist: '" + dInfo.FullName + "'.", true);
            }
            // Launches bin\matlab.exe under the selected root, with the user's Personal folder as
            // the working directory. A failed start is logged.
            if (!StartExternalProcess(mIntInfo.MatlabRootDirectory+"\\bin\\matlab.exe", "", System.Environment.GetFolderPath(Environment.SpecialFolder.Personal)))
            {
                MessageHandler.GetInstance().WriteToLog("Internal: Launching matlab.exe failed.", true);
            }
        }

        private void checkBoxAvailableMatlabInstallations_Unchecked(object sender, RoutedEventArgs e)
        {
            // Adds back the rows held back during the last rebuild. For example, after a build
            // with the box checked, a 64-bit MATLAB under a 32-bit set appears again here.
            foreach (MatlabIntegrationInfo mInfo in unconnectableMatlabInstallations)
            {
                MatlabIntegrationInfos.Add(mInfo);
            }
        }

        private void checkBoxAvailableMatlabInstallations_Checked(object sender, RoutedEventArgs e)
        {
            // Removes the rows recorded as unconnectable from the shown list; the rows stay in
            // unconnectableMatlabInstallations for a later uncheck.
            foreach (MatlabIntegrationInfo mInfo in unconnectableMatlabInstallations)
            {
                MatlabIntegrationInfos.Remove(mInfo);
            }
        }

        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // Show license files only for verbose!
            if (ApplicationState.GetInstance().Verbose)
            {
                // The license tab is shown only when ApplicationState is in verbose mode.
                tabItem_LicenseFiles.Visibility = Visibility.Visible;
            }
            else
            {
                tabItem_LicenseFiles.Visibility = Visibility.Hidden;
            }

            // Sorting is set before the first row is picked, so Items[0] below is the first set in
            // sorted order.
            SetSortingOrderOfListboxes();

            // Select first item of not empty list box. Related view items depend on selection 
            if (listBoxInstallationSets.Items != null && listBoxInstallationSets.Items.Count > 0)
            {
                listBoxInstallationSets.SelectedItem = null;
                // Selecting the first set raises SelectionChanged, which runs ReInitView and fills
                // every tab.
                listBoxInstallationSets.SelectedItem = listBoxInstallationSets.Items[0];
                listBoxInstallationSets.ScrollIntoView(listBoxInstallationSets.Items[0]);
            }
            else
            {
                listBoxInstallationSets.SelectedItem = null;
            }
        }

        private void textBoxProductFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Assigning the filter again makes the view re-run NameFilter against the current text
            // on every keystroke.
            listBox_Products.Items.Filter = NameFilter;
        }

        /// <summary>
        /// Items that are not ProductViewModel, blank filter text and products with a blank
        /// DisplayName all pass. Otherwise the match is a case-insensitive substring test; for
        /// example "lib" matches "MyLibrary".
        /// </summary>
        public bool NameFilter(object item)
        {
            bool result = true; // default
            if (item is ProductViewModel)
            {
                ProductViewModel product = item as ProductViewModel;
                if (!string.IsNullOrWhiteSpace(this.textBoxProductFilter.Text)
                    && !string.IsNullOrWhiteSpace(product.DisplayName))
                {
                    result = product.DisplayName.ToLower().Contains(this.textBoxProductFilter.Text.ToLower());
                }
            }

            return result;
        }
        public bool InstallationSetFilter(object item)
        {
            // Rejects anything that is not an InstallationSetInfo, and any info with Hide set.
            InstallationSetInfo installationSetInfo = item as InstallationSetInfo;
            return installationSetInfo != null && !installationSetInfo.Hide;
        }

        private void categoryExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            Expander expander = sender as Expander;
            if (expander == null)
                return;
            // A collapsed group gets LightGray only if it holds the selected set, so the selection
            // stays visible while the group is closed.
            SetExpanderBackgroundAccordingSelection(expander, Colors.LightGray);
            
        }
        private void categoryExpander_Expanded(object sender, RoutedEventArgs e) 
        {
            Expander expander = sender as Expander;
            if (expander == null)
                return;
            // An expanded group is transparent, because its selected row is visible directly.
            SetExpanderBackgroundAccordingSelection(expander, Colors.Transparent);
        }
        /// <summary>
        /// Resets the background to transparent, then applies newColor only when the group header's
        /// items include the set selected in listBoxInstallationSets.
        /// </summary>
        private void SetExpanderBackgroundAccordingSelection(Expander expander, Color newColor)
        {
            // Reset
            SetExpanderBackGround(expander, Colors.Transparent);

            if (expander.HasHeader)
            {
                System.Windows.Data.CollectionViewGroup cvGrp = expander.Header as System.Windows.Data.CollectionViewGroup;
                if (cvGrp != null && cvGrp.Items != null)
                {
                    foreach (Object item in cvGrp.Items)
                    {
                        InstallationSetInfo instInfo = item as InstallationSetInfo;
                        if (instInfo != null)
                        {
                            if (listBoxInstallationSets.SelectedItem == instInfo)
                            {
                                SetExpanderBackGround(expander, newColor);
                            }
                        }
                    }
                }
            }
        }

        private static void SetExpanderBackGround(Expander expander, Color newColor)
        {
            // A new brush is created for each call instead of changing a shared one.
            SolidColorBrush colorBrush = new SolidColorBrush();
            colorBrush.Color = newColor;
            expander.Background = colorBrush;
        }

        private void categoryExpander_Selected(object sender, RoutedEventArgs e)
        {
        }

        private void categoryExpander_Unselected(object sender, RoutedEventArgs e)
        {
            FrameworkElement fWorkElem = e.Source as FrameworkElement;
            if (fWorkElem != null)
            {
                // Only the direct parent is checked; a collapsed parent expander goes back to
                // transparent when the item loses selection.
                Expander expander = fWorkElem.Parent as Expander;
                if (expander != null && !expander.IsExpanded)
                {
                    SetExpanderBackGround(expander, Colors.Transparent);
                }
            }
        }

        /// <summary>
        /// Saves the annotations of every listed set when the control is unloaded.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            //save user annotations and write them into the xml file
            InstallationSetUserAnnotation.SaveUserAnnotations(this.InstallationSetInfos);
        }

        /// <summary>
        /// Runs after the constructor has filled InstallationSetInfos, so the loaded annotations
        /// can be applied to existing entries.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            //load user annotation from xml file
            // and set the user annotation state in the installationsetinfo
            // because the user annotation can only be loaded after the installationsetinfos are stored
            // but at that point the state with the user annotation unfortunatley is not set
            InstallationSetUserAnnotation.LoadUserAnnotations(this.InstallationSetInfos);

        }

        protected void SelectCurrentItem(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Selects the ListBoxItem when focus enters it, for example when its text box is
            // clicked. The direct cast throws if the handler is attached to another element type.
            ListBoxItem item = (ListBoxItem)sender;
            item.IsSelected = true;
        }

        /// <summary>
        /// Saves the annotations. But only if a textbox is the loosing on focus source
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.KeyboardFocusChangedEventArgs"/> instance containing the event data.</param>
        protected void SaveAnnotations(object sender, KeyboardFocusChangedEventArgs e)
        {
            //only if the TextBox of a listBoxItem is changed, save the user annotation explicit, 
            //because otherwise the changed are only stored in a local instance
            if (e.OldFocus is TextBox)
                InstallationSetUserAnnotation.SaveUserAnnotations(InstallationSetInfos);
        }
    }
}
