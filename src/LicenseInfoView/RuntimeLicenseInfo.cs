/*
 * Keeps one process-wide observable table of runtime license entries and picks exactly one usable
 * entry per license group. Add loads the runtime license file at a key disk's local path and wraps
 * each item it contains. It appends every wrapper both to the shared table and to that key disk's
 * own RuntimeInfo list, then reruns the selection over the whole table. Remove uses the key disk's
 * list to take its entries back out of the table. Selection groups active, unexpired entries by
 * license name, version, dongle number and type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.UserMessages;
using System.IO;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public class RuntimeLicenseInfo
    {
        // table holding all known license informations
        private static ObservableCollection<RuntimeLicenseInfo> table = new ObservableCollection<RuntimeLicenseInfo>();

        /// <summary>
        /// Returns the single static collection itself, so anything observing it sees every Add,
        /// Remove and Clear.
        /// </summary>
        public static ObservableCollection<RuntimeLicenseInfo> Table
        {
            get { return table; }
        }

        public static void Clear()
        {
            table.Clear();
        }

        private KeyDiskViewModel kdvm;
        private RuntimeLicenseItem rli;
        /// <summary>
        /// Private, so wrappers are only created by Add, which keeps the table and each key disk's
        /// RuntimeInfo list in step.
        /// </summary>
        private RuntimeLicenseInfo(KeyDiskViewModel kdvm, RuntimeLicenseItem item)
        {
            this.kdvm = kdvm;
            rli = item;
        }

        // internal is required to support assigning keydisk objects which
        // reference this type to a table with this type...
        internal RuntimeLicenseItem Item
        {
            get { return rli; }
        }

        /// <summary>
        /// Looping over the key disk's own list and removing from the separate shared table is
        /// fine. Clearing the list afterwards keeps the key disk from still holding entries that
        /// the table has dropped.
        /// </summary>
        internal static void Remove(KeyDiskViewModel kdvm)
        {
            foreach (var rti in kdvm.RuntimeInfo)
            {
                Table.Remove(rti);
            }
            kdvm.RuntimeInfo.Clear();
        }

        internal static void Add(KeyDiskViewModel kdvm)
        {
            var fi = kdvm.Item.LocalFullPath;
            var lfa = new RuntimeLicenseFileAccessor();
            // On a failed load the failure is logged and nothing is added, so the table and the
            // current selection stay unchanged.
            if (!lfa.TryLoad(fi.FullName))
            {
                MessageHandler.GetInstance().WriteToLog
                    (
                      string.Format("Failed loading runtime license file: {0}"
                                          , fi.FullName)
                      , true
                    );
                return;
            }
            foreach (RuntimeLicenseItem item in lfa.RuntimeLicenseItems)
            {
                var rli = new RuntimeLicenseInfo(kdvm, item);
                Table.Add(rli);
                kdvm.RuntimeInfo.Add(rli);
            }
            // Runs over the whole table, not just the new entries, so a newly added license can
            // take the selection from one added earlier.
            AutoSelect();
        }

        // This is a convenience function which, if called iteratively for all runtime licenses
        // available in the system, selects EXACTLY ONE from these.
        private static void AutoSelect()
        {
            // lazy initialisierung of nested dictionary since licensenames are known 
            // only dynamicly here (should be 1 max 5, but who knows)
            var nsdict = new Dictionary<String, Dictionary<String, Dictionary<String, Dictionary<String, RuntimeLicenseInfo>>>>();
            // The lookup is rebuilt on every call, so the outcome depends only on the current
            // table contents and their order.
            foreach (RuntimeLicenseInfo rti in Table)
            {
                // Cleared first so that expired and inactive entries, which are skipped next,
                // always end up unselected.
                rti.IsSelected = false;
                if (rti.IsExpired || !rti.rli.IsActive) continue;

                // nested initialization code
                if (!nsdict.ContainsKey(rti.LicenseName))
                {
                    nsdict[rti.LicenseName] = new Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>>();
                }
                var vdict = nsdict[rti.LicenseName];
                if (!vdict.ContainsKey(rti.Version))
                {
                    vdict[rti.Version] = new Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>();
                }
                var ddict = vdict[rti.Version];
                if (!ddict.ContainsKey(rti.DongleNumber))
                {
                    ddict[rti.DongleNumber] = new Dictionary<string, RuntimeLicenseInfo>();
                }
                var tdict = ddict[rti.DongleNumber];
                if (!tdict.ContainsKey(rti.Type))
                {
                    // The first usable entry of a group becomes its provisional choice and is
                    // selected just below.
                    tdict[rti.Type] = rti;
                }
                var current = tdict[rti.Type];

                if (current == rti)
                {
                    rti.IsSelected = true;
                    continue;
                }
                // A permanent choice is never replaced, even by another permanent entry.
                if (current.IsPermanent)
                    continue;

                if (rti.IsPermanent)
                {
                    SetNewItemAsCurrent(rti, tdict, current);
                    continue;
                }
                var cdt = current.ExpirationDateAsDateTime;
                var std = rti.ExpirationDateAsDateTime;
                // Of two dated entries the later expiry wins, and a tie keeps the earlier entry.
                // For example, an entry expiring a year after the current choice replaces it.
                if (cdt.HasValue && std.HasValue)
                {
                    if (cdt.Value < std.Value)
                        SetNewItemAsCurrent(rti, tdict, current);
                }
                else if (!cdt.HasValue && std.HasValue)
                {
                    // A dated entry replaces an undated one. If only the current entry has a date,
                    // or neither does, the current entry stays.
                    SetNewItemAsCurrent(rti, tdict, current);
                }
            }
        }

        /// <summary>
        /// Moves the group's selection from the old choice to the new one, so each group keeps
        /// exactly one selected entry.
        /// </summary>
        private static void SetNewItemAsCurrent(RuntimeLicenseInfo newInfo
                                               , Dictionary<String, RuntimeLicenseInfo> licenseTypeMap
                                               , RuntimeLicenseInfo current)
        {
            current.IsSelected = false;
            newInfo.IsSelected = true;
            licenseTypeMap[newInfo.Type] = newInfo;
        }

        public String Filename { get { return kdvm.Path; } }
        public String Version { get { return rli.TrimmedVersion; } }
        public String LicenseName { get  { return rli.Name; } }
        public String Type { get { return rli.TypeAsString; } }
        public String DongleNumber { get { return rli.DongleNumber; } }
        public String ExpirationDate
        {
            get
            {
                // Shows the word "permanent" in place of any stored date when the item does not
                // expire.
                return Item.IsPermanent ? "permanent" : rli.ExpirationDate;
            }
        }
        public Nullable<DateTime> ExpirationDateAsDateTime { get { return rli.ExpirationDateAsDateTime; } }
        public String Product { get { return "TBD JohnD"; } }
        public String Remarks { get; set; }
        public bool IsSelected { get; set; }
        public bool IsExpired { get { return Item.IsExpired; } }
        public bool IsPermanent { get { return Item.IsPermanent; } }
    }
}
