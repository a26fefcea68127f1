/*
 * Covers how RuntimeLicenseFileAccessor parses and saves license.dsp files, and how the static
 * RuntimeLicenseViewModel reads, edits, renews, backs up and checks availability of licenses
 * across installation sets. Line builds one license line, and ReadSet registers a single set and
 * loads the table. LicenseLines reads that set's file back, so each test can compare it with the
 * expected lines. Table is static and shared, so tests clear it before reading and again at the
 * end.
 */
using System.IO;
using System.Linq;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerInterfaces;
using Xunit;

namespace InstallationManager.Tests
{
    public class RuntimeLicenseTests
    {
        /// <summary>
        /// Builds the form name:kind, expiration, x, info, id, version. For example, Line("A", "",
        /// "#W1") gives "A:FULL, , x, info, #W1, 7.4".
        /// </summary>
        internal static string Line(string name, string expiration, string id, string version = "7.4", string kind = "FULL")
        {
            return string.Format("{0}:{1}, {2}, x, info, {3}, {4}", name, kind, expiration, id, version);
        }

        /// <summary>
        /// One installation set whose license.dsp holds the lines; the runtime license table read from it.
        /// </summary>
        private static IInstallationSet ReadSet(string folder, params string[] lines)
        {
            // The folder name is always "set", so every call needs a fresh parent folder.
            string root = Path.Combine(folder, "set");
            Directory.CreateDirectory(root);
            File.WriteAllLines(Path.Combine(root, "license.dsp"), lines);
            var server = TestEnvironment.StartSessionManager(folder,
                TestEnvironment.Set(root, "Common", inner: TestEnvironment.LicenseFile(Path.Combine(root, "license.dsp"))));
            RuntimeLicenseViewModel.Table.Clear();
            Assert.True(RuntimeLicenseViewModel.ReadToCache(server));
            return server.InstallationSets.Single();
        }

        /// <summary>
        /// This assumes the set has exactly one license file, because Single throws otherwise.
        /// </summary>
        private static string[] LicenseLines(IInstallationSet set)
        {
            return File.ReadAllLines(set.LicenseFilePaths.Single());
        }

        [Fact]
        public void LicenseFileIsParsedAndSaved()
        {
            string file = Path.Combine(TestEnvironment.NewFolder(), "license.dsp");
            // There are six lines here: a #W line with a vs-prefixed version, a commented DEMO #N
            // line, a #F line, a line without the expected fields, a #Q id and an id of just #.
            // Only the first three are expected to load as items.
            File.WriteAllLines(file, new[]
            {
                Line("MATLAB", "2030-12-31", "#W1234", "vs 7.4"),
                "# " + Line("ControlDesk", "", "#N77", "5.1", "DEMO"),
                Line("Free", "", "#F1", "1.0"),
                "bad, line",
                Line("Unknown", "", "#Q1", "1.0"),
                Line("Short", "", "#", "1.0")
            });
            var accessor = new RuntimeLicenseFileAccessor();

            // TryLoad is expected to return false here, where unparsable lines are present, yet it
            // still fills the items. With only good lines, as further down, it returns true.
            Assert.False(accessor.TryLoad(file));

            var items = accessor.RuntimeLicenseItems;
            Assert.Equal(3, items.Count);
            Assert.Equal(RuntimeLicenseItem.LicenseType.Wibu, items[0].Type);
            Assert.Equal("1234", items[0].DongleNumber);
            // TrimmedVersion is expected to drop the vs prefix, so "vs 7.4" becomes 7.4.
            Assert.Equal("7.4", items[0].TrimmedVersion);
            Assert.True(items[0].IsActive);
            Assert.Equal(RuntimeLicenseItem.LicenseType.FlexNet, items[1].Type);
            // The leading # makes this item inactive, and the DEMO kind is expected to map to
            // Evaluation.
            Assert.Equal(RuntimeLicenseItem.LicenseKind.Evaluation, items[1].Kind);
            Assert.False(items[1].IsActive);
            Assert.True(accessor.ContainsNetworkLicenses());
            Assert.Equal(RuntimeLicenseItem.LicenseType.Free, items[2].Type);
            Assert.True(items[2].IsPermanent);

            // the same license in another line form is equal, with the same hash code
            string demo = Path.Combine(TestEnvironment.NewFolder(), "license.dsp");
            File.WriteAllLines(demo, new[] { Line("MATLAB", "2030-12-31", "#W1234", "vs 7.4", "DEMO") });
            var other = new RuntimeLicenseFileAccessor();
            Assert.True(other.TryLoad(demo));
            // The two items differ only in kind, FULL here and DEMO there, yet they are expected
            // to compare equal and hash alike, so kind is not expected to take part in equality.
            Assert.Equal(items[0], other.RuntimeLicenseItems[0]);
            Assert.Equal(items[0].GetHashCode(), other.RuntimeLicenseItems[0].GetHashCode());

            // Save writes back only the loaded items, so the unparsable lines disappear. The
            // expected order ControlDesk, Free, MATLAB is alphabetical by name, and the inactive
            // line keeps its # prefix.
            Assert.True(accessor.Save());
            Assert.Equal(new[]
            {
                "# " + Line("ControlDesk", "", "#N77", "5.1", "DEMO"),
                Line("Free", "", "#F1", "1.0"),
                Line("MATLAB", "2030-12-31", "#W1234", "vs 7.4")
            }, File.ReadAllLines(file));
        }

        [Fact]
        public void ReadToCacheReadsEveryInstallationSet()
        {
            string folder = TestEnvironment.NewFolder();
            string one = Path.Combine(folder, "one"), two = Path.Combine(folder, "two");
            Directory.CreateDirectory(one);
            Directory.CreateDirectory(two);
            // Set one holds two licenses and set two holds one, so the rows are expected in set
            // order and then file order: A, B, C.
            File.WriteAllLines(Path.Combine(one, "license.dsp"), new[] { Line("A", "", "#W1"), Line("B", "", "#W1") });
            File.WriteAllLines(Path.Combine(two, "license.dsp"), new[] { Line("C", "", "#F2") });
            var server = TestEnvironment.StartSessionManager(folder,
                TestEnvironment.Set(one, "Common", inner: TestEnvironment.LicenseFile(Path.Combine(one, "license.dsp"))),
                TestEnvironment.Set(two, "Development", inner: TestEnvironment.LicenseFile(Path.Combine(two, "license.dsp"))));
            RuntimeLicenseViewModel.Table.Clear();

            Assert.True(RuntimeLicenseViewModel.ReadToCache(server));

            Assert.Equal(new[] { "A", "B", "C" }, RuntimeLicenseViewModel.Table.Select(m => m.LicenseName));
            // The display name joins the folder name with the full root path in parentheses.
            Assert.Equal(string.Format("one ({0})", one), RuntimeLicenseViewModel.Table[0].InstSetDisplayName);
            Assert.Equal("Development", RuntimeLicenseViewModel.Table[2].InstSetCategory);
            Assert.Equal("Free License", RuntimeLicenseViewModel.Table[2].Type);
            RuntimeLicenseViewModel.Table.Clear();
        }

        [Fact]
        public void RemoveExpiredLicensesRewritesTheFile()
        {
            // One expiration lies long past and the other far ahead, so Old counts as expired and
            // New as valid whenever the test runs.
            var set = ReadSet(TestEnvironment.NewFolder(), Line("Old", "2001-01-01", "#W1"), Line("New", "2099-01-01", "#W1"));

            // Removal is expected to reach both the table and the license file of the set.
            RuntimeLicenseViewModel.RemoveExpiredLicenses();

            Assert.Equal(new[] { "New" }, RuntimeLicenseViewModel.Table.Select(m => m.LicenseName));
            Assert.Equal(new[] { Line("New", "2099-01-01", "#W1") }, LicenseLines(set));
            RuntimeLicenseViewModel.Table.Clear();
        }

        [Fact]
        public void SelectedLicensesAreDeactivatedAndActivated()
        {
            var set = ReadSet(TestEnvironment.NewFolder(), Line("A", "", "#W1"), Line("B", "", "#W1"));
            // Only row B is selected, so only its line should change.
            RuntimeLicenseViewModel.Table[1].IsSelected = true;

            RuntimeLicenseViewModel.DeActivateSelectedLicenses();
            // Deactivation prefixes the line with "# " and leaves it in place, and the row's
            // IsActive is expected to read No.
            Assert.Equal(new[] { Line("A", "", "#W1"), "# " + Line("B", "", "#W1") }, LicenseLines(set));
            Assert.Equal("No", RuntimeLicenseViewModel.Table[1].IsActive);

            // Row B is still selected, so activation removes the prefix again and restores the
            // original lines.
            RuntimeLicenseViewModel.ActivateSelectedLicenses();
            Assert.Equal(new[] { Line("A", "", "#W1"), Line("B", "", "#W1") }, LicenseLines(set));
            RuntimeLicenseViewModel.Table.Clear();
        }

        [Fact]
        public void RenewByFileReplacesOnlyWeakerLicenses()
        {
            string folder = TestEnvironment.NewFolder();
            // The renewal for Weak expires later than its current line and the renewal for Strong
            // expires earlier. So only Weak is expected to be replaced, and Strong keeps its later
            // expiration.
            var set = ReadSet(folder, Line("Weak", "2028-01-01", "#W1"), Line("Strong", "2035-01-01", "#W1"));
            string renewal = Path.Combine(TestEnvironment.NewFolder(), "license.dsp");
            File.WriteAllLines(renewal, new[] { Line("Weak", "2031-01-01", "#W1"), Line("Strong", "2030-01-01", "#W1") });

            Assert.True(RuntimeLicenseViewModel.RenewLicensesByFile(renewal));
            // The table is checked only after TriggerUIUpdates, and it is then expected to show
            // Weak's new expiration.
            RuntimeLicenseViewModel.TriggerUIUpdates();

            // The rewritten file lists Strong before Weak, which is alphabetical order.
            Assert.Equal(new[] { Line("Strong", "2035-01-01", "#W1"), Line("Weak", "2031-01-01", "#W1") }, LicenseLines(set));
            Assert.Equal("2031-01-01", RuntimeLicenseViewModel.Table.Single(m => m.LicenseName == "Weak").ExpirationDate);
            RuntimeLicenseViewModel.Table.Clear();
        }

        [Fact]
        public void RenewAndAddForAnInstallationAddsNewLicenses()
        {
            var set = ReadSet(TestEnvironment.NewFolder(), Line("A", "2030-01-01", "#W1"));
            string renewal = Path.Combine(TestEnvironment.NewFolder(), "license.dsp");
            // A matches the existing line and B is new, so A is expected to stay once and B to be
            // added after it.
            File.WriteAllLines(renewal, new[] { Line("A", "2030-01-01", "#W1"), Line("B", "", "#W1") });

            Assert.True(RuntimeLicenseViewModel.RenewAndAddLicensesByFile(renewal, set));
            RuntimeLicenseViewModel.TriggerUIUpdates();

            Assert.Equal(new[] { Line("A", "2030-01-01", "#W1"), Line("B", "", "#W1") }, LicenseLines(set));
            Assert.Equal(new[] { "A", "B" }, RuntimeLicenseViewModel.Table.Select(m => m.LicenseName));
            RuntimeLicenseViewModel.Table.Clear();

            // an installation whose license file lists no license yet
            var empty = ReadSet(TestEnvironment.NewFolder());
            Assert.True(RuntimeLicenseViewModel.RenewAndAddLicensesByFile(renewal, empty));
            RuntimeLicenseViewModel.TriggerUIUpdates();

            Assert.Equal(new[] { Line("A", "2030-01-01", "#W1"), Line("B", "", "#W1") }, LicenseLines(empty));
            Assert.Equal(new[] { "A", "B" }, RuntimeLicenseViewModel.Table.Select(m => m.LicenseName));
            RuntimeLicenseViewModel.Table.Clear();
        }

        [Fact]
        public void BaselineRestoresTheLicenseFile()
        {
            var set = ReadSet(TestEnvironment.NewFolder(), Line("A", "", "#W1"));
            // CreateBaseline adds an entry to ApplicationState.LicenseBaselines, and the file is
            // then overwritten so that Restore has something to undo.
            RuntimeLicenseViewModel.CreateBaseline();
            File.WriteAllLines(set.LicenseFilePaths.Single(), new[] { Line("Changed", "", "#W1") });

            Assert.True(LicenseBackupManager.Restore(ApplicationState.GetInstance().LicenseBaselines.Last()));
            // One day before the latest baseline is expected to match no backup, so Restore
            // returns false and changes nothing.
            Assert.False(LicenseBackupManager.Restore(ApplicationState.GetInstance().LicenseBaselines.Last().AddDays(-1)));
            // The table is refreshed from the restored file and is expected to show A again.
            RuntimeLicenseViewModel.RefreshForRestore();

            Assert.Equal(new[] { Line("A", "", "#W1") }, LicenseLines(set));
            Assert.Equal(new[] { "A" }, RuntimeLicenseViewModel.Table.Select(m => m.LicenseName));
            // Reload reads the persisted settings back. The check below then looks for the
            // baseline in LicRestorePoints as invariant yyyy-MM-dd hh-mm-ss-tt text, which uses a
            // 12-hour clock with AM/PM.
            torneTec.SessionManagerGUI.Properties.Settings.Default.Reload();
            Assert.Contains(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-dd hh-mm-ss-tt}", ApplicationState.GetInstance().LicenseBaselines.Last()),
                torneTec.SessionManagerGUI.Properties.Settings.Default.LicRestorePoints);
            RuntimeLicenseViewModel.Table.Clear();
        }

        [Fact]
        public void AvailabilityComesFromTheLicenseType()
        {
            ReadSet(TestEnvironment.NewFolder(), Line("Node", "", "#W1234"), Line("Free", "", "#F1"));

            // Dongles are refreshed first, then availability is computed and pushed to the rows,
            // and each step depends on the one before it.
            DongleViewModel.Refresh();
            RuntimeLicenseViewModel.ComputeAvailableDongles();
            RuntimeLicenseViewModel.RefreshAvailableDongles();

            Assert.Empty(DongleViewModel.Table);
            Assert.False(DongleViewModel.IsAnyDongleConnected);
            // No dongle is connected, so the #W license is expected to be unavailable and the free
            // #F license available: No, then Yes.
            Assert.Equal(new[] { "No", "Yes" }, RuntimeLicenseViewModel.Table.Select(m => m.IsLicenseAvailable));
            RuntimeLicenseViewModel.Table.Clear();
        }
    }
}
