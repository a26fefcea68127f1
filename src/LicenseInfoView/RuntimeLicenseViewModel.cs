/*
 * Keeps one row per runtime license item found in the license files of the session manager's
 * installation sets. The rows sit in a static observable table that the view binds to, and static
 * operations here change the files behind it. ReadToCache loads each license file through its own
 * RuntimeLicenseFileAccessor, and every row keeps that accessor, so removal, activation and
 * renewal write back to the file the item came from. Renewing and adding first copy an incoming
 * zip, piz or dsp file into a temp folder; rows they update or create are queued and reach the
 * table only when TriggerUIUpdates runs. After each batch of changes, the first license file of an
 * RCP and HIL set from 7.2 on is copied over its second file, and availability is computed into
 * unbound fields before RefreshAvailableDongles publishes it and writes an XML snapshot.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using System.Xml.Linq;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Collections.ObjectModel;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.LicenseLifeAccessor;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public class RuntimeLicenseViewModel:INotifyPropertyChanged
    {
        #region static

        /// <summary>
        /// Counter used by the parameterless constructor, so instances get distinct, increasing Ids
        /// starting at 0; RefreshForRestore does not reset it, so rebuilt rows continue the
        /// sequence.
        /// </summary>
        static int ID = 0;

        /// <summary>
        /// One table holds the rows of every installation set and license file; the selection,
        /// removal, activation and renewal operations all scan it.
        /// </summary>
        static ObservableCollection<RuntimeLicenseViewModel> table = new ObservableCollection<RuntimeLicenseViewModel>();

        /// <summary>
        /// Maps the first license file path of an RCP and HIL set from 7.2 on to its second path.
        /// ReadToCache skips loading the second path, so that file never gets rows of its own, and
        /// UpdateRcpHilLicFileClone copies each key file over its value.
        /// </summary>
        static Dictionary<string, string> rcpHilLicFileClone = new Dictionary<string, string>();

        public static ObservableCollection<RuntimeLicenseViewModel> Table
        {
            get
            {
                return table;
            }
        }

        #endregion

        private bool? isSelected;
        /// <summary>
        /// Three-state so it can back a check box. The select-all helpers skip null, and the bulk
        /// operations treat null as not selected.
        /// </summary>
        public bool? IsSelected 
        {
            get
            {
                return isSelected;
            }
            set
            {
                // Only a real change raises PropertyChanged, so assigning the current value, as
                // SetIsSelectedForAll may do, sends no notification.
                if (value != isSelected)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public int Id
        {
            get;
            private set;
        }

        public int ParentId
        {
            get;
            set;
        }

        /// <summary>
        /// Most bound properties read License or InstSet without a null check, so a row built with
        /// the parameterless constructor needs both set before a view reads it.
        /// </summary>
        internal RuntimeLicenseItem License
        {
            get;
            set;
        }

        internal IInstallationSet InstSet
        {
            get;
            set;
        }

        /// <summary>
        /// The three-argument constructor chains here through this(), so every row starts
        /// unselected, with ParentId -1 and a fresh Id.
        /// </summary>
        public RuntimeLicenseViewModel()
        {
            ParentId = -1;
            IsSelected = false;
            // Post-increment: the first row created gets Id 0 and leaves the counter at 1.
            Id = ID++;
        }

        #region UI Binding

        public string InstSetCategory
        {
            get
            {
                return InstSet.Type.ToString();
            }
        }

        public string InstSetDisplayName
        {
            get
            {
                // For display name X and root R this yields "X (R)". SelectLicensesOfInstallation
                // compares against this combined text, so changing the format changes which rows
                // it matches.
                return string.Format("{0} ({1})", this.InstSet.DisplayName, this.InstSet.RootDirectory);
            }
        }

        public string InstSetPath
        {
            get
            {
                return this.InstSet.RootDirectory;
            }
        }

        public string ExpirationDate
        {
            get
            {
                return License.ExpirationDate;
            }
        }

        public string IsExpired
        {
            get
            {
                return BoolToString(License.IsExpired);
            }
        }

        /// <summary>
        /// Shared by IsExpired, IsActive and SyncAvailableDongles, so every yes/no column and the
        /// snapshot use the same two words.
        /// </summary>
        private static string BoolToString(bool value)
        {
            if (value)
            {
                return "Yes";
            }
            else
            {
                return "No";
            }
        }

        public string IsActive
        {
            get
            {
                return BoolToString(License.IsActive);
            }
        }

        public string LicenseID
        {
            get
            {
                return License.DongleNumber;
            }
        }

        /// <summary>
        /// Holds this prompt until RefreshAvailableDongles replaces it with "Yes", "No" or "n/a".
        /// DumpToDisk reads the field directly, so the prompt is written to the snapshot when
        /// availability was never refreshed.
        /// </summary>
        string isLicenseAvailable = "Press 'Refresh available licenses' button.";
        public string IsLicenseAvailable
        {
            get
            {
                return isLicenseAvailable;
            }
            internal set
            {
                // Raises a notification only when the text really changes, so a refresh with an
                // unchanged result causes no rebinding.
                if (isLicenseAvailable != value)
                {
                    isLicenseAvailable = value;
                    OnPropertyChanged("IsLicenseAvailable");
                }
            }
        }

        public string Info
        {
            get
            {
                return License.Info;
            }
        }

        public string LicenseName
        {
            get
            {
                return License.Name;
            }
        }

        public string Kind
        {
            get
            {
                return License.KindAsString;
            }
        }

        public string Type
        {
            get
            {
                return License.TypeAsString;
            }
        }

        public string Version
        {
            get
            {
                return License.TrimmedVersion;
            }
        }

        #endregion

        #region Property Changed

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raise PropertyChanged event. 
        /// </summary>
        /// <param name="propertyName">Specify property that has changed.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscriber the event field is null, and the check prevents a
            // NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        internal RuntimeLicenseFileAccessor Accessor
        {
            get;
            set;
        }

        private static ImageSource CreateImageSource(string image)
        {
            // Builds a WPF pack URI to a PNG named by the argument in the Resources folder of the
            // InstallationManager assembly.
            string uri = string.Format("pack://application:,,,/InstallationManager;component/Resources/{0}.png", image);

            // The converter result is cast with "as", so anything that is not an ImageSource comes
            // back as null instead of throwing.
            return new ImageSourceConverter().ConvertFromString(uri) as ImageSource;
        }

        /// <summary>
        /// Passing null puts every row into the indeterminate state; each row raises its own
        /// notification only if its value changes.
        /// </summary>
        internal static void SetIsSelectedForAll(bool? selectStatus)
        {
            foreach (RuntimeLicenseViewModel model in table)
            {
                model.IsSelected = selectStatus;
            }
        }

        /// <summary>
        /// Computes the select-all check box state as if rtlvm already held newValue, because the
        /// row raising the event has not stored it yet. It returns null for a mix, true when every
        /// counted row is selected and false when none is. Example: rtlvm turning true while the
        /// other rows are true and false gives null; rtlvm turning false while all others are false
        /// gives false. An empty table returns true.
        /// </summary>
        internal static bool? UpdateSelectAllRuntimeLic(RuntimeLicenseViewModel rtlvm, bool? oldValue, bool? newValue)
        {
            // An indeterminate new value makes the overall state indeterminate at once, without
            // scanning.
            if (!newValue.HasValue)
            {
                return null;
            }

            bool allSelected = true;
            bool noneSelected = true;
            foreach (RuntimeLicenseViewModel model in table)
            {
                if (model == rtlvm)
                {
                    // new value of the control who raised the event
                    if (newValue.Value == true)
                    {
                        noneSelected = false;
                    }
                    else
                    {
                        allSelected = false;
                    }
                }
                else
                {
                    // A row in the null state counts toward neither flag.
                    if (model.IsSelected == null)
                    {
                        continue;
                    }

                    if (model.IsSelected.Value == true)
                    {
                        noneSelected = false;
                    }
                    else
                    {
                        allSelected = false;
                    }
                }
                // Once both a selected and an unselected row have been seen, the answer can only
                // be mixed, so the scan stops.
                if (!allSelected && !noneSelected)
                {
                    return null;
                }
            }

            // At most one flag is false here, so allSelected alone tells all from none; when no
            // row was counted, both flags stay true and the result is true.
            return allSelected;
        }
        
        /// <summary>
        /// Same computation as the overload above but reading every row's stored value, for use
        /// when no row change is pending.
        /// </summary>
        internal static bool? UpdateSelectAllRuntimeLic()
        {
            bool allSelected = true;
            bool noneSelected = true;
            foreach (RuntimeLicenseViewModel model in table)
            {
                if (model.IsSelected == null)
                {
                    continue;
                }

                if (model.IsSelected.Value == true)
                {
                    noneSelected = false;
                }
                else
                {
                    allSelected = false;
                }
                if (!allSelected && !noneSelected)
                {
                    return null;
                }
            }

            return allSelected;
        }

        internal static void RemoveSelectedLicenses()
        {
            // Rows are collected first because the table cannot be changed while a foreach
            // enumerates it.
            List<RuntimeLicenseViewModel> toRemove = new List<RuntimeLicenseViewModel>();

            foreach (RuntimeLicenseViewModel model in table)
            {
                bool? isSelected = model.IsSelected;
                // GetValueOrDefault is true only for a stored true, so only explicitly selected
                // rows are removed.
                if (isSelected.GetValueOrDefault() == true && isSelected != null)
                {
                    toRemove.Add(model);
                }
            }

            foreach (RuntimeLicenseViewModel model in toRemove)
            {
                // The row leaves the table, its item leaves the accessor, and the whole file is
                // saved; rows that share a file cause one save each.
                Table.Remove(model);
                model.Accessor.RemoveItem(model.License);
                model.Accessor.Save();
            }

            // The primary files may have changed, so the RCP and HIL clones are refreshed
            // afterwards.
            UpdateRcpHilLicFileClone();
        }

        internal static void RemoveExpiredLicenses()
        {
            List<RuntimeLicenseViewModel> toRemove = new List<RuntimeLicenseViewModel>();

            foreach (RuntimeLicenseViewModel model in table)
            {
                // Every expired row is removed, whether or not it is selected.
                if (model.License.IsExpired)
                {
                    toRemove.Add(model);
                }
            }

            foreach (RuntimeLicenseViewModel model in toRemove)
            {
                Table.Remove(model);
                model.Accessor.RemoveItem(model.License);
                model.Accessor.Save();
            }

            UpdateRcpHilLicFileClone();
        }

        /// <summary>
        /// Changes the flag on the shared item, saves the whole file through the accessor, then
        /// notifies the view so the IsActive column rereads the text.
        /// </summary>
        internal void Activate()
        {
            License.IsActive = true;
            Accessor.Save();
            OnPropertyChanged("IsActive");
        }

        internal void DeActivate()
        {
            License.IsActive = false;
            Accessor.Save();
            OnPropertyChanged("IsActive");
        }

        internal static void DeActivateSelectedLicenses()
        {
            foreach (RuntimeLicenseViewModel model in table)
            {
                bool? isSelected = model.IsSelected;
                // Only selected rows that are currently active are changed, so files without
                // changes are not saved.
                if (isSelected.GetValueOrDefault() == true && isSelected != null && model.License.IsActive)
                {
                    model.DeActivate();
                }
            }

            UpdateRcpHilLicFileClone();
        }

        internal static void ActivateSelectedLicenses()
        {
            foreach (RuntimeLicenseViewModel model in table)
            {
                bool? isSelected = model.IsSelected;
                // Only selected rows that are currently inactive are changed.
                if (isSelected.GetValueOrDefault() == true && isSelected != null && !model.License.IsActive)
                {
                    model.Activate();
                }
            }

            UpdateRcpHilLicFileClone();
        }

        /// <summary>
        /// Renews from every valid key store item of runtime kind, passing its local path straight
        /// to the loader without a temp working copy. The &amp;= keeps going after a failure, so
        /// the result is true only if every item succeeded.
        /// </summary>
        internal static bool RenewLicensesByKeyStore()
        {
            IList<KeyStoreItem> keyStoreItems = KeyStore.GetInstance().Items;
            bool retVal = true;
            foreach (KeyStoreItem item in keyStoreItems)
            {
                if (item.Valid && item.Kind == FileKind.RuntimeFile)
                {
                    retVal &= RenewLicensesByFileImpl(item.LocalFullPath.FullName);
                }
            }
            
            UpdateRcpHilLicFileClone();

            return retVal;
        }

        /// <summary>
        /// For a piz file, the copy is first renamed to .zip in the same folder, so "pack.piz"
        /// becomes "pack.zip". Everything is then extracted next to it, and the result rests on
        /// finding exactly one license.dsp at the top level of that folder. An extraction failure
        /// is only logged; the search still runs and then usually returns false.
        /// </summary>
        private static bool PrepareZip(FileInfo file, bool pizFile, out string workingCopy)
        {
            string targetZipPath;
            if (pizFile)
            {
                string zipName = Path.GetFileNameWithoutExtension(file.FullName) + ".zip";
                targetZipPath = Path.Combine(file.Directory.FullName, zipName);
                // MoveTo also moves this FileInfo to the new path, so file.Directory below still
                // names the same temp folder.
                file.MoveTo(targetZipPath);
            }
            else
            {
                targetZipPath = file.FullName;
            }

            try
            {
                FastZip zip = new FastZip();
                zip.CreateEmptyDirectories = true;
                zip.RestoreAttributesOnExtract = true;
                zip.RestoreDateTimeOnExtract = true;

                // No file filter is passed, so every entry is extracted.
                string filter = null;
                zip.ExtractZip(targetZipPath, file.Directory.FullName, filter);
            }
            catch (Exception ex)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Failed to unzip the keystoreitem.", ex, true);
            }

            // Zero matches or more than one give false with an empty working copy. Since the
            // folder was recreated empty, only files from this extraction can match.
            FileInfo[] result = file.Directory.GetFiles("license.dsp");
            if (result.Length == 1)
            {
                return PrepareDspFile(result[0], out workingCopy);
            }
            else
            {
                workingCopy = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Copies the given file into a fresh temp folder and turns it into a loadable license.dsp
        /// path. On success workingCopy is the full path of that file; an unknown extension or a
        /// failed check gives false with an empty string. Extensions are matched in lower case, so
        /// ".ZIP" is handled like ".zip".
        /// </summary>
        internal static bool PrepareWorkingCopy(string filePath, out string workingCopy)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            DirectoryInfo dir = DemandSessionManagerTempFolder();

            // The folder is created before the recursive delete, because Delete throws if it does
            // not exist. It is then created again, so each run starts empty and no leftovers from
            // an earlier run can be found as license.dsp.
            DirectoryInfo tempDir = dir.CreateSubdirectory("TempForRenewAndAdd");
            SystemService.AddModifyRightForEveryone(tempDir);
            tempDir.Delete(true);
            tempDir = dir.CreateSubdirectory("TempForRenewAndAdd");
            SystemService.AddModifyRightForEveryone(tempDir);

            string targetFile = Path.Combine(tempDir.FullName, fileInfo.Name);
            // The copy overwrites a same-named file, and the original stays untouched; every later
            // rename or extraction works on the copy.
            FileInfo target = fileInfo.CopyTo(targetFile, true);
            SystemService.AddModifyRightForEveryone(target);
            switch (target.Extension.ToLower())
            {
                case ".zip":
                    return PrepareZip(target, false, out workingCopy);
                case ".piz":
                    return PrepareZip(target, true, out workingCopy);
                case ".dsp":
                    return PrepareDspFile(target, out workingCopy);
                default:
                    workingCopy = string.Empty;
                    return false;
            }
        }

        /// <summary>
        /// Ensures the folders torneTec and SessionManager exist below the user's temp path.
        /// CreateSubdirectory simply returns an existing folder, and each level is passed to
        /// SystemService.AddModifyRightForEveryone.
        /// </summary>
        private static DirectoryInfo DemandSessionManagerTempFolder()
        {
            string path = Path.GetTempPath();
            DirectoryInfo tempDir = new DirectoryInfo(path);
            DirectoryInfo torneTecFolder = tempDir.CreateSubdirectory("torneTec");
            SystemService.AddModifyRightForEveryone(torneTecFolder);
            DirectoryInfo sessionmanagerFolder = torneTecFolder.CreateSubdirectory("SessionManager");
            SystemService.AddModifyRightForEveryone(sessionmanagerFolder);
            return sessionmanagerFolder;
        }

        /// <summary>
        /// Accepts a file only if it is named license.dsp, compared case-insensitively, and a
        /// throwaway accessor can load it. The loaded content is discarded and only the path is
        /// returned.
        /// </summary>
        private static bool PrepareDspFile(FileInfo file, out string workingCopy)
        {
            workingCopy = string.Empty;
            bool retVal = false;
            if (Path.GetFileName(file.FullName).ToLower() != "license.dsp")
            {
                return retVal;
            }

            RuntimeLicenseFileAccessor accessor = new RuntimeLicenseFileAccessor();
            if (accessor.TryLoad(file.FullName))
            {
                workingCopy = file.FullName;
                return true;
            }

            return retVal;
        }

        /// <summary>
        /// Renews the existing rows from a zip, piz or dsp file; it returns false without touching
        /// any row when no working copy can be prepared.
        /// </summary>
        internal static bool RenewLicensesByFile(string filePath)
        {
            string workingPath;
            if (!PrepareWorkingCopy(filePath, out workingPath))
            {
                return false;
            }

            bool retVal = RenewLicensesByFileImpl(workingPath);

            UpdateRcpHilLicFileClone();

            return retVal;
        }

        /// <summary>
        /// First renews matching non-permanent rows of every installation set from the new file. It
        /// then adds the missing items to each license file of the given set, and the result is the
        /// AND of all steps. The new rows wait in AddItems until TriggerUIUpdates.
        /// </summary>
        internal static bool RenewAndAddLicensesByFile(string newLicenseFilePath, IInstallationSet instSet)
        {
            bool retVal = true;

            string workingPath;
            if (!PrepareWorkingCopy(newLicenseFilePath, out workingPath))
            {
                return false;
            }

            retVal &= RenewLicensesByFileImpl(workingPath);

            foreach (string licenseFilePath in instSet.LicenseFilePaths)
            {
                retVal &= AddLicensesByFileImpl(workingPath, licenseFilePath, instSet);
            }

            UpdateRcpHilLicFileClone();
            
            return retVal;
        }

        /// <summary>
        /// Adds to one license file the valid, unexpired items of the new file that the file's rows
        /// lack. An item counts as present when a row has the same name, version, dongle number,
        /// type text and expiration date. Rows of the file are found by comparing accessor paths
        /// ignoring case. A load failure of the new file is logged and gives false.
        /// </summary>
        private static bool AddLicensesByFileImpl(string newLicenseFilePath, string licenseFilePath, IInstallationSet instSet)
        {
            bool retVal = true;

            List<RuntimeLicenseViewModel> licenseView = new List<RuntimeLicenseViewModel>();

            foreach (RuntimeLicenseViewModel model in Table)
            {
                if (model.Accessor.Path.Equals(licenseFilePath, StringComparison.CurrentCultureIgnoreCase))
                {
                    licenseView.Add(model);
                }
            }

            RuntimeLicenseFileAccessor newLicenseAccessor = new RuntimeLicenseFileAccessor();
            if (newLicenseAccessor.TryLoad(newLicenseFilePath))
            {
                // Duplicates inside the incoming file are removed before any comparison.
                newLicenseAccessor.RemoveDuplicates();
                IList<RuntimeLicenseItem> newLicenses = newLicenseAccessor.RuntimeLicenseItems;

                // name version dongle id types expdate
                Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseViewModel>>>>> map
                    = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseViewModel>>>>>();
                foreach (RuntimeLicenseViewModel vm in licenseView)
                {
                    string licenseName = vm.License.Name;
                    string version = vm.License.Version;
                    string licenseID = vm.License.DongleNumber;
                    string type = vm.License.TypeAsString;
                    string expDate = vm.License.ExpirationDate;

                    // The map is filled from existing rows before any new item is checked, so each
                    // lookup below sees the file's current content.
                    AddAlreadyContainedLicenseToFile(map, vm, licenseName, version, licenseID, type, expDate);
                }

                RuntimeLicenseFileAccessor accessor = null;
                // Reusing the accessor of an existing row puts new items into the same in-memory
                // file those rows use. Only when the file has no rows is a fresh accessor loaded
                // from the path.
                if (licenseView.Count > 0)
                {
                    accessor = licenseView[0].Accessor;
                }
                else
                {
                    accessor = new RuntimeLicenseFileAccessor();
                    accessor.TryLoad(licenseFilePath);
                }

                foreach (RuntimeLicenseItem newLicense in newLicenses)
                {
                    string licenseName = newLicense.Name;
                    string version = newLicense.Version;
                    string licenseID = newLicense.DongleNumber;
                    string type = newLicense.TypeAsString;
                    string expDate = newLicense.ExpirationDate;

                    // Invalid or expired items are never added, even when missing from the file.
                    if (newLicense.Valid && !newLicense.IsExpired)
                    {
                        AddNotExistingLicenseToFile(map, newLicense, accessor, instSet, licenseName, version, licenseID, type, expDate);
                    }
                }
            }
            else
            {
                MessageHandler.GetInstance().WriteToLog(string.Format("Adding licenses failed for file '{0}'", newLicenseFilePath), true);
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Records an existing row under its five keys; when two rows share all five, the first one
        /// stays in the map.
        /// </summary>
        private static void AddAlreadyContainedLicenseToFile(
            Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseViewModel>>>>> map, 
            RuntimeLicenseViewModel model,
            string licenseName, 
            string version, 
            string licenseID, 
            string type, 
            string expDate)
        {
            Dictionary<string, RuntimeLicenseViewModel> expDateMap = DemandExpDateMap(map, licenseName, version, licenseID, type);
            if (!expDateMap.ContainsKey(expDate))
            {
                expDateMap[expDate] = model;
            }
        }

        /// <summary>
        /// Adds the item to the accessor and queues a new row only when no row with the same five
        /// keys was recorded.
        /// </summary>
        private static void AddNotExistingLicenseToFile(
            Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseViewModel>>>>> map, 
            RuntimeLicenseItem item,
            RuntimeLicenseFileAccessor accessor,
            IInstallationSet instSet,
            string licenseName, 
            string version, 
            string licenseID, 
            string type, 
            string expDate)
        {
            Dictionary<string, RuntimeLicenseViewModel> expDateMap = DemandExpDateMap(map, licenseName, version, licenseID, type);
            if (!expDateMap.ContainsKey(expDate))
            {
                AddContent(instSet, accessor, item);
            }
        }

        /// <summary>
        /// Walks name, version, dongle number and type, creating each missing level, and returns
        /// the innermost dictionary keyed by expiration date. Example: keys A, 1.0, 123 and T on an
        /// empty map create map[A][1.0][123][T] and return it empty, so the expiration date check
        /// in the callers finds nothing. Keys use the default case-sensitive string comparison.
        /// </summary>
        private static Dictionary<string, RuntimeLicenseViewModel> DemandExpDateMap(
            Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseViewModel>>>>> map,
            string licenseName,
            string version,
            string licenseID,
            string type)
        {
            if (!map.ContainsKey(licenseName))
            {
                map[licenseName] = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseViewModel>>>>();
            }

            // version
            Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseViewModel>>>> licenseMap = map[licenseName];
            if (!licenseMap.ContainsKey(version))
            {
                licenseMap[version] = new Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseViewModel>>>();
            }

            Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseViewModel>>> versionMap = licenseMap[version];
            if (!versionMap.ContainsKey(licenseID))
            {
                versionMap[licenseID] = new Dictionary<string, Dictionary<string, RuntimeLicenseViewModel>>();
            }

            Dictionary<string, Dictionary<string, RuntimeLicenseViewModel>> licenseIdMap = versionMap[licenseID];
            if (!licenseIdMap.ContainsKey(type))
            {
                licenseIdMap[type] = new Dictionary<string, RuntimeLicenseViewModel>();
            }

            Dictionary<string, RuntimeLicenseViewModel> typeMap = licenseIdMap[type];

            return typeMap;
        }

        /// <summary>
        /// Renews the non-permanent rows of the whole table from one license file, matching by
        /// license name. With no such rows, the file is not even loaded and the result is true.
        /// Only valid items that are permanent or unexpired are offered, grouped by name; a load
        /// failure is logged and gives false.
        /// </summary>
        private static bool RenewLicensesByFileImpl(string licenseFilePath)
        {
            bool retVal = true;

            List<RuntimeLicenseViewModel> licenseView = new List<RuntimeLicenseViewModel>();

            foreach (RuntimeLicenseViewModel model in Table)
            {
                if (!model.License.IsPermanent)
                {
                    licenseView.Add(model);
                }
            }

            if (licenseView.Count > 0)
            {
                RuntimeLicenseFileAccessor newLicenseAccessor = new RuntimeLicenseFileAccessor();
                if (newLicenseAccessor.TryLoad(licenseFilePath))
                {
                    newLicenseAccessor.RemoveDuplicates();
                    IList<RuntimeLicenseItem> newLicenses = newLicenseAccessor.RuntimeLicenseItems;
                    Dictionary<string, List<RuntimeLicenseItem>> licenseMap = new Dictionary<string, List<RuntimeLicenseItem>>();
                    foreach (RuntimeLicenseItem newLicense in newLicenses)
                    {
                        if (newLicense.Valid &&
                            (newLicense.IsPermanent || !newLicense.IsExpired))
                        {
                            // The new list is stored before the item is added; both refer to the
                            // same list, so the item ends up in the map.
                            if (!licenseMap.ContainsKey(newLicense.Name))
                            {
                                List<RuntimeLicenseItem> empty = new List<RuntimeLicenseItem>();
                                licenseMap.Add(newLicense.Name, empty);
                                empty.Add(newLicense);
                            }
                            else
                            {
                                licenseMap[newLicense.Name].Add(newLicense);
                            }
                        }

                    }

                    // The clones are synchronized only when the file offered at least one usable
                    // item.
                    if (licenseMap.Keys.Count > 0)
                    {
                        foreach (RuntimeLicenseViewModel model in licenseView)
                        {
                            if (licenseMap.ContainsKey(model.License.Name))
                            {
                                RenewAndUpdateViewModel(model, licenseMap[model.License.Name]);
                            }
                        }
                        UpdateRcpHilLicFileClone();
                    }
                }
                else
                {
                    MessageHandler.GetInstance().WriteToLog(string.Format("Renew licenses failed for file '{0}'", licenseFilePath), true);
                    retVal = false;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Applies every item of the same name that IsOtherIdenticalButStronger accepts against the
        /// row's item, in list order, so one row may be updated more than once.
        /// </summary>
        private static void RenewAndUpdateViewModel(RuntimeLicenseViewModel rtlvm, List<RuntimeLicenseItem> items)
        {
            RuntimeLicenseItem origItem = rtlvm.License;
            foreach (RuntimeLicenseItem item in items)
            {
                if (origItem.IsOtherIdenticalButStronger(item))
                {
                    rtlvm.UpdateContent(item);
                }
            }
        }

        /// <summary>
        /// Lets the accessor replace the content of this row's item, then queues the row so
        /// TriggerUIUpdates re-inserts it and the view reads the new values.
        /// </summary>
        private void UpdateContent(RuntimeLicenseItem item)
        {
            Accessor.UpdateContent(License, item);

            RemoveAndAddItems.Add(this);
        }

        /// <summary>
        /// Rows whose item changed and that wait for TriggerUIUpdates; a row can appear more than
        /// once.
        /// </summary>
        static List<RuntimeLicenseViewModel> RemoveAndAddItems = new List<RuntimeLicenseViewModel>();

        private static void AddContent(IInstallationSet instSet, RuntimeLicenseFileAccessor accessor, RuntimeLicenseItem item)
        {
            // The item returned by the accessor, not the incoming one, becomes the new row's
            // License.
            RuntimeLicenseItem addToAccessor = accessor.AddContent(item);

            RuntimeLicenseViewModel model = new RuntimeLicenseViewModel(instSet, accessor, addToAccessor);
            AddItems.Add(model);
        }

        /// <summary>
        /// New rows waiting for TriggerUIUpdates to add them to the table.
        /// </summary>
        static List<RuntimeLicenseViewModel> AddItems = new List<RuntimeLicenseViewModel>();

        internal RuntimeLicenseViewModel(IInstallationSet instSet, RuntimeLicenseFileAccessor accessor, RuntimeLicenseItem license): this()
        {
            this.InstSet = instSet;
            this.Accessor = accessor;
            this.License = license;
        }

        /// <summary>
        /// Copies the results of ComputeAvailableDongles into the bound properties and then writes
        /// the snapshot. Without a prior compute, the unbound values stay null, so each row shows
        /// "n/a" and its note is set to null.
        /// </summary>
        internal static void RefreshAvailableDongles()
        {
            foreach (RuntimeLicenseViewModel model in Table)
            {
                model.SyncAvailableDongles();
            }

            DumpToDisk();
        }

        /// <summary>
        /// Writes LicensingSnapshot.xml into the SessionManager temp folder, replacing any earlier
        /// one. The root element holds a Current element with a timestamp and one LicenseItem per
        /// row. Any exception is logged and not rethrown.
        /// </summary>
        internal static void DumpToDisk()
        {
            try
            {
                DirectoryInfo dir = DemandSessionManagerTempFolder();
                string outputFile = Path.Combine(dir.FullName, "LicensingSnapshot.xml");
                FileInfo outputFileInfo = new FileInfo(outputFile);
                if (outputFileInfo.Exists)
                {
                    outputFileInfo.Delete();
                }

                XDocument doc = new XDocument(new XElement("LicenseInfos"));
                XElement current = new XElement("Current");
                // DateTime.Now is local time.
                current.SetAttributeValue("Timestamp", DateTime.Now);
                doc.Root.Add(current);
                foreach (RuntimeLicenseViewModel model in Table)
                {
                    XElement item = new XElement("LicenseItem");
                    item.SetAttributeValue("LicLine", model.License.LicenseFileLine);
                    item.SetAttributeValue("LicenseName", model.LicenseName);
                    item.SetAttributeValue("Version", model.Version);
                    item.SetAttributeValue("LicenseId", model.LicenseID);
                    item.SetAttributeValue("Kind", model.Kind);
                    item.SetAttributeValue("Type", model.Type);
                    item.SetAttributeValue("ExpirationDate", model.ExpirationDate);
                    item.SetAttributeValue("Info", model.Info);

                    item.SetAttributeValue("InstSetRoot", model.InstSet.RootDirectory);
                    item.SetAttributeValue("InstSetDisplayName", model.InstSet.DisplayName);
                    item.SetAttributeValue("InstSetCategory", model.InstSetCategory);

                    item.SetAttributeValue("IsActive", model.IsActive);
                    item.SetAttributeValue("IsExpired", model.IsExpired);
                    // Reads the raw field, so the snapshot holds whatever text the view currently
                    // shows.
                    item.SetAttributeValue("IsAvailable", model.isLicenseAvailable);
                    item.SetAttributeValue("Note", model.Note);
                    // Each item goes directly after Current, so the items appear in reverse table
                    // order.
                    current.AddAfterSelf(item);
                }

                string xmlOutputFile = Path.Combine(dir.FullName, "LicensingSnapshot.xml");
                doc.Save(xmlOutputFile);
                // Rights are set after saving, because Save creates the file.
                SystemService.AddModifyRightForEveryone(new FileInfo(xmlOutputFile));
            }
            catch (Exception e)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Failed writing licensing snapshot.", e, true);
            }
        }

        /// <summary>
        /// Maps true and false to "Yes" and "No" and null to "n/a". Both setters notify only on a
        /// real change.
        /// </summary>
        private void SyncAvailableDongles()
        {
            switch (UnboundIsLicenseAvailable)
            {
                case true:
                case false:
                    IsLicenseAvailable = BoolToString(UnboundIsLicenseAvailable.Value);
                    break;
                default:
                    IsLicenseAvailable = "n/a";
                    break;
            }

            Note = UnboundNote;
        }

        /// <summary>
        /// Computed availability, kept apart from the bound text until SyncAvailableDongles copies
        /// it over.
        /// </summary>
        private bool? UnboundIsLicenseAvailable
        {
            get;
            set;
        }

        private string UnboundNote
        {
            get;
            set;
        }

        /// <summary>
        /// Fills the unbound availability and note of every row, leaving the bound properties
        /// alone. The Wibu accessor singleton is initialized once per call for the current session
        /// manager. Each FlexNet row gets its own accessor; a failed Initialize leaves null, so the
        /// row later shows "n/a".
        /// </summary>
        internal static void ComputeAvailableDongles()
        {
            WibuLifeAccessor wibuLifeAccessor = WibuLifeAccessor.GetInstance();
            wibuLifeAccessor.Initialize(ApplicationState.GetInstance().SessionManager);

            foreach (RuntimeLicenseViewModel model in Table)
            {
                // Clearing first means no result from an earlier run remains when a branch sets
                // nothing.
                model.UnboundIsLicenseAvailable = null;
                model.UnboundNote = string.Empty;
                switch (model.License.Type)
                {
                    case RuntimeLicenseItem.LicenseType.FlexNet:
                        FlexNetLifeAccessor flexAccessor = new FlexNetLifeAccessor();
                        if (flexAccessor.Initialize(model))
                        {
                            model.UnboundIsLicenseAvailable = flexAccessor.IsAvailable();
                            // An undecided FlexNet answer becomes "No", with the accessor's error
                            // text as note.
                            if (model.UnboundIsLicenseAvailable == null)
                            {
                                model.UnboundIsLicenseAvailable = false;
                                model.UnboundNote = flexAccessor.Error;
                            }
                        }
                        break;
                    case RuntimeLicenseItem.LicenseType.Wibu:
                        // The Wibu result is taken as given, so a null answer shows as "n/a".
                        model.UnboundIsLicenseAvailable = wibuLifeAccessor.IsAvailable(model);
                        break;
                    case RuntimeLicenseItem.LicenseType.Free:
                        model.UnboundIsLicenseAvailable = true;
                        break;
                    default:
                        model.UnboundIsLicenseAvailable = null;
                        model.UnboundNote = "Unknown license type.";
                        break;
                }
            }
        }

        string note = String.Empty;
        public string Note
        {
            get
            {
                return note;
            }
            set
            {
                if (note != value)
                {
                    note = value;
                    OnPropertyChanged("Note");
                }
            }
        }

        /// <summary>
        /// Removing and re-adding a changed row raises collection notifications that make the view
        /// rebuild it, and moves the row to the end. Queued new rows are appended after that. Both
        /// queues are cleared, so a second call without new changes does nothing.
        /// </summary>
        internal static void TriggerUIUpdates()
        {
            foreach (RuntimeLicenseViewModel model in RemoveAndAddItems)
            {
                Table.Remove(model);
                Table.Add(model);
            }

            RemoveAndAddItems.Clear();

            foreach (RuntimeLicenseViewModel model in AddItems)
            {
                Table.Add(model);
            }

            AddItems.Clear();
        }

        internal static string CreateBaseline()
        {
            return LicenseBackupManager.CreateBaseline();
        }

        /// <summary>
        /// Name must be the combined "DisplayName (RootDirectory)" text of InstSetDisplayName, not
        /// the plain display name.
        /// </summary>
        internal static void SelectLicensesOfInstallation(bool newValue, string name)
        {
            foreach (RuntimeLicenseViewModel model in table)
            {
                if (model.InstSetDisplayName == name)
                {
                    model.IsSelected = newValue;
                }
            }
        }

        /// <summary>
        /// Clears the table, the clone map and both queues before rereading. Without clearing the
        /// clone map, ReadToCache would find the first paths already registered and load the second
        /// files as rows of their own.
        /// </summary>
        internal static void RefreshForRestore()
        {
            Table.Clear();
            rcpHilLicFileClone.Clear();
            RemoveAndAddItems.Clear();
            AddItems.Clear();
            ReadToCache(ApplicationState.GetInstance().SessionManager);
        }

        /// <summary>
        /// True only for RCP and HIL sets of version 7.2 or later, for example 7.2 or 8.0; 7.1 and
        /// 6.9 give false. Release sets give false because of the type check here.
        /// </summary>
        private static bool IsRCPAndHILGreaterEqual72(IInstallationSet set)
        {
            bool retVal = false;
            if (set.Type == InstallationSetKind.RcpAndHil)
            {
                retVal = !IsRCPAndHILLess72(set);
            }

            return retVal;
        }

        /// <summary>
        /// True for RCP and HIL below 7.2 and for every Release set. Major 7 with minor 1 is below,
        /// major 7 with minor 2 is not, and any major above 7 is not.
        /// </summary>
        private static bool IsRCPAndHILLess72(IInstallationSet set)
        {
            bool retVal = false;
            if (set.Type == InstallationSetKind.RcpAndHil)
            {
                if (set.MajorVersion < 7)
                {
                    retVal = true;
                }
                else
                {
                    if (set.MajorVersion == 7 && set.MinorVersion < 2)
                    {
                        retVal = true;
                    }
                }
            }
            else if (set.Type == InstallationSetKind.Release)
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Appends rows for every license item of every installation set and does not clear the
        /// table first. All rows from one file share that file's accessor. A file that fails to
        /// load is logged, and the remaining files still load. An exception stops the scan, leaving
        /// the rows added so far, and both cases return false.
        /// </summary>
        internal static bool ReadToCache(SessionManagerInterfaces.ISessionManager sessionManager)
        {
            List<IInstallationSet> sets = new List<IInstallationSet>(sessionManager.InstallationSets);
            bool retVal = true;
            try
            {
                foreach (IInstallationSet set in sets)
                {
                    List<string> licenseFilePaths = new List<string>(set.LicenseFilePaths);
                    // The pairing applies only with exactly two paths and a first path not yet
                    // registered. The second path is then dropped from loading, so its content
                    // appears only through the clone copy.
                    if (IsRCPAndHILGreaterEqual72(set) && 
                        (licenseFilePaths.Count == 2) && 
                        (!rcpHilLicFileClone.ContainsKey(licenseFilePaths[0])))
                    {
                        rcpHilLicFileClone[licenseFilePaths[0]] = licenseFilePaths[1];
                        licenseFilePaths.RemoveAt(1);
                    }

                    foreach (string licenseFile in licenseFilePaths)
                    {
                        RuntimeLicenseFileAccessor licenseFileAccessor = new RuntimeLicenseFileAccessor();
                        if (licenseFileAccessor.TryLoad(licenseFile))
                        {
                            foreach (RuntimeLicenseItem item in licenseFileAccessor.RuntimeLicenseItems)
                            {
                                RuntimeLicenseViewModel rlvm = new RuntimeLicenseViewModel(set, licenseFileAccessor, item);
                                Table.Add(rlvm);
                            }
                        }
                        else
                        {
                            MessageHandler.GetInstance().WriteToLog(string.Format("Failed parsing runtime license: {0}", licenseFile), true);
                            retVal = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Failed runtime license view model to cache.", e, true);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Copies each registered first file over its paired second file, overwriting it. A failure
        /// is logged for that pair only, and the other pairs are still copied.
        /// </summary>
        private static void UpdateRcpHilLicFileClone()
        {
            foreach (string licenseFile in rcpHilLicFileClone.Keys)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(licenseFile);
                    fileInfo.CopyTo(rcpHilLicFileClone[licenseFile], true);
                }
                catch (Exception e)
                {
                    MessageHandler.GetInstance().WriteExceptionToLog(
                        string.Format("Failed synchonizing license clone for RCP & HIL greater equal 7.2: '{0}' '{1}'", licenseFile, rcpHilLicFileClone[licenseFile]),
                        e,
                        true);
                }
            }
        }
    }
}
