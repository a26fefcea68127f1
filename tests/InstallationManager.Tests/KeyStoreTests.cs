/*
 * Tests the license keystore and the view models built on it, each inside a CommonDataGuard and
 * starting from an emptied keystore. Each test writes key files and runtime license files (lines
 * from RuntimeLicenseTests.Line) into a fresh folder and sometimes zips a folder with FastZip. It
 * adds the files with KeyStore.Add and checks the result either directly or after
 * ReadKeystoreToCache reloads the keystore from disk. KeyStore and the view model tables are
 * static, so every test clears them at its end, and the assembly runs its tests one at a time.
 * Covered are analysis and deduplication of added files, annotations, an import that replaces the
 * keystore, filling the key and license tables from key disks, and renewing installed licenses
 * from the keystore.
 */
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using Xunit;

namespace InstallationManager.Tests
{
    public class KeyStoreTests
    {
        /// <summary>
        /// Set after the first initialisation; it is static so that it lasts across the test class
        /// instances xUnit creates for each test.
        /// </summary>
        private static bool initialized;

        /// <summary>
        /// Initializes the keystore once, as App does, on a session manager without installation sets,
        /// and empties it.
        /// </summary>
        private static KeyStore EmptyKeyStore()
        {
            KeyStore keyStore = KeyStore.GetInstance();
            if (!initialized)
            {
                TestEnvironment.StartSessionManager(TestEnvironment.NewFolder());
                Assert.True(keyStore.Initialize());
                // Initialize may return before Initialized turns true, so this polls up to 100
                // times at 50 ms each, about five seconds, then waits another 200 ms.
                for (int i = 0; i < 100 && !keyStore.Initialized; i++)
                {
                    Thread.Sleep(50);
                }
                Thread.Sleep(200);
                initialized = true;
            }
            // Clearing both the keystore and the key disk table on every call gives each test an
            // empty start, even though an earlier test set up the singleton.
            keyStore.Clear();
            KeyDiskViewModel.Table.Clear();
            return keyStore;
        }

        /// <summary>
        /// Creates the folder if needed, writes each argument as one line and returns the full
        /// path, which is what KeyStore.Add takes.
        /// </summary>
        private static string Write(string folder, string name, params string[] lines)
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name);
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void FilesAreAddedAnalysedAndDeduplicated()
        {
            using (new CommonDataGuard())
            {
                KeyStore keyStore = EmptyKeyStore();
                string folder = TestEnvironment.NewFolder();
                // A runtime license file; a zip holding a key file and a second runtime license;
                // and a key file whose only line is not a key.
                string license = Write(Path.Combine(folder, "a"), "license.dsp", RuntimeLicenseTests.Line("A", "", "#W1"));
                Write(Path.Combine(folder, "zip"), "keys.dsp", "TL_BASE,3.4,7.4,1425");
                Write(Path.Combine(folder, "zip"), "license.dsp", RuntimeLicenseTests.Line("B", "", "#W2"));
                string zip = Path.Combine(folder, "disk.zip");
                new FastZip().CreateZip(zip, Path.Combine(folder, "zip"), false, null);
                string broken = Write(Path.Combine(folder, "b"), "keys.dsp", "not a key");

                bool duplicate;
                // Add returns the id of the item and reports through duplicate whether this
                // content was already stored.
                string licenseId = keyStore.Add(license, out duplicate);
                Assert.False(duplicate);
                string zipId = keyStore.Add(zip, out duplicate);
                // A copy of the license in another folder with the same line is reported as a
                // duplicate and gets the id of the first file, so the keystore does not grow.
                string copyId = keyStore.Add(Write(Path.Combine(folder, "c"), "license.dsp", RuntimeLicenseTests.Line("A", "", "#W1")), out duplicate);
                Assert.True(duplicate);
                Assert.Equal(licenseId, copyId);
                // The broken file still gets an id and an item, only marked invalid, whereas a
                // path that does not exist yields null.
                string brokenId = keyStore.Add(broken, out duplicate);
                Assert.Null(keyStore.Add(Path.Combine(folder, "gone", "license.dsp"), out duplicate));

                Assert.Equal(FileKind.RuntimeFile, keyStore.GetById(licenseId).Kind);
                KeyStoreItem zipItem = keyStore.GetById(zipId);
                Assert.Equal(FileKind.ZipFile, zipItem.Kind);
                // A zip becomes one item whose children are the files inside it, each analysed by
                // kind; sorting the kinds makes the check independent of the order in the archive.
                Assert.Equal(new[] { FileKind.RuntimeFile, FileKind.KeyFile }, zipItem.Children.Select(c => c.Kind).OrderBy(k => k));
                Assert.True(zipItem.Children.All(c => c.Valid));
                Assert.False(keyStore.GetById(brokenId).Valid);
                // Three items remain: the license, the zip and the broken file; the duplicate adds
                // none.
                Assert.Equal(3, keyStore.Items.Count);

                // After reloading from disk the same three ids must come back, so ids survive the
                // reload.
                Assert.True(keyStore.ReadKeystoreToCache());
                Assert.Equal(new[] { brokenId, licenseId, zipId }.OrderBy(i => i), keyStore.Items.Select(i => i.Uuid).OrderBy(i => i));
                keyStore.Clear();
            }
        }

        [Fact]
        public void AnnotationsOfSelectedItemsAndOfZipContentLast()
        {
            using (new CommonDataGuard())
            {
                KeyStore keyStore = EmptyKeyStore();
                string folder = TestEnvironment.NewFolder();
                bool duplicate;
                string keys = keyStore.Add(Write(Path.Combine(folder, "k"), "keys.dsp", "TL_BASE,3.4,7.4,1425"), out duplicate);
                Write(Path.Combine(folder, "zip"), "license.dsp", RuntimeLicenseTests.Line("A", "", "#W1"));
                string zipFile = Path.Combine(folder, "disk.zip");
                new FastZip().CreateZip(zipFile, Path.Combine(folder, "zip"), false, null);
                string zip = keyStore.Add(zipFile, out duplicate);
                // Both items go into the static key disk table; the zip's single child appears
                // there as its own row with HasParent set.
                KeyDiskViewModel.Add(keyStore.GetById(keys));
                KeyDiskViewModel.Add(keyStore.GetById(zip));

                KeyDiskViewModel.Table.Single(k => k.Item.Uuid == keys).IsSelected = true;
                // Only the selected row, the key file, gets this annotation.
                KeyDiskViewModel.SetAnnotationForSelected("applied");
                KeyDiskViewModel child = KeyDiskViewModel.Table.Single(k => k.HasParent);
                child.Annotation = "edited";
                // The child row's edit is written by SaveChangesToDisk; the reload below checks
                // that it reached the child inside the zip item and that the zip kept its kind.
                child.SaveChangesToDisk();

                Assert.True(keyStore.ReadKeystoreToCache());
                Assert.Equal("applied", keyStore.GetById(keys).Annotation);
                Assert.Equal("edited", keyStore.GetById(zip).Children.Single().Annotation);
                Assert.Equal(FileKind.ZipFile, keyStore.GetById(zip).Kind);
                KeyDiskViewModel.Table.Clear();
                keyStore.Clear();
            }
        }

        [Fact]
        public void ImportReplacesTheKeystore()
        {
            using (new CommonDataGuard())
            {
                KeyStore keyStore = EmptyKeyStore();
                string folder = TestEnvironment.NewFolder();
                bool duplicate;
                string kept = keyStore.Add(Write(Path.Combine(folder, "a"), "license.dsp", RuntimeLicenseTests.Line("A", "", "#W1")), out duplicate);
                string exported = Path.Combine(folder, "export.keystore");
                // Exports by zipping the keystore root folder, subfolders included, while it holds
                // only the first license.
                new FastZip().CreateZip(exported, keyStore.KeyStoreRoot.FullName, true, null);
                // This second license is added after the export, so the import has to drop it.
                keyStore.Add(Write(Path.Combine(folder, "b"), "license.dsp", RuntimeLicenseTests.Line("B", "", "#W1")), out duplicate);

                // The import replaces the whole keystore with the exported content, so after the
                // reload only the first id remains.
                Assert.True(keyStore.ImportReplaceKeyStore(exported));
                Assert.True(keyStore.ReadKeystoreToCache());

                Assert.Equal(new[] { kept }, keyStore.Items.Select(i => i.Uuid));
                keyStore.Clear();
            }
        }

        [Fact]
        public void SelectingKeyDisksFillsKeysAndAutoSelectsLicenses()
        {
            using (new CommonDataGuard())
            {
                KeyStore keyStore = EmptyKeyStore();
                // The releases accessor is initialised before the key disks are analysed; the test
                // then expects a CD name for the first key.
                ReleasesAccessor.GetInstance().Initialize();
                string folder = TestEnvironment.NewFolder();
                bool duplicate;
                // A key file with two key lines, and a license file with four lines: three named A
                // and one named Old.
                string keys = keyStore.Add(Write(Path.Combine(folder, "k"), "keys.dsp", "TL_BASE,3.4,7.4,1425", "RTI,7.4,7.4,1425"), out duplicate);
                string licenses = keyStore.Add(Write(Path.Combine(folder, "l"), "license.dsp",
                    RuntimeLicenseTests.Line("A", "2030-01-01", "#W1"),
                    RuntimeLicenseTests.Line("A", "2032-01-01", "#W1"),
                    RuntimeLicenseTests.Line("A", "2031-01-01", "#W2"),
                    RuntimeLicenseTests.Line("Old", "2001-01-01", "#W1")), out duplicate);
                KeyDiskViewModel.Add(keyStore.GetById(keys));
                KeyDiskViewModel.Add(keyStore.GetById(licenses));
                // Empties the key and license tables so that only what UpdateKeyDiskViewModel
                // fills is counted.
                InstallationKeyInfo.Clear();
                RuntimeLicenseInfo.Clear();

                // Passing true fills the key table in file order and the license table with one
                // row per license line from both key disks; passing false further down empties
                // both tables.
                KeyDiskViewModel.UpdateKeyDiskViewModel(true);

                Assert.Equal(new[] { "TL_BASE", "RTI" }, InstallationKeyInfo.Table.Select(k => k.KeyName));
                Assert.Equal("torneTec Release 2013-A", InstallationKeyInfo.Table[0].CDName);
                Assert.Equal(4, RuntimeLicenseInfo.Table.Count);
                // All four license lines are listed, but only two are auto-selected: the latest of
                // the A lines sharing the same third argument, and the single A line with the
                // other third argument. The earlier A line and the Old line stay unselected.
                Assert.Equal(new[] { "2032-01-01", "2031-01-01" },
                    RuntimeLicenseInfo.Table.Where(l => l.IsSelected).Select(l => l.ExpirationDate));

                KeyDiskViewModel.UpdateKeyDiskViewModel(false);
                Assert.Empty(InstallationKeyInfo.Table);
                Assert.Empty(RuntimeLicenseInfo.Table);
                KeyDiskViewModel.Table.Clear();
                keyStore.Clear();
            }
        }

        [Fact]
        public void RenewByKeystoreUsesItsRuntimeLicenseFiles()
        {
            using (new CommonDataGuard())
            {
                KeyStore keyStore = EmptyKeyStore();
                string folder = TestEnvironment.NewFolder();
                string root = Path.Combine(folder, "set");
                // The installed license, written into the root folder of a Common set and
                // registered as that set's license file.
                string installed = Write(root, "license.dsp", RuntimeLicenseTests.Line("A", "2028-01-01", "#W1"));
                var server = TestEnvironment.StartSessionManager(folder,
                    TestEnvironment.Set(root, "Common", inner: TestEnvironment.LicenseFile(installed)));
                RuntimeLicenseViewModel.Table.Clear();
                // Reads the licenses installed in the session manager's sets into the static table
                // the renewal works on.
                RuntimeLicenseViewModel.ReadToCache(server);
                bool duplicate;
                // The keystore gets a license with the same name and third argument as the
                // installed one but a later expiration.
                keyStore.Add(Write(Path.Combine(folder, "new"), "license.dsp", RuntimeLicenseTests.Line("A", "2031-01-01", "#W1")), out duplicate);

                // Renewal is expected to overwrite the installed file so that it holds only the
                // keystore's newer line.
                Assert.True(RuntimeLicenseViewModel.RenewLicensesByKeyStore());

                Assert.Equal(new[] { RuntimeLicenseTests.Line("A", "2031-01-01", "#W1") }, File.ReadAllLines(installed));
                RuntimeLicenseViewModel.TriggerUIUpdates();
                RuntimeLicenseViewModel.Table.Clear();
                keyStore.Clear();
            }
        }
    }
}
