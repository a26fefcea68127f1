/*
 * Tests the installation set view models against a session manager that TestEnvironment starts
 * over a fresh folder. Each test lists installation sets by root folder, kind name and, where
 * needed, a version, an active flag or inner markup, and wraps the sets the session manager
 * reports in InstallationSetInfo. Sets are then found by the last folder name of their root
 * directory, so the keys match the folder names passed in. The tests cover category display names,
 * version and MATLAB flags per kind, the Active text, saving and loading user annotations, and the
 * product table with its extensions.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerInterfaces;
using Xunit;

namespace InstallationManager.Tests
{
    public class InstallationSetTests
    {
        /// <summary>
        /// Wraps a set in the view model the assertions read; it is passed as a method group to
        /// Select.
        /// </summary>
        private static InstallationSetInfo Info(IInstallationSet set)
        {
            return new InstallationSetInfo(set);
        }

        [Fact]
        public void KindRulesOfInstallationSetInfo()
        {
            string folder = TestEnvironment.NewFolder();
            // Seven sets of different kinds: two RcpAndHil sets on either side of 7.2, and
            // TargetLink against TL_BLOCKSET on either side of 3.3, so the version flags are
            // checked at both edges.
            var server = TestEnvironment.StartSessionManager(folder,
                TestEnvironment.Set(Path.Combine(folder, "tl"), "TargetLink", "3.2"),
                TestEnvironment.Set(Path.Combine(folder, "bs"), "TL_BLOCKSET", "3.3"),
                TestEnvironment.Set(Path.Combine(folder, "hil71"), "RcpAndHil", "7.1"),
                TestEnvironment.Set(Path.Combine(folder, "hil72"), "RcpAndHil", "7.2"),
                TestEnvironment.Set(Path.Combine(folder, "classic"), "Release", "6.5"),
                TestEnvironment.Set(Path.Combine(folder, "moc"), "ModelCompare", "2.2"),
                TestEnvironment.Set(Path.Combine(folder, "py"), "PythonExtension", "1.1"));
            // ToDictionary throws on duplicate keys, so each set needs its own folder name.
            var infos = server.InstallationSets.Select(Info).ToDictionary(i => Path.GetFileName(i.RootDirectory));

            Assert.Equal("TargetLink", infos["tl"].CategoryDisplayName);
            Assert.Equal("TargetLink Blockset Standalone", infos["bs"].CategoryDisplayName);
            Assert.Equal("RCP & HIL", infos["hil71"].CategoryDisplayName);
            Assert.Equal("torneTec Release", infos["classic"].CategoryDisplayName);
            Assert.Equal("Model Compare", infos["moc"].CategoryDisplayName);

            // hil71 counts as below 7.2 and hil72 as at least 7.2. The Release set at 6.5 is also
            // expected to count as RCP & HIL below 7.2. TargetLink 3.2 counts as below 3.3, but
            // the 3.3 blockset does not.
            Assert.True(infos["hil71"].IsRCPAndHILLess72);
            Assert.False(infos["hil72"].IsRCPAndHILLess72);
            Assert.True(infos["hil72"].IsRCPAndHILGreaterEqual72);
            Assert.True(infos["classic"].IsRCPAndHILLess72);
            Assert.True(infos["tl"].IsTLLess33);
            Assert.False(infos["bs"].IsTLLess33);

            // Only the RCP & HIL set at 7.2 and the Model Compare set are expected to have a
            // preferred MATLAB; the older RCP & HIL set, the Python extension and TargetLink are
            // not.
            Assert.False(infos["hil71"].HasPreferredMatlab);
            Assert.True(infos["hil72"].HasPreferredMatlab);
            Assert.True(infos["moc"].HasPreferredMatlab);
            Assert.False(infos["py"].HasPreferredMatlab);
            Assert.False(infos["tl"].HasPreferredMatlab);
        }

        [Fact]
        public void ActiveTextFollowsTheInstallationSet()
        {
            string folder = TestEnvironment.NewFolder();
            // The Common and Application sets give the active flag explicitly. The TargetLink set
            // gives none and is still expected to show "yes", and the TORNETEC_CLASSIC set is
            // expected to show that the information is not available.
            var server = TestEnvironment.StartSessionManager(folder,
                TestEnvironment.Set(Path.Combine(folder, "common"), "Common", active: true),
                TestEnvironment.Set(Path.Combine(folder, "app"), "Application", active: false),
                TestEnvironment.Set(Path.Combine(folder, "tl"), "TargetLink", "3.4"),
                TestEnvironment.Set(Path.Combine(folder, "proto"), "TORNETEC_CLASSIC"));
            var infos = server.InstallationSets.Select(Info).ToDictionary(i => Path.GetFileName(i.RootDirectory));

            Assert.Equal("yes", infos["common"].Active);
            Assert.Equal("no", infos["app"].Active);
            Assert.Equal("yes", infos["tl"].Active);
            Assert.Equal("information not available", infos["proto"].Active);
        }

        [Fact]
        public void AnnotationsAreSavedAndLoadedPerSet()
        {
            string folder = TestEnvironment.NewFolder();
            var server = TestEnvironment.StartSessionManager(folder,
                TestEnvironment.Set(Path.Combine(folder, "one"), "Common"),
                TestEnvironment.Set(Path.Combine(folder, "two"), "Development"));
            // The annotations are set on the view models only; nothing reaches disk until
            // SaveUserAnnotations runs.
            var written = new ObservableCollection<InstallationSetInfo>(server.InstallationSets.Select(Info));
            written[0].Annotation = "first note";
            written[1].Annotation = "second note";
            DirectoryInfo appData;
            // The annotation file lies in the application data folder of ApplicationState, so the
            // test builds its path there to delete it afterwards.
            Assert.True(ApplicationState.GetInstance().TryGetAppDataPath(out appData));
            string file = Path.Combine(appData.FullName, "InstallationSetUserAnnotation.xml");
            try
            {
                InstallationSetUserAnnotation.SaveUserAnnotations(written);

                // Reading into a reversed list shows that annotations are matched to each set
                // rather than by position: the first entry is now the second set and must get
                // "second note".
                var read = new ObservableCollection<InstallationSetInfo>(server.InstallationSets.Select(Info).Reverse());
                InstallationSetUserAnnotation.LoadUserAnnotations(read);

                Assert.Equal("second note", read[0].Annotation);
                Assert.Equal("first note", read[1].Annotation);
            }
            finally
            {
                // Deleting in finally keeps a failed assertion from leaving annotations behind for
                // later tests.
                File.Delete(file);
            }
        }

        [Fact]
        public void ProductsWithExtensions()
        {
            string folder = TestEnvironment.NewFolder();
            // One RcpAndHil set whose inner markup declares two products: RTI with a Hotfix and a
            // ServicePack extension, and ControlDesk with none.
            var server = TestEnvironment.StartSessionManager(folder,
                TestEnvironment.Set(Path.Combine(folder, "rcp"), "RcpAndHil", "7.4", inner:
                    "<Product UniqueName=\"rti\" Name=\"RTI\" Version=\"7.4\"><Extension IssueId=\"HF-1\" Kind=\"Hotfix\" Version=\"7.4.1\" />" +
                    "<Extension IssueId=\"SP-1\" Kind=\"ServicePack\" Version=\"7.4.2\" /></Product>" +
                    "<Product UniqueName=\"cd\" Name=\"ControlDesk\" Version=\"5.1\" />"));

            // ReInit fills the static product table from the set's products; the table is shared
            // between tests, so the test clears it at the end.
            ProductViewModel.ReInit(Info(server.InstallationSets.Single()));

            Assert.Equal(new[] { "RTI", "ControlDesk" }, ProductViewModel.Table.Select(p => p.DisplayName));
            // Extension kinds appear as display texts, so ServicePack becomes "Service Pack".
            Assert.Equal(new[] { "Hotfix", "Service Pack" }, ProductViewModel.Table[0].Extensions.Select(e => e.Kind));
            Assert.Equal("HF-1", ProductViewModel.Table[0].Extensions[0].IssueId);
            Assert.False(ProductViewModel.Table[1].HasExtensions);
            ProductViewModel.Clear();
        }
    }
}
