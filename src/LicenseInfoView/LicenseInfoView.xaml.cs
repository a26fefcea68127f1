/*
 * Backs a WPF user control that shows and edits licensing data: key-disk files kept in a key
 * store, the installation keys and runtime licenses taken from selected files, network license
 * server settings, MAC addresses and connected dongles. The grids bind to static collections owned
 * by the view-model types, so the control mostly forwards user actions to static view-model
 * methods and keeps three select-all values in sync through PropertyChanged. Long actions go
 * through DoWorkAsyncronously, which disables the UI, shows a progress panel and runs the work on
 * a BackgroundWorker thread. Each completion handler runs back on the UI thread and must hide the
 * panel, re-enable the tab items and report success or failure. A key-disk selection flows through
 * UpdateSelectionState and HandleAccordingFileType into the installation-key and runtime-license
 * tables, which is why removals deselect an item before clearing it.
 */
namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using Microsoft.Win32;
    using System.IO;
    using System.Windows.Threading;
    using DevExpress.Xpf.Grid;
    using DevExpress.Xpf.Grid.TreeList;
    using torneTec.SessionManagerGUI.LicenseKeyStore;
    using torneTec.SessionManagerGUI.UserMessages;
    using System.Xml.Linq;
    using SessionManagerInterfaces;

    public partial class LicenseInfoView : UserControl, IUpdateView, INotifyPropertyChanged
    {
        private ISessionManager sessionManager;

        /// <summary>
        /// Binds the instance properties to the static collections of the view-model types, so
        /// every instance of this control shows the same shared rows.
        /// </summary>
        public LicenseInfoView(ISessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
            
            KeyTable = InstallationKeyInfo.Table;
            RuntimeTable = RuntimeLicenseInfo.Table;
            
            KeyDiskTable = KeyDiskViewModel.Table;
            RuntimeLicenseTable = RuntimeLicenseViewModel.Table;
            NetworkLicenseTable = NetLicenseViewModel.Table;
            MacAddressTable = MacAddressViewModel.Table;
            DongleTable = DongleViewModel.Table;
            
            // reset global states
            SelectAllNetLic = false;
            // Clears the selection flags on the shared runtime-license rows, which are static and
            // so outlive any single instance of this control; a new view starts with nothing
            // selected.
            RuntimeLicenseViewModel.SetIsSelectedForAll(false);

            // The table properties raise no PropertyChanged, so they are filled before
            // InitializeComponent builds the XAML and its bindings; values assigned afterwards
            // would not reach bindings already evaluated.
            InitializeComponent();
        }

        public ObservableCollection<DongleViewModel> DongleTable { get; set; }
        public ObservableCollection<InstallationKeyInfo> KeyTable { get; set; }
        public ObservableCollection<RuntimeLicenseInfo> RuntimeTable { get; set; }

        public ObservableCollection<ConfigurationInfo> ConfigurationInfos { get; set; }

        public ObservableCollection<KeyDiskViewModel> KeyDiskTable { get; set; }

        public ObservableCollection<RuntimeLicenseViewModel> RuntimeLicenseTable { get; set; }

        public ObservableCollection<NetLicenseViewModel> NetworkLicenseTable { get; set; }

        public ObservableCollection<MacAddressViewModel> MacAddressTable { get; set; }

        /// <summary>
        /// Nullable so the select-all state can hold a third value besides checked and unchecked;
        /// the view-model helpers compute it from the runtime-license rows.
        /// </summary>
        private Nullable<bool> selectAllRuntimeLic = false;

        /// <summary>
        /// Same three-valued state for network licenses; it also decides whether the server and
        /// port editor grid is shown.
        /// </summary>
        private Nullable<bool> selectAllNetLic = false;
        /// <summary>
        /// Same three-valued state for key-disk files; ShowAnnotationMultiEdit is derived from it.
        /// </summary>
        private Nullable<bool> selectAllKeyDisk = false;

        public void Update()
        {
            // do nothing
        }

        /// <summary>
        /// Adds one or more license files chosen by the user to the key store on a worker thread,
        /// then reports the outcome and refreshes the key-disk tree.
        /// </summary>
        private void buttonAddFile_Click(object sender, RoutedEventArgs e)
        {
            // collect files using the FileDialog
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_LicenseFilesFilter;
            fileDialog.Multiselect = true;

            Nullable<bool> success = fileDialog.ShowDialog();
            // ShowDialog returns null or false when the user cancels; nothing has been started at
            // that point, so no progress panel or tab lock needs undoing.
            if ((success == null) || (success == false))
            {
                return;
            }

            // lets work async
            try
            {
                // Exceptions thrown inside the DoWork delegate do not reach the surrounding catch;
                // BackgroundWorker hands them to the completion handler as pe.Error. The catch
                // only sees failures while the worker is being set up.
                DoWorkAsyncronously(delegate(object ob, DoWorkEventArgs prob)
                {
                    // Runs on the worker thread; each file is logged before it is added, so a
                    // failure in the log can be tied to a file name.
                    foreach (string fileName in fileDialog.FileNames)
                    {
                        MessageHandler.GetInstance().WriteToLog(string.Format("Adding file '{0}'", fileName));
                        // An exception for one file ends the loop, so later files are not added;
                        // the error then arrives in the completion handler as pe.Error.
                        AddToKeyStoreAndDisplay(fileName);
                    }
                }
                ,
                "Adding file(s) to Keystore...",
                delegate(object ob, RunWorkerCompletedEventArgs pe)
                {
                    // Runs on the UI thread because the worker was started from it; it undoes
                    // StartProgressBar and the tab lock from DoWorkAsyncronously before any
                    // message box is shown.
                    StopProgressBar();
                    ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                    if (pe.Error != null)
                    {
                        string msg = "Adding file(s) to Keystore failed.";
                        MessageHandler.GetInstance().WriteExceptionToLog(msg, pe.Error, false);
                        NotifyUserActionCompleted(msg);
                    }
                    else
                    {
                        NotifyUserActionCompleted("Adding file(s) to Keystore completed.");
                    }
                    // Refreshes the tree after the dispatcher-added rows, also after a failure,
                    // since files added before the error are already in the store and the tree.
                    treeListControlKeyDisk.RefreshData();
                }
                );


            }
            catch (Exception ex)
            {
                string msg = "Adding file(s) to Keystore failed.";
                MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, false);
                NotifyUserActionCompleted(msg);
            }
        }

        /// <summary>
        /// add the file to the keystore and adds it to the keydisk dataview, if it is not allready added
        /// </summary>
        private void AddToKeyStoreAndDisplay(string fileName)
        {
            bool alreadyAvailable;
            // The key store reports through alreadyAvailable whether the file was present before;
            // only new items get a tree row, so adding the same file twice leaves one entry.
            string itemid = KeyStore.GetInstance().Add(fileName, out alreadyAvailable);
            if (!alreadyAvailable)
            {
                KeyStoreItem ksitem = KeyStore.GetInstance().GetById(itemid);
                // Called on the worker thread while KeyDiskViewModel.Add changes collections bound
                // to the UI, so the change is marshalled to the tree's dispatcher; Invoke blocks
                // the worker until the row is added, which keeps rows in file order.
                treeListControlKeyDisk.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(
                    delegate
                    {
                        KeyDiskViewModel.Add(ksitem);
                    }
                ));
            }
        }

        /// <summary>
        /// Notifies the user about the completion of an action
        /// </summary>
        private void NotifyUserActionCompleted(string msg)
        {
            // Logs the text and shows it in an information box with an OK button and the shared
            // caption resource; used for success and failure alike.
            MessageHandler.GetInstance().WriteToLogAndDisplay(msg, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
        }

        /// <summary>
        /// do a background worker asynchronously
        /// </summary>
        private void DoWorkAsyncronously(DoWorkEventHandler doWork, string workDescription, RunWorkerCompletedEventHandler runWorkerCompleted)
        {
            // Locks the license-related tab items and starts the progress panel before the worker
            // runs. Neither is undone here, so every completion handler passed in must call
            // StopProgressBar and re-enable the tab items itself.
            ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(false);
            StartProgressBar(workDescription);

            // A fresh worker for each call; both handlers are attached before RunWorkerAsync so no
            // event is missed. Callers are on the UI thread, so RunWorkerCompleted comes back to
            // it.
            BackgroundWorker workWorker = new BackgroundWorker();
            workWorker.WorkerReportsProgress = true;
            workWorker.DoWork += doWork;
            workWorker.RunWorkerCompleted += runWorkerCompleted;
            workWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Starts the progress bar and sets the mouse cursor to wait
        /// </summary>
        private void StartProgressBar(string actionDescription)
        {
            // Mouse.OverrideCursor applies to the whole application, and IsEnabled false disables
            // this control with all its children, so a second action cannot be started while one
            // runs.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            IsEnabled = false;
            textBlockActionDescription.Text = actionDescription;
            gridShowProgress.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Stops the progress bar and sets the mouse cursor to normal
        /// </summary>
        private void StopProgressBar()
        {
            // Reverses StartProgressBar; setting OverrideCursor back to null lets each element
            // show its own cursor again.
            textBlockActionDescription.Text = "";
            gridShowProgress.Visibility = System.Windows.Visibility.Collapsed;
            IsEnabled = true;
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Exports the KeyStore to an external location using a SaveFileDialog
        /// </summary>
        private void buttonExportKeystore_Click(object sender, RoutedEventArgs e)
        {
            // collect files using the FileDialog
            SaveFileDialog fileDialog = new SaveFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_KeystoreFilesFilter;
            // Personal maps to the user's documents folder.
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            fileDialog.CheckPathExists = true;

            Nullable<bool> success = fileDialog.ShowDialog();
            if (success == null || success == false)
            {
                return;
            }
            // lets work async
            try
            {
                // Written by the worker and read by the completion handler, which only runs after
                // DoWork has returned, so the two never touch it at the same time. If Export
                // throws, no value is assigned and it stays true, which is why the pe.Error branch
                // sets it to false.
                bool success_ex = true;
                DoWorkAsyncronously(
                    delegate(object ob, DoWorkEventArgs pe)
                    {
                        MessageHandler.GetInstance().WriteToLog(string.Format("Exporting keystore to '{0}'", fileDialog.FileName));
                        success_ex = KeyStore.GetInstance().Export(fileDialog.FileName);
                    },
                    "Exporting Keystore...",
                    delegate(object ob, RunWorkerCompletedEventArgs pe)
                    {
                        StopProgressBar();
                        ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                        if (pe.Error != null)
                        {
                            MessageHandler.GetInstance().WriteExceptionToLog("Exporting Keystore failed.", pe.Error, true);
                            success_ex = false;
                        }
                        // One message for either outcome; exception details go only to the log.
                        NotifyUserActionCompleted(success_ex ? "Exporting Keystore completed." : "Exporting Keystore failed.");
                    });
            }
            catch (Exception ex)
            {
                string msg = "Exporting Keystore failed.";
                MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, true);
                NotifyUserActionCompleted(msg);
            }
        }

        /// <summary>
        /// Imports an external KeyStore, replaces the existing file and updates the table
        /// </summary>
        private void buttonImportKeystore_Click(object sender, RoutedEventArgs e)
        {
            // collect files using the FileDialog
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_KeystoreFilesFilter;
            // With a single file chosen, FileNames below holds exactly that file.
            fileDialog.Multiselect = false; // only one keystore file
            fileDialog.CheckFileExists = true;
            fileDialog.CheckPathExists = true;

            Nullable<bool> success = fileDialog.ShowDialog();
            if (success == null || success == false)
            {
                return;
            }
            // lets work async
            try
            {
                bool success_re = true;
                // Runs on the UI thread before the worker starts: every key-disk row is deselected
                // and cleared, so nothing from the old store stays in the tree or in the derived
                // key and license tables.
                RemoveAllKeyDiskItems();

                DoWorkAsyncronously(delegate(object ob, DoWorkEventArgs pe)
                {
                    foreach (string fileName in fileDialog.FileNames)
                    {
                        MessageHandler.GetInstance().WriteToLog(string.Format("Importing keystore to '{0}'", fileDialog.FileName));
                        // Results are combined with &=, so one false result marks the whole import
                        // as failed.
                        success_re &= KeyStore.GetInstance().ImportReplaceKeyStore(fileDialog.FileName);
                    }
                },
                "Importing Keystore...",
                delegate(object ob, RunWorkerCompletedEventArgs pe)
                {
                    if (pe.Error != null)
                    {
                        MessageHandler.GetInstance().WriteExceptionToLog("Importing Keystore failed.", pe.Error, true);
                        success_re = false;
                    }

                    // Reloads the store into the cache even after an error, so the tree is rebuilt
                    // from whatever is on disk now; rows are added here on the UI thread, so no
                    // dispatcher call is needed.
                    if (KeyStore.GetInstance().ReadKeystoreToCache())
                    {
                        IList<KeyStoreItem> list = KeyStore.GetInstance().Items;
                        foreach (KeyStoreItem item in list)
                        {
                            KeyDiskViewModel.Add(item);
                        }
                    }
                    else
                    {
                        // A failed reload also counts as a failed import, even when
                        // ImportReplaceKeyStore succeeded.
                        success_re = false;
                    }

                    // The tree is reset, collapsed and refreshed before StopProgressBar, so the
                    // control stays disabled until the rebuilt tree is in place.
                    ResetKeyDiskViewToDefault();
                    treeListViewKeyDisk.CollapseAllNodes();
                    this.treeListControlKeyDisk.RefreshData();

                    StopProgressBar();
                    ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                    if (success_re)
                    {
                        this.NotifyUserActionCompleted("Importing Keystore completed.");
                    }
                    else
                    {
                        this.NotifyUserActionCompleted("Importing Keystore failed.");
                    }

                });
            }
            catch (Exception ex)
            {
                string msg = "Importing Keystore failed.";
                MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, true);
                NotifyUserActionCompleted(msg);
            }
        }

        /// <summary>
        /// Packs the selected key-disk files into one file chosen by the user, after warning about
        /// collisions and letting the user cancel.
        /// </summary>
        private void buttonMerge_Click(object sender, RoutedEventArgs e)
        {
            int count = -1;
            List<string> collidedKeyDisks = null;
            // count starts at -1 and is overwritten by the out call; collidedKeyDisks receives the
            // names reported as colliding.
            KeyDiskViewModel.CollectInformationAboutMergedKeyDisk(out count, out collidedKeyDisks);

            // With collisions the user sees the list and may cancel; with none the save dialog
            // opens at once.
            if (collidedKeyDisks.Count > 0)
            {
                // Sorted so the list reads in a stable order: names "kd_b" and "kd_a" are shown as
                // "kd_a" then "kd_b", each on its own line between blank lines and followed by the
                // LicView_Merge_2 text; the whole block is the single format argument of
                // LicView_Merge_1.
                collidedKeyDisks.Sort();
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                foreach (string keyname in collidedKeyDisks)
                {
                    sb.AppendLine(keyname);
                }
                sb.AppendLine();
                sb.AppendLine(Properties.Resources.LicView_Merge_2);

                MessageBoxResult result = MessageHandler.GetInstance().WriteToLogAndDisplay(
                    string.Format(Properties.Resources.LicView_Merge_1, sb.ToString()),
                    Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel, MessageBoxImage.Information);

                // Any answer other than OK, including closing the box, stops the merge before the
                // save dialog opens.
                if (result != MessageBoxResult.OK)
                {
                    return;
                }
            }

            // collect files using the FileDialog
            SaveFileDialog fileDialog = new SaveFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_PackedKeyDiskFilesFilter;
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            fileDialog.CheckPathExists = true;

            Nullable<bool> success = fileDialog.ShowDialog();
            if (success == null || success == false)
            {
                return;
            }
            // lets work async
            try
            {
                bool success_re = true;

                DoWorkAsyncronously(delegate(object ob, DoWorkEventArgs pe)
                {
                    MessageHandler.GetInstance().WriteToLog(string.Format("Merging license files to '{0}'", fileDialog.FileName));
                    // MergeKeyDisk's return value is the success flag read by the completion
                    // handler; a thrown exception leaves it true, so the pe.Error branch sets it
                    // to false.
                    success_re = KeyDiskViewModel.MergeKeyDisk(fileDialog.FileName);
                },
                "Merging license files...",
                delegate(object ob, RunWorkerCompletedEventArgs pe)
                {
                    StopProgressBar();
                    ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                    if (pe.Error != null)
                    {
                        MessageHandler.GetInstance().WriteExceptionToLog("Merging license files failed.", pe.Error, true);
                        success_re = false;
                    }

                    if (success_re)
                    {
                        NotifyUserActionCompleted("Merging license files completed.");
                    }
                    else
                    {
                        NotifyUserActionCompleted("Merging license files failed.");
                    }

                });
            }
            catch (Exception ex)
            {
                string msg = "Merging license files failed.";
                MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, true);
                NotifyUserActionCompleted(msg);
            }
        }


        private void menuItemExpandAll_Click(object sender, RoutedEventArgs e)
        {
            this.treeListViewKeyDisk.ExpandAllNodes();
        }

        private void menuItemCollapseAll_Click(object sender, RoutedEventArgs e)
        {
            this.treeListViewKeyDisk.CollapseAllNodes();
        }

        /// <summary>
        /// Inverts the selection of every root tree, pushes each new value into the derived tables,
        /// then recomputes the key-disk select-all value.
        /// </summary>
        private void menuItemInvertSelection_Click(object sender, RoutedEventArgs e)
        {
            KeyDiskViewModel lastRoot = null;
            // KeyDiskTable is flat and holds child entries too, so only entries with IsRoot are
            // passed to InvertSelected.
            foreach (KeyDiskViewModel root in KeyDiskTable)
            {
                if (root.IsRoot)
                {
                    KeyDiskViewModel.InvertSelected(root);
                    // A null result after inversion leaves the installation-key and
                    // runtime-license tables unchanged.
                    if (root.IsSelected.HasValue)
                    {
                        HandleAccordingFileType(root, root.IsSelected.Value);
                    }
                    lastRoot = root;
                }
            }

            if (lastRoot != null)
            {
                // Recomputed once after the loop from the last root only, passing the negation of
                // its new value as the old one: a root now true is passed as old false, new true;
                // for null both stay null because !null is null.
                SelectAllKeyDisk = KeyDiskViewModel.UpdateSelectAllKeyDisks(
                    lastRoot, !lastRoot.IsSelected, lastRoot.IsSelected);
            }
        }

        private void menuItemRemoveCurrent_Click(object sender, RoutedEventArgs e)
        {
            // Without a focused node only the refresh below runs.
            TreeListNode node = treeListViewKeyDisk.FocusedNode;
            if (node != null)
            {
                KeyDiskViewModel kdvm = node.Content as KeyDiskViewModel;

                // A row with a Parent lives inside a container file; the message warns that
                // removing it removes the whole container with its content, so the user must
                // confirm. Root rows are removed without asking.
                if (kdvm.Parent != null)
                {
                    MessageBoxResult result = MessageHandler.GetInstance().WriteToLogAndDisplay(
                        "Deleting the selected item implies deletion of the container file and therefore all of its content. Do you want to continue?",
                        Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel, MessageBoxImage.Question);

                    if (MessageBoxResult.OK == result)
                    {
                        // CollectTreeNodes returns the nodes to remove for the focused row;
                        // UpdateSelectionStateForSelected deselects and clears each one.
                        List<KeyDiskViewModel> items = KeyDiskViewModel.CollectTreeNodes(kdvm);
                        UpdateSelectionStateForSelected(items);
                    }
                }
                else
                {
                    List<KeyDiskViewModel> items = KeyDiskViewModel.CollectTreeNodes(kdvm);
                    UpdateSelectionStateForSelected(items);
                }
            }

            // Refreshes in every case, also after the user cancelled.
            treeListControlKeyDisk.RefreshData();
        }

        /// <summary>
        /// For each item, a selected one is first deselected through the normal selection path and
        /// then cleared.
        /// </summary>
        private void UpdateSelectionStateForSelected(List<KeyDiskViewModel> items)
        {
            foreach (KeyDiskViewModel item in items)
            {
                // Only items currently selected are deselected; null and false are left as they
                // are.
                if (item.IsSelected.HasValue && item.IsSelected == true)
                {
                    // Treated as a change from true to false, so HandleAccordingFileType removes
                    // the item's keys or licenses from the derived tables and the select-all value
                    // is updated; this runs before Clear so the item, its Item and its Parent are
                    // still at hand.
                    this.UpdateSelectionState(item, false, true, false);
                }
                KeyDiskViewModel.Clear(item);
            }
        }

        private void menuItemRemoveAll_Click(object sender, RoutedEventArgs e)
        {
            RemoveAllKeyDiskItems();
            treeListControlKeyDisk.RefreshData();
        }

        private void RemoveAllKeyDiskItems()
        {
            // Loops over a copy of the static table, so rows can leave KeyDiskViewModel.Table
            // during the loop without invalidating the enumerator.
            List<KeyDiskViewModel> roots = new List<KeyDiskViewModel>(KeyDiskViewModel.Table);
            foreach (KeyDiskViewModel root in roots)
            {
                // Only root entries start a CollectTreeNodes call.
                if (root.IsRoot)
                {
                    List<KeyDiskViewModel> items = KeyDiskViewModel.CollectTreeNodes(root);
                    UpdateSelectionStateForSelected(items);
                }
            }
        }

        /// <summary>
        /// Rescans dongles on the worker thread, then applies the result to the runtime-license
        /// rows on the UI thread.
        /// </summary>
        private void buttonRefreshConnectedDongles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only turns false through pe.Error; ComputeAvailableDongles returns no result to
                // check.
                bool success = true;

                DoWorkAsyncronously(
                delegate(object ob, DoWorkEventArgs ae)
                {
                    MessageHandler.GetInstance().WriteToLog("Start refreshing available licenses");
                    // The scan runs off the UI thread; RefreshAvailableDongles is called later
                    // from the completion handler, which runs on the UI thread.
                    RuntimeLicenseViewModel.ComputeAvailableDongles();
                },
                "Refreshing available licenses...",
                delegate(object ob, RunWorkerCompletedEventArgs pe)
                {
                    // Called before the error check, so the rows are refreshed with whatever the
                    // scan produced, even after a failure.
                    RuntimeLicenseViewModel.RefreshAvailableDongles();

                    StopProgressBar();
                    ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);

                    if (pe.Error != null)
                    {
                        MessageHandler.GetInstance().WriteExceptionToLog("Refreshing available licenses failed.", pe.Error, true);
                        success = false;
                    }
                    if (success)
                    {
                        NotifyUserActionCompleted("Refreshing available licenses completed.");
                    }
                    else
                    {
                        NotifyUserActionCompleted("Refreshing available licenses failed.");
                    }
                });
            }
            catch (Exception ex)
            {
                string msg = "Refreshing available licenses failed.";
                MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, true);
                NotifyUserActionCompleted(msg);
            }
        }

        /// <summary>
        /// Writes a row's annotation to disk as soon as an Annotation cell edit is committed; edits
        /// in other columns are ignored here.
        /// </summary>
        private void treeListViewKeyDisk_CellValueChanged(object sender, TreeListCellValueChangedEventArgs e)
        {
            TreeListView view = sender as TreeListView;

            if (view == null)
            {
                return;
            }

            ColumnBase focusedColumn = view.FocusedColumn;

            if (focusedColumn == null)
            {
                return;
            }

            // The row comes from the focused row data, not from the event arguments; the checks
            // above return quietly when the sender is not a TreeListView or no column is focused,
            // and the check below does the same when the row is not a KeyDiskViewModel.
            RowData rd = view.FocusedRowData;
            KeyDiskViewModel kdvm = rd.Row as KeyDiskViewModel;

            if (kdvm == null)
            {
                return;
            }

            if (focusedColumn.FieldName == "Annotation")
            {
                kdvm.SaveChangesToDisk();
                return;
            }
        }

        /// <summary>
        /// Decides before an editor opens whether the cell may be edited: server name and port are
        /// blocked on read-only rows, and the selection check box is blocked on rows that are not
        /// network licenses. Other columns are not restricted here.
        /// </summary>
        private void tableViewNetworkLicenseView_ShowingEditor(object sender, ShowingEditorEventArgs e)
        {
            TableView view = sender as TableView;

            if (view == null)
            {
                return;
            }

            GridColumn focusedColumn = view.FocusedColumn;

            if (focusedColumn == null)
            {
                return;
            }

            RowData rd = view.FocusedRowData;
            NetLicenseViewModel nlvm = rd.Row as NetLicenseViewModel;

            if (nlvm == null)
            {
                return;
            }

            if (focusedColumn.FieldName == "LicenseServerName" || focusedColumn.FieldName == "LicenseServerPort")
            {
                if (nlvm.IsReadOnly)
                {
                    e.Cancel = true;
                    return;
                }
            }
            else if (focusedColumn.FieldName == "IsSelected")
            {
                if (!nlvm.IsNetworkLicense)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Saves the server name or port of an editable row once the edit is committed; the
        /// IsReadOnly check repeats the guard from the ShowingEditor handler.
        /// </summary>
        private void tableViewNetworkLicenseView_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            TableView view = sender as TableView;

            if (view == null)
            {
                return;
            }

            GridColumn focusedColumn = view.FocusedColumn;

            if (focusedColumn == null)
            {
                return;
            }

            RowData rd = view.FocusedRowData;
            NetLicenseViewModel nlvm = rd.Row as NetLicenseViewModel;

            if (nlvm == null)
            {
                return;
            }

            if (focusedColumn.FieldName == "LicenseServerName" || focusedColumn.FieldName == "LicenseServerPort")
            {
                if (!nlvm.IsReadOnly)
                {
                    NetLicenseViewModel.SaveChangesToDisk(nlvm);
                }
            }

        }

        /// <summary>
        /// Selects every network license through the view-model and shows the server editor, so
        /// name and port can be applied to the selection.
        /// </summary>
        private void checkBoxNetLicSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb == null)
            {
                return;
            }

            // cb.IsChecked is true here; the Unchecked handler passes false through the same call.
            NetLicenseViewModel.UpdateNetLicViewModel(cb.IsChecked);

            gridServerEditor.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Clears the selection of every network license and hides the server editor.
        /// </summary>
        private void checkBoxNetLicSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb == null)
            {
                return;
            }

            NetLicenseViewModel.UpdateNetLicViewModel(cb.IsChecked);
            gridServerEditor.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Runs while a cell value changes, before it is committed, so the select-all value is
        /// updated from the row's old and new values right away.
        /// </summary>
        private void tableViewNetworkLicenseView_CellValueChanging(object sender, CellValueChangedEventArgs e)
        {
            TableView view = sender as TableView;

            if (view == null)
            {
                return;
            }

            GridColumn focusedColumn = view.FocusedColumn;

            if (focusedColumn == null)
            {
                return;
            }

            RowData rd = view.FocusedRowData;
            NetLicenseViewModel nlvm = rd.Row as NetLicenseViewModel;

            if (nlvm == null)
            {
                return;
            }

            // e.OldValue and e.Value are boxed objects; "as Nullable<bool>" gives null for
            // anything that is not a bool.
            if (focusedColumn.FieldName == "IsSelected")
            {
                // get current net lic
                SelectAllNetLic = NetLicenseViewModel.UpdateSelectAllNetLic(nlvm, e.OldValue as Nullable<bool>, e.Value as Nullable<bool>);

                // Only an exact false hides the editor; true and null both show it.
                if (SelectAllNetLic == false)
                {
                    // the fields can no longer be edited
                    gridServerEditor.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    gridServerEditor.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        #region PropertyChanged Implementation

        /// <summary>
        /// Raises PropertyChanged only on a real change, so assigning the same value again causes
        /// no binding update.
        /// </summary>
        public Nullable<bool> SelectAllRuntimeLic
        {
            get
            {
                return selectAllRuntimeLic;
            }
            set
            {
                if (value != selectAllRuntimeLic)
                {
                    selectAllRuntimeLic = value;
                    OnPropertyChanged("SelectAllRuntimeLic");
                }
            }
        }
        /// <summary>
        /// selects/deselects all NetLicences
        /// </summary>
        public Nullable<bool> SelectAllNetLic
        {
            get
            {
                return selectAllNetLic;
            }
            set
            {
                if (value != selectAllNetLic)
                {
                    selectAllNetLic = value;
                    OnPropertyChanged("SelectAllNetLic");
                }
            }
        }

        /// <summary>
        /// the keydisk selection is not based on an individual file, but on the current number of all files available
        /// </summary>
        public Nullable<bool> SelectAllKeyDisk
        {
            get
            {
                return selectAllKeyDisk;
            }
            // Also notifies ShowAnnotationMultiEdit, which is computed from this value and has no
            // setter of its own to raise the event.
            set
            {
                if (selectAllKeyDisk != value)
                {
                    selectAllKeyDisk = value;
                    OnPropertyChanged("SelectAllKeyDisk");
                    OnPropertyChanged("ShowAnnotationMultiEdit");
                }
            }
        }

        /// <summary>
        /// The annotation multi-edit area is visible when the key-disk select-all value is true or
        /// null and collapsed only when it is false.
        /// </summary>
        public Visibility ShowAnnotationMultiEdit
        {
            get
            {
                // On a Nullable<bool>, == true is false for null, so null needs its own test here.
                if (this.SelectAllKeyDisk == true || this.SelectAllKeyDisk == null)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        #endregion

        #region NetServer and Port editing

        /// <summary>
        /// Passes both text boxes on unchanged; any parsing or checking of the port text is left to
        /// the view-model.
        /// </summary>
        private void buttonApplyToSelected_Click(object sender, RoutedEventArgs e)
        {
            NetLicenseViewModel.SetLicServerAndPortForSelected(
                textBoxLicenseServerName.Text, textBoxLicenseServerPort.Text);
        }
        #endregion

        #region MacAddress buttons

        /// <summary>
        /// Prepares a mail carrying the focused MAC address and the active network license IDs,
        /// with recipient and subject filled in, and shows it through the message's ShowDialog.
        /// </summary>
        private void buttonSendMacAddressByMail_Click(object sender, RoutedEventArgs e)
        {

            // Empty when no MAC row is focused; PrepareMailBody then writes a placeholder instead.
            string macAddress = GetMacAddressIfSelected();

            BakerMapiMail.MapiMailMessage message = new BakerMapiMail.MapiMailMessage();
            message.Recipients.Add("fnl@licensing.example");
            message.Subject = "MAC address for Floating Network License";
            message.Body = PrepareMailBody(macAddress);
            message.ShowDialog();
        }

        private void buttonSendMacAddressToClipboard_Click(object sender, RoutedEventArgs e)
        {

            string macAddress = GetMacAddressIfSelected();

            // The same text as the mail body goes to the clipboard.
            Clipboard.SetText(PrepareMailBody(macAddress));
        }

        /// <summary>
        /// Saves the same text to a file the user picks.
        /// </summary>
        private void buttonSendMacAddressToFile_Click(object sender, RoutedEventArgs e)
        {

            string macAddress = GetMacAddressIfSelected();

            SaveFileDialog fileDialog = new SaveFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_TextFilesFilter;
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            fileDialog.CheckPathExists = true;

            Nullable<bool> success = fileDialog.ShowDialog();
            if (success == null || success == false)
            {
                return;
            }
            try
            {
                // This StreamWriter constructor replaces an existing file of the same name; a
                // failure is only passed to WriteExceptionToLog, and no other message is shown
                // here.
                using (StreamWriter writer = new StreamWriter(fileDialog.FileName))
                {
                    writer.Write(PrepareMailBody(macAddress));
                    writer.Close();
                }

            }
            catch (Exception ex)
            {
                string msg = "Saving MAC Address to disk failed.";
                MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, true);
            }
        }

        private string GetMacAddressIfSelected()
        {
            // FocusedRow is cleared in LayoutRoot_Loaded, so the address stays empty until the
            // user picks a row.
            MacAddressViewModel mavm = gridControlMACAdresses.View.FocusedRow as MacAddressViewModel;
            string macAddress = string.Empty;
            if (mavm != null)
            {
                macAddress = mavm.PhysicalAddress;
            }

            return macAddress;
        }

        /// <summary>
        /// Builds the text used by the mail, clipboard and file exports: greeting, MAC address
        /// line, one line per license ID, then a closing with placeholders for the user.
        /// </summary>
        private string PrepareMailBody(string macAddress)
        {
            // Turns null into empty; the whitespace check below then replaces both empty and blank
            // input with a placeholder the user can fill in.
            if (string.IsNullOrEmpty(macAddress))
            {
                macAddress = string.Empty;
            }

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Dear Sir or Madam,");
            sb.AppendLine("Please find enclosed the required information about our torneTec License Server.");
            sb.AppendLine("");

            if (string.IsNullOrWhiteSpace(macAddress))
            {
                macAddress = "<enter your MAC address here>";
            }

            sb.AppendLine("");
            sb.AppendLine("");
            sb.AppendLine(string.Format("MAC address     : {0}", macAddress));

            try
            {
                sb.AppendLine("torneTec license ID  numbers: ");

                // FNL701-같은 installation key에 하나의 license ID에 해당하는 것만 표시
                Dictionary<string, List<string>> InstSetAndDongleNumber = new Dictionary<string, List<string>>();

                // ISS-12-1363 : Remove the installation root path from displayed install set name
                string instSetName;
                string dongleNumber;
                // Lists each active network license once per installation set and license ID pair.
                // Example: rows (SetA, 123), (SetA, 123), (SetA, 456), (SetB, 123) give three
                // lines, since the second SetA/123 is skipped while 123 under SetB counts on its
                // own.
                foreach (RuntimeLicenseViewModel rlvm in RuntimeLicenseViewModel.Table)
                {
                    if (rlvm.License.IsNetworkLicense && rlvm.License.IsActive)
                    {
                        instSetName = rlvm.InstSetDisplayName;
                        dongleNumber = rlvm.License.DongleNumber;

                        // The first row of a set creates its list with this ID and prints a line;
                        // later rows of the same set print only IDs not yet in that list.
                        if (!InstSetAndDongleNumber.ContainsKey(instSetName))
                        {
                            InstSetAndDongleNumber.Add(instSetName, new List<string>());
                            InstSetAndDongleNumber[instSetName].Add(dongleNumber);
                            // {0,10} right-aligns the license ID in a ten-character field, so the
                            // set names line up.
                            sb.AppendLine(string.Format(" [ ] License ID: {0,10}    Installation Set Name: {1}",
                                dongleNumber, instSetName));
                        }
                        else
                        {
                            if (!InstSetAndDongleNumber[instSetName].Contains(dongleNumber))
                            {
                                InstSetAndDongleNumber[instSetName].Add(dongleNumber);
                                sb.AppendLine(string.Format(" [ ] License ID: {0,10}    Installation Set Name: {1}",
                                    dongleNumber, instSetName));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while reading the rows keeps any lines already written and adds a
                // placeholder line for the license ID.
                MessageHandler.GetInstance().WriteExceptionToLog(@"Failed to collect torneTec System ID's.", ex, true);
                sb.AppendLine("torneTec license ID: <enter your license ID here>");
            }

            sb.AppendLine("");
            sb.AppendLine("");
            sb.AppendLine("Please send me the new license files to the following e-mail address: <enter your e-mail address here>");
            sb.AppendLine("");
            sb.AppendLine("Kind regards,");
            sb.AppendLine("");
            sb.AppendLine("    <enter your name here>");
            return sb.ToString();

        }


        #endregion
        #region Checkbox

        /// <summary>
        /// Both runtime-license header handlers pass IsChecked through, so Unchecked clears and
        /// Checked sets the selection of every runtime license.
        /// </summary>
        private void checkBoxRuntimeLicSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb == null)
            {
                return;
            }
            RuntimeLicenseViewModel.SetIsSelectedForAll(cb.IsChecked);
        }

        private void checkBoxRuntimeLicSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb == null)
            {
                return;
            }
            RuntimeLicenseViewModel.SetIsSelectedForAll(cb.IsChecked);
        }

        /// <summary>
        /// Same pattern for the key-disk header check box; UpdateKeyDiskViewModel applies the value
        /// to the key-disk rows.
        /// </summary>
        private void checkBoxKeyDiskSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb == null)
            {
                return;
            }
            KeyDiskViewModel.UpdateKeyDiskViewModel(cb.IsChecked);
        }

        private void checkBoxKeyDiskSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb == null)
            {
                return;
            }
            KeyDiskViewModel.UpdateKeyDiskViewModel(cb.IsChecked);
        }

        #endregion

        #region Treelist View

        /// <summary>
        /// Handles a key-disk selection check box while it changes, before the value is committed,
        /// and routes it through UpdateSelectionState.
        /// </summary>
        private void treeListViewKeyDisk_CellValueChanging(object sender, TreeListCellValueChangedEventArgs e)
        {
            TreeListView view = sender as TreeListView;

            if (view == null)
            {
                return;
            }

            ColumnBase focusedColumn = view.FocusedColumn;

            if (focusedColumn == null)
            {
                return;
            }

            RowData rd = view.FocusedRowData;
            KeyDiskViewModel kdvm = rd.Row as KeyDiskViewModel;

            if (kdvm == null)
            {
                return;
            }

            if (focusedColumn.FieldName == "IsSelected")
            {
                // isChecked and newValue are both the new cell value; isChecked drives the table
                // updates, while oldValue and newValue drive the select-all state.
                Nullable<bool> isChecked = e.Value as Nullable<bool>;
                Nullable<bool> oldValue = e.OldValue as Nullable<bool>;

                Nullable<bool> newValue = e.Value as Nullable<bool>;

                UpdateSelectionState(kdvm, isChecked, oldValue, newValue);
            }

        }

        /// <summary>
        /// Shared by cell edits and removals. A value in isChecked is applied to the row's own file
        /// when it is a root and to its Parent otherwise, so ticking one entry inside a container
        /// acts on the whole container. A null isChecked skips that step, but the select-all value
        /// is still recomputed.
        /// </summary>
        private void UpdateSelectionState(KeyDiskViewModel kdvm, Nullable<bool> isChecked, Nullable<bool> oldValue, Nullable<bool> newValue)
        {
            if (isChecked.HasValue)
            {
                bool isSelected = isChecked.Value;

                if (kdvm.IsRoot)
                {
                    HandleAccordingFileType(kdvm, isSelected);
                }
                else
                {
                    HandleAccordingFileType(kdvm.Parent, isSelected);
                }
            }

            SelectAllKeyDisk = KeyDiskViewModel.UpdateSelectAllKeyDisks(kdvm, oldValue, newValue);

        }
        /// <summary>
        /// Dispatches on the kind of the file item: key files feed the installation-key table,
        /// runtime files the runtime-license table, and Zip and Piz containers pass the value to
        /// their direct children. Kinds not listed change nothing.
        /// </summary>
        private void HandleAccordingFileType(KeyDiskViewModel kdvm, bool isSelected)
        {
            switch (kdvm.Item.Kind)
            {
                case FileKind.KeyFile:
                    HandleKeysForKeyfile(kdvm, isSelected);
                    break;
                case FileKind.RuntimeFile:
                    HandleLicensesForRuntimeFile(isSelected, kdvm);
                    break;
                case FileKind.ZipFile:
                    UpdateChildren(kdvm, isSelected);
                    break;
                case FileKind.PizFile:
                    UpdateChildren(kdvm, isSelected);
                    break;
            }
        }

        /// <summary>
        /// Adds or removes the installation keys of this key file in the InstallationKeyInfo table.
        /// </summary>
        private static void HandleKeysForKeyfile(KeyDiskViewModel kdvm, bool isSelected)
        {
            if (isSelected)
            {
                InstallationKeyInfo.Add(kdvm);
            }
            else
            {
                InstallationKeyInfo.Remove(kdvm);
            }
        }

        /// <summary>
        /// Sets the container and each direct child to the value; key-file and runtime-file
        /// children also update the derived tables. Children of any other kind, such as a nested
        /// container, only get the flag, and their own children are not visited.
        /// </summary>
        private static void UpdateChildren(KeyDiskViewModel kdvm, bool isSelected)
        {
            if (kdvm != null)
            {
                kdvm.IsSelected = new Nullable<bool>(isSelected);
                foreach (KeyDiskViewModel item in kdvm.Children)
                {
                    item.IsSelected = new Nullable<bool>(isSelected);
                    if (item.Item.Kind == FileKind.KeyFile)
                    {
                        LicenseInfoView.HandleKeysForKeyfile(item, isSelected);
                    }
                    else if (item.Item.Kind == FileKind.RuntimeFile)
                    {
                        LicenseInfoView.HandleLicensesForRuntimeFile(isSelected, item);
                    }
                }
            }
        }

        /// <summary>
        /// Same add or remove choice as HandleKeysForKeyfile, for the runtime licenses of the file
        /// in RuntimeLicenseInfo; note the parameters come in the opposite order.
        /// </summary>
        private static void HandleLicensesForRuntimeFile(bool isSelected, KeyDiskViewModel kdvm)
        {
            if (isSelected)
            {
                RuntimeLicenseInfo.Add(kdvm);
            }
            else
            {
                RuntimeLicenseInfo.Remove(kdvm);
            }
        }

        #endregion

        /// <summary>
        /// Applies the annotation text box to every selected key-disk row; the area holding it is
        /// shown through ShowAnnotationMultiEdit.
        /// </summary>
        private void buttonApplyToSelectedKeyDisk_Click(object sender, RoutedEventArgs e)
        {
            KeyDiskViewModel.SetAnnotationForSelected(textBoxAnnotation.Text);
        }

        private void menuItemRemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageHandler.GetInstance().WriteToLogAndDisplay(
                Properties.Resources.LicView_RemoveLic,
                Properties.Resources.IM_CaptionInstallationManager,
                MessageBoxButton.OKCancel, MessageBoxImage.Warning);

            if (MessageBoxResult.OK == result)
            {
                // CreateBaseline runs before anything is removed; it is the same call the backup
                // menu item uses, and its returned path is not used here.
                RuntimeLicenseViewModel.CreateBaseline();

                RuntimeLicenseViewModel.RemoveSelectedLicenses();

                // The parameterless overload is used, unlike the per-row one in the cell handler,
                // because any number of rows may have changed.
                SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();
            }
        }

        private void menuItemRemoveExpired_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageHandler.GetInstance().WriteToLogAndDisplay(
                Properties.Resources.LicView_RemoveExpired,
                Properties.Resources.IM_CaptionInstallationManager,
                MessageBoxButton.OKCancel, MessageBoxImage.Warning);

            if (MessageBoxResult.OK == result)
            {
                // Same order as removing the selected licenses: baseline first, then the removal,
                // then the select-all value.
                RuntimeLicenseViewModel.CreateBaseline();

                RuntimeLicenseViewModel.RemoveExpiredLicenses();

                SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();
            }
        }

        /// <summary>
        /// Renews or adds licenses from one file, for the installation set of the focused
        /// runtime-license row.
        /// </summary>
        private void menuItemAddLicensesForInstallation_Click(object sender, RoutedEventArgs e)
        {
            TableView tableView = tableViewRtLicenses;

            if (tableView == null)
            {
                return;
            }

            GridColumn focusedColumn = tableView.FocusedColumn;

            // Returns without a message when no column is focused or the focused row is not a
            // RuntimeLicenseViewModel.
            if (focusedColumn == null)
            {
                return;
            }

            RowData rd = tableView.FocusedRowData;
            RuntimeLicenseViewModel rtlvm = rd.Row as RuntimeLicenseViewModel;

            if (rtlvm == null)
            {
                return;
            }

            // collect files using the FileDialog
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_RuntimeLicenseFilesFilter;
            fileDialog.Multiselect = false; // only add a single file at a time
            fileDialog.CheckFileExists = true;
            fileDialog.CheckPathExists = true;

            Nullable<bool> success = fileDialog.ShowDialog();
            if (success == null || success == false)
            {
                return;
            }
            // lets work async
            try
            {
                bool success_ed = true;

                DoWorkAsyncronously(delegate(object ob, DoWorkEventArgs pe)
                {
                    MessageHandler.GetInstance().WriteToLog(string.Format("Renew and add licenses by file '{0}'", fileDialog.FileName));
                    // rtlvm is captured on the UI thread; only its InstSet is read on the worker.
                    success_ed &= RuntimeLicenseViewModel.RenewAndAddLicensesByFile(fileDialog.FileName, rtlvm.InstSet);
                },
                "Renewing/Adding licenses...",
                delegate(object ob, RunWorkerCompletedEventArgs pe)
                {
                    // TriggerUIUpdates runs on the UI thread in the completion handler, and also
                    // in the catch below, so the grids are refreshed after success, failure and
                    // setup errors alike.
                    RuntimeLicenseViewModel.TriggerUIUpdates();

                    StopProgressBar();
                    ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                    if (pe.Error != null)
                    {
                        MessageHandler.GetInstance().WriteExceptionToLog("Renewing/Adding licenses by file failed.", pe.Error, true);
                        success_ed = false;
                    }

                    if (success_ed)
                    {
                        NotifyUserActionCompleted("Renewing/Adding licenses completed.");
                    }
                    else
                    {
                        NotifyUserActionCompleted("Renewing/Adding licenses failed.");
                    }
                });
            }
            catch (Exception ex)
            {
                RuntimeLicenseViewModel.TriggerUIUpdates();

                string msg = "Renewing/Adding licenses by file failed.";
                MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, true);
                NotifyUserActionCompleted(msg);
            }
        }

        /// <summary>
        /// Same flow without a target installation set: RenewLicensesByFile takes only the file.
        /// </summary>
        private void menuItemUpdateLicensesByfile_Click(object sender, RoutedEventArgs e)
        {
            // collect files using the FileDialog
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_RuntimeLicenseFilesFilter;
            fileDialog.Multiselect = false; // only add a single file at a time
            fileDialog.CheckFileExists = true;
            fileDialog.CheckPathExists = true;

            Nullable<bool> success = fileDialog.ShowDialog();
            if (success == null || success == false)
            {
                return;
            }
            // lets work async
            try
            {
                bool success_rn = true;

                DoWorkAsyncronously(delegate(object ob, DoWorkEventArgs pe)
                {
                    MessageHandler.GetInstance().WriteToLog(string.Format("Renew licenses by file '{0}'", fileDialog.FileName));
                    success_rn &= RuntimeLicenseViewModel.RenewLicensesByFile(fileDialog.FileName);
                },
                "Renewing licenses...",
                delegate(object ob, RunWorkerCompletedEventArgs pe)
                {
                    RuntimeLicenseViewModel.TriggerUIUpdates();

                    StopProgressBar();
                    ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                    if (pe.Error != null)
                    {
                        MessageHandler.GetInstance().WriteExceptionToLog("Renewing licenses by file failed.", pe.Error, true);
                        success_rn = false;
                    }

                    if (success_rn)
                    {
                        NotifyUserActionCompleted("Renewing licenses completed.");
                    }
                    else
                    {
                        NotifyUserActionCompleted("Renewing licenses failed.");
                    }
                });
            }
            catch (Exception ex)
            {
                RuntimeLicenseViewModel.TriggerUIUpdates();
                string msg = "Renewing licenses by file failed.";
                MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, true);
                NotifyUserActionCompleted(msg);
            }
        }

        /// <summary>
        /// Renews licenses from the key store contents; no file has to be chosen, so the worker
        /// starts at once.
        /// </summary>
        private void menuItemUpdateLicensesByKeystore_Click(object sender, RoutedEventArgs e)
        {
            // lets work async
            try
            {
                bool success_rb = true;
                DoWorkAsyncronously(
                    delegate(object ob, DoWorkEventArgs pe)
                    {
                        MessageHandler.GetInstance().WriteToLog(string.Format("Renew licenses by Keystore"));
                        success_rb &= RuntimeLicenseViewModel.RenewLicensesByKeyStore();
                    },
                    "Renewing licenses...",
                    delegate(object ob, RunWorkerCompletedEventArgs pe)
                    {
                        RuntimeLicenseViewModel.TriggerUIUpdates();

                        StopProgressBar();
                        ApplicationState.GetInstance().AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);

                        if (success_rb)
                        {
                            NotifyUserActionCompleted("Renewing licenses completed.");
                        }
                        else
                        {
                            NotifyUserActionCompleted("Renewing licenses failed.");
                        }

                    }
                );
            }
            catch (Exception ex)
            {
                RuntimeLicenseViewModel.TriggerUIUpdates();
                string msg = "Renewing licenses by keystore failed.";
                MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, true);
                NotifyUserActionCompleted(msg);
            }
        }

        private void buttonResetViewToDefault_Click(object sender, RoutedEventArgs e)
        {
            this.ResetRuntimeLicenseViewToDefault();
        }

        /// <summary>
        /// Restores the runtime-license grid layout: no filters, grouped by installation-set name
        /// in ascending order, the three option check boxes unticked, a fixed column order and
        /// default widths.
        /// </summary>
        private void ResetRuntimeLicenseViewToDefault()
        {
            // reset filter, grouping
            foreach (GridColumn col in this.gridControlRuntimeLicenses.Columns)
            {
                // Clearing each column's filter removes every active filter on the grid.
                this.gridControlRuntimeLicenses.ClearColumnFilter(col);
            }

            gridControlRuntimeLicenses.ClearGrouping();
            gridControlRuntimeLicenses.ClearSorting();
            // Gives the installation-set column the first sort position before the grid is grouped
            // by it.
            gridColumnRtIsName.SortIndex = 0;

            // grouping per installation
            gridControlRuntimeLicenses.GroupBy(gridColumnRtIsName, DevExpress.Data.ColumnSortOrder.Ascending);

            checkBoxShowGroupPanel.IsChecked = false;
            checkBoxShowColumnSelector.IsChecked = false;
            checkBoxShowAutofilter.IsChecked = false;

            // visible indices
            gridColumnRtIsSelected.VisibleIndex = 0;
            // VisibleIndex sets the left-to-right order; 0 to 10 give the eleven shown columns
            // consecutive positions.
            gridColumnRtName.VisibleIndex = 1;
            gridColumnRtVersion.VisibleIndex = 2;
            // Version is sized to its header in smart best-fit mode; the fixed width set below is
            // applied as well.
            gridColumnRtVersion.AllowBestFit = DevExpress.Utils.DefaultBoolean.True;
            gridColumnRtVersion.BestFitArea = DevExpress.Xpf.Grid.BestFitArea.Header;
            gridColumnRtVersion.BestFitMode = DevExpress.Xpf.Core.BestFitMode.Smart;
            gridColumnRtIdentificationNumber.VisibleIndex = 3;
            gridColumnRtDongleAvailable.VisibleIndex = 4;
            gridColumnRtIsActive.VisibleIndex = 5;
            gridColumnRtIsExpired.VisibleIndex = 6;
            gridColumnRtExpirationDate.VisibleIndex = 7;
            gridColumnRtKind.VisibleIndex = 8;
            gridColumnRtType.VisibleIndex = 9;
            gridColumnRtNote.VisibleIndex = 10;

            gridColumnRtProduct.Visible = false;
            gridColumnRtInfo.Visible = false;
            gridColumnRtIsCategory.Visible = false;
            gridColumnRtIsPath.Visible = false;

            // Widths are in device-independent units.
            gridColumnRtDongleAvailable.Width = 70;
            gridColumnRtVersion.Width = 70;
            gridColumnRtIsSelected.Width = 60;
            gridColumnRtIsExpired.Width = 70;
            gridColumnRtIsActive.Width = 70;
            gridColumnRtKind.Width = 60;
            gridColumnRtType.Width = 60;
            gridColumnRtIdentificationNumber.Width = 75;

            // IsActive is shown read-only, so activation goes through the activate and deactivate
            // menu items instead of cell editing.
            gridColumnRtIsActive.ReadOnly = true;
        }

        private void menuItemRtlExpandAll_Click(object sender, RoutedEventArgs e)
        {
            gridControlRuntimeLicenses.ExpandAllGroups();
        }

        private void menuItemRtlCollapseAll_Click(object sender, RoutedEventArgs e)
        {
            gridControlRuntimeLicenses.CollapseAllGroups();
        }

        /// <summary>
        /// This method is called, if the UserControl finishes to load, i.e. during initialization
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs each time the control is loaded: the five grid layouts are reset to their
            // defaults, then DumpToDisk is called on the runtime-license view-model.
            ResetRuntimeLicenseViewToDefault();
            ResetKeyDiskViewToDefault();
            ResetMergedKeyDiskRuntimeLicenses();
            ResetMergedKeyDiskInstallationKeys();
            ResetFnlServerConfiguration();

            RuntimeLicenseViewModel.DumpToDisk();
        }

        /// <summary>
        /// Network server grid order: name, selection, server name, port, with the installation
        /// root column last and hidden.
        /// </summary>
        private void ResetFnlServerConfiguration()
        {
            // Visible indices
            gridColumnFnlName.VisibleIndex = 0;
            gridColumnFnlSelected.VisibleIndex = 1;
            gridColumnFnlServerName.VisibleIndex = 2;
            gridColumnFnlServerPort.VisibleIndex = 3;
            gridColumnFnlInstallationRoot.VisibleIndex = 4;

            // Visibility
            gridColumnFnlInstallationRoot.Visible = false;
        }

        /// <summary>
        /// Installation-key grid order: key name, version and product visible; CD build number, CD
        /// version and file name keep their positions but are hidden.
        /// </summary>
        private void ResetMergedKeyDiskInstallationKeys()
        {
            // Visible indices
            gridColumnInstKeyKeyName.VisibleIndex = 0;
            gridColumnInstKeyVersion.VisibleIndex = 1;
            gridColumnInstKeyProduct.VisibleIndex = 2;
            gridColumnInstKeyCDBuildNo.VisibleIndex = 3;
            gridColumnInstKeyCDVersion.VisibleIndex = 4;
            gridColumnInstKeyFileName.VisibleIndex = 5;

            // Visibility
            gridColumnInstKeyCDBuildNo.Visible = false;
            gridColumnInstKeyCDVersion.Visible = false;
            gridColumnInstKeyFileName.Visible = false;
        }

        /// <summary>
        /// Runtime-license grid of the key-disk detail tab; the selection column is hidden there,
        /// so rows cannot be ticked in this grid.
        /// </summary>
        private void ResetMergedKeyDiskRuntimeLicenses()
        {
            // Visible indices
            gridColumnRtLicVersion.VisibleIndex = 1;
            gridColumnRtLicName.VisibleIndex = 0;
            gridColumnRtLicDongle.VisibleIndex = 3;
            gridColumnRtLicProduct.VisibleIndex = 4;
            gridColumnRtLicExpDate.VisibleIndex = 5;
            gridColumnRtLicType.VisibleIndex = 6;
            gridColumnRtLicFilename.VisibleIndex = 7;
            gridColumnRtLicRemarks.VisibleIndex = 8;

            // Visibility
            gridColumnRtLicSelect.Visible = false;
            gridColumnRtLicProduct.Visible = false;
            gridColumnRtLicFilename.Visible = false;
            gridColumnRtLicRemarks.Visible = false;
        }

        /// <summary>
        /// Key-disk tree layout: sorted by release name in ascending order, selection column first
        /// and fixed at the left edge so it stays in view while scrolling sideways, file name, date
        /// and kind hidden.
        /// </summary>
        private void ResetKeyDiskViewToDefault()
        {
            // sortby release
            this.treeListControlKeyDisk.SortBy("Releases");
            this.treeListColumnReleaseName.SortIndex = 0;
            this.treeListColumnReleaseName.SortOrder = DevExpress.Data.ColumnSortOrder.Ascending;

            // set view
            treeListColumnSelected.VisibleIndex = 0;
            treeListColumnReleaseName.VisibleIndex = 1;
            treeListColumnDongles.VisibleIndex = 2;
            treeListColumnAnnotation.VisibleIndex = 3;
            treeListColumnPath.VisibleIndex = 4;

            treeListColumnSelected.Fixed = DevExpress.Xpf.Grid.FixedStyle.Left;

            this.treeListColumnFileName.Visible = false;
            this.treeListColumnDate.Visible = false;
            this.treeListColumnKind.Visible = false;
            treeListColumnReleaseName.Width = 200;
            treeListColumnSelected.Width = 50;
        }

        /// <summary>
        /// Switches the detail tab to installation keys for key files and to runtime licenses for
        /// runtime files; containers and other kinds leave the tab as it is.
        /// </summary>
        private void treeListViewKeyDisk_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            TreeListView view = sender as TreeListView;

            if (view == null)
            {
                return;
            }

            ColumnBase focusedColumn = view.FocusedColumn;

            if (focusedColumn == null)
            {
                return;
            }

            RowData rd = view.FocusedRowData;
            KeyDiskViewModel kdvm = rd.Row as KeyDiskViewModel;

            if (kdvm == null)
            {
                return;
            }

            if (kdvm.Item.Kind == FileKind.KeyFile)
            {
                this.tabControlKeydiskItems.SelectedItem = tabItemInstallationKeys;
                return;
            }

            if (kdvm.Item.Kind == FileKind.RuntimeFile)
            {
                this.tabControlKeydiskItems.SelectedItem = tabItemRuntimeLicenses;
                return;
            }

        }

        /// <summary>
        /// This method is called, if the Grid finishes to load, i.e. during initialization
        /// </summary>
        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // Clears the MAC address focus so no row is chosen until the user picks one; the
            // export helpers then use the placeholder text.
            gridControlMACAdresses.View.FocusedRow = null;

            // update the display name for the root items
            foreach (KeyDiskViewModel root in KeyDiskTable)
            {
                // Every entry of KeyDiskTable is passed here, not only those with IsRoot.
                KeyDiskViewModel.AddDisplayInfo(root);
            }
        }

        /// <summary>
        /// Selects every license with the focused row's installation-set name, then recomputes the
        /// select-all value from all rows.
        /// </summary>
        private void menuItemSelectLicensesOfInstallation_Click(object sender, RoutedEventArgs e)
        {
            SelectLicensesOfInstallation(true);
            SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic(); 
        }

        /// <summary>
        /// Rows are matched by InstSetDisplayName, the display name, not by InstSet.
        /// </summary>
        private void SelectLicensesOfInstallation(bool newValue)
        {
            RuntimeLicenseViewModel rtlvm = gridControlRuntimeLicenses.View.FocusedRow as RuntimeLicenseViewModel;

            if (rtlvm == null)
            {
                return;
            }

            string instSetName = rtlvm.InstSetDisplayName;
            RuntimeLicenseViewModel.SelectLicensesOfInstallation(newValue, instSetName);
        }

        private void menuItemDeSelectLicensesOfInstallation_Click(object sender, RoutedEventArgs e)
        {
            SelectLicensesOfInstallation(false);
            SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic(); 
        }

        private void menuItemDeSelectFilteredLicenses_Click(object sender, RoutedEventArgs e)
        {
            SelectFilteredLicenses(false);
            SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic(); 
        }

        /// <summary>
        /// Changes only the data rows that are currently visible, so rows hidden by filters are
        /// left as they are.
        /// </summary>
        private void SelectFilteredLicenses(bool newValue)
        {
            List<int> filteredDataRowHandles = GetFilteredDataRowHandles(gridControlRuntimeLicenses);

            foreach (int rowHandle in filteredDataRowHandles)
            {
                object row = gridControlRuntimeLicenses.GetRow(rowHandle);
                RuntimeLicenseViewModel rtlvm = row as RuntimeLicenseViewModel;
                rtlvm.IsSelected = newValue;
            }
        }

        private void menuItemSelectFilteredLicenses_Click(object sender, RoutedEventArgs e)
        {
            SelectFilteredLicenses(true);
            SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic(); 
        }

        /// <summary>
        /// get the data row handles of visible rows, i.e. group rows don't belong to the list
        /// </summary>
        private static List<int> GetFilteredDataRowHandles(GridControl grid)
        {
            // Walks visible indices 0 to VisibleRowCount - 1 and drops group rows. Example: an
            // expanded group with two rows gives visible rows group, row, row, and returns the
            // handles of the two data rows.
            List<int> rowHandles = new List<int>();
            for (int i = 0; i < grid.VisibleRowCount; i++)
            {
                int rowHandle = grid.GetRowHandleByVisibleIndex(i);
                if (!grid.IsGroupRowHandle(rowHandle))
                {
                    rowHandles.Add(rowHandle);
                }
            }
            return rowHandles;
        }

        /// <summary>
        /// get the data row handles:
        /// group rows will be replaced by the data rows they group, if they are collapsed
        /// </summary>
        private static List<int> GetDataRowHandles(GridControl grid)
        {
            // Like GetFilteredDataRowHandles, but a collapsed group is replaced by all data rows
            // under it, found recursively; an expanded group row is skipped because its rows
            // follow as visible rows of their own. Example: expanded A, a1, collapsed B holding b1
            // and b2 yields a1, b1, b2.
            List<int> rowHandles = new List<int>();
            for (int i = 0; i < grid.VisibleRowCount; i++)
            {
                int rowHandle = grid.GetRowHandleByVisibleIndex(i);
                if (grid.IsGroupRowHandle(rowHandle))
                {
                    if (!grid.IsGroupRowExpanded(rowHandle))
                    {
                        rowHandles.AddRange(GetDataRowHandlesInGroup(grid, rowHandle));
                    }
                }
                else
                {
                    rowHandles.Add(rowHandle);
                }
            }
            return rowHandles;
        }

        /// <summary>
        /// Descends through nested groups under groupRowHandle and collects data rows in child
        /// order.
        /// </summary>
        private static List<int> GetDataRowHandlesInGroup(GridControl grid, int groupRowHandle)
        {
            List<int> rowHandles = new List<int>();
            for (int i = 0; i < grid.GetChildRowCount(groupRowHandle); i++)
            {
                int rowHandle = grid.GetChildRowHandle(groupRowHandle, i);
                if (grid.IsGroupRowHandle(rowHandle))
                {
                    rowHandles.AddRange(GetDataRowHandlesInGroup(grid, rowHandle));
                }
                else
                {
                    rowHandles.Add(rowHandle);
                }
            }
            return rowHandles;
        }

        /// <summary>
        /// Enables the select and deselect-by-installation menu items only when the focused row is
        /// a group row of the installation-set column. Example: grouped by Kind (GroupIndex 0),
        /// then by installation set (GroupIndex 1), a level-1 group row enables them and a level-0
        /// Kind row disables them. With a data row focused, both keep their previous state.
        /// </summary>
        private void gridControlRuntimeLicenses_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            GridControl gridControl = sender as GridControl;
            if (gridControl == null)
            {
                return;
            }

            if (gridControl.IsGroupRowHandle(gridControl.View.FocusedRowHandle))
            {
                bool enableLoiMenus = 
                    gridColumnRtIsName.IsGrouped && 
                        gridColumnRtIsName.GroupIndex == gridControl.GetRowLevelByRowHandle(gridControl.View.FocusedRowHandle);

                menuItemSelectLicensesOfInstallation.IsEnabled = enableLoiMenus;
                menuItemDeSelectLicensesOfInstallation.IsEnabled = enableLoiMenus;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copied to a local first, so a handler removed on another thread between the null
            // test and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler copy = PropertyChanged;
            if (copy != null)
            {
                copy(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Updates the runtime-license select-all value from one row's old and new selection while
        /// the edit is still in progress.
        /// </summary>
        private void tableViewRtLicenses_CellValueChanging(object sender, CellValueChangedEventArgs e)
        {
            TableView view = sender as TableView;

            if (view == null)
            {
                return;
            }

            GridColumn focusedColumn = view.FocusedColumn;

            if (focusedColumn == null)
            {
                return;
            }

            RowData rd = view.FocusedRowData;
            RuntimeLicenseViewModel rlvm = rd.Row as RuntimeLicenseViewModel;

            if (rlvm == null)
            {
                return;
            }

            if (focusedColumn.FieldName == "IsSelected")
            {
                SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic(rlvm, e.OldValue as Nullable<bool>, e.Value as Nullable<bool>);
            }


        }

        /// <summary>
        /// Forwards to the view-model, which acts on the runtime licenses currently selected.
        /// </summary>
        private void menuItemDeActivateSelectedLicenses_Click(object sender, RoutedEventArgs e)
        {
            RuntimeLicenseViewModel.DeActivateSelectedLicenses();
        }
        /// <summary>
        /// activates by selection
        /// </summary>
        private void menuItemActivateSelectedLicenses_Click(object sender, RoutedEventArgs e)
        {
            RuntimeLicenseViewModel.ActivateSelectedLicenses();
        }

        private void treeListViewKeyDisk_ShowingEditor(object sender, TreeListShowingEditorEventArgs e)
        {
            TreeListView view = sender as TreeListView;

            if (view == null)
            {
                return;
            }

            ColumnBase focusedColumn = view.FocusedColumn;

            if (focusedColumn == null)
            {
                return;
            }

            RowData rd = view.FocusedRowData;
            KeyDiskViewModel kdvm = rd.Row as KeyDiskViewModel;

            if (kdvm == null)
            {
                return;
            }

            if (focusedColumn.FieldName == "IsSelected")
            {
                if (!kdvm.IsSelectionEditable)
                {
                }
            }
        }

        /// <summary>
        /// Rescans connected dongles directly on the UI thread, without the progress panel used
        /// elsewhere.
        /// </summary>
        private void buttonRefreshAvailableDongles_Click(object sender, RoutedEventArgs e)
        {
            RefreshConnectedDongles();
        }

        private void tabItemConnectedDongles_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// After DongleViewModel.Refresh, the notice text is shown only when no dongle is
        /// connected.
        /// </summary>
        private void RefreshConnectedDongles()
        {
            DongleViewModel.Refresh();
            if (!DongleViewModel.IsAnyDongleConnected)
            {
                this.richTextBoxNoDonglesAvailable.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.richTextBoxNoDonglesAvailable.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// SelectionChanged is a routed event that bubbles up from nested selectors such as inner
        /// tab controls; the Source check keeps those from triggering. Each switch to the
        /// connected-dongles tab rescans.
        /// </summary>
        private void tabControlLicensingUseCases_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tc = sender as TabControl;
            if (tc != null)
            {
                if (this.tabControlLicensingUseCases == e.Source as TabControl)
                {
                    if (tc.SelectedItem == this.tabItemConnectedDongles)
                    {
                        this.RefreshConnectedDongles();
                    }
                }
            }
        }

        /// <summary>
        /// Saves a copy of the focused row's local container file under a name the user picks.
        /// </summary>
        private void menuItemLocalCopy_Click(object sender, RoutedEventArgs e)
        {
            TreeListNode node = treeListViewKeyDisk.FocusedNode;
            if (node != null)
            {
                KeyDiskViewModel kdvm = node.Content as KeyDiskViewModel;

                if (kdvm != null)
                {
                    // get the item and open the file and write to a copy at another location
                    FileInfo localContainer = kdvm.Item.LocalFullPath;

                    SaveFileDialog fileDialog = new SaveFileDialog();
                    // AddExtension false keeps the typed name as it is, and the suggested name is
                    // the container's own file name.
                    fileDialog.AddExtension = false;
                    fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    fileDialog.CheckPathExists = true;
                    fileDialog.FileName = localContainer.Name;

                    Nullable<bool> success = fileDialog.ShowDialog();

                    if (success == true)
                    {

                        string newPath = fileDialog.FileName;
                        try
                        {
                            // SaveFileDialog asks before overwriting by default, so CopyTo may
                            // replace an existing file.
                            localContainer.CopyTo(newPath, true);
                        }
                        catch (Exception ex)
                        {
                            // Full details go to the log; the user gets a warning naming the file
                            // and the target path.
                            MessageHandler.GetInstance().WriteExceptionToLog(
                                string.Format("Failed copying '{0}' to local destination '{1}'.",
                                localContainer.FullName, newPath), ex, false);
                            MessageHandler.GetInstance().WriteToLogAndDisplay(
                                string.Format(Properties.Resources.LicView_CreateLocalCopy, localContainer.Name, newPath),
                                Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Warning);

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the baseline restore dialog modally over the main window; the runtime-license data
        /// is refreshed only when it returns true.
        /// </summary>
        private void menuItemRestoreLicenses_Click(object sender, RoutedEventArgs e)
        {
            RestoreLicBaseline rlb = new RestoreLicBaseline();
            rlb.Owner = Application.Current.MainWindow;
            rlb.Title = Properties.Resources.IM_CaptionInstallationManager;

            bool? result = rlb.ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                RuntimeLicenseViewModel.RefreshForRestore();
            }
        }

        private void menuItemBackupLicenses_Click(object sender, RoutedEventArgs e)
        {
            // CreateBaseline returns the path of the baseline it made; a blank result is reported
            // with a separate information text instead of a path.
            string path = RuntimeLicenseViewModel.CreateBaseline();

            if (string.IsNullOrWhiteSpace(path))
            {
                MessageHandler.GetInstance().WriteToLogAndDisplay(Properties.Resources.LicView_Baseline_EmptyString,
                    Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, true);
            }
            else
            {
                MessageHandler.GetInstance().WriteToLogAndDisplay(
                    string.Format(Properties.Resources.LicView_Baseline_Created, path),
                    Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
