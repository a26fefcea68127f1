/*
 * Exercises the MATLAB side of the installation manager through three xUnit facts that build
 * folders and installation sets with TestEnvironment and then check the saved or displayed state.
 * The first registers integrations in the common data folder under a CommonDataGuard and reads
 * them back through a fresh IMatlabIntegrationInfo to see what PreferredMatlabHandler persisted.
 * The second writes config files into a classic set's Matlab\Local folder and re-runs Initialize
 * so IsChecked follows those files. The third checks the UI texts MatlabInstallationInfo derives
 * from MATLAB folders with and without the hook.
 */
using System.IO;
using System.Linq;
using torneTec.Common.Matlab;
using torneTec.SessionManager.Logging;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.MatlabInstallationsView;
using torneTec.SessionManagerGUI.SessionManagerView;
using Xunit;

namespace InstallationManager.Tests
{
    public class MatlabTests
    {
        [Fact]
        public void PreferredMatlabIsTheHighestValidVersion()
        {
            // The guard moves the common application data torneTec folder aside, so the
            // integration settings saved below start from nothing. On dispose it deletes what the
            // test wrote and moves the old folder back.
            using (new CommonDataGuard())
            {
                string folder = TestEnvironment.NewFolder();
                string setRoot = Path.Combine(folder, "rcp");
                // Only one set is registered here, which is what lets
                // server.InstallationSets.Single() succeed further down.
                var server = TestEnvironment.StartSessionManager(folder, TestEnvironment.Set(setRoot, "RcpAndHil", "7.4"));
                string older = TestEnvironment.Matlab(folder, "R2018b", "9.5.0.944444", "R2018b", true);
                string newer = TestEnvironment.Matlab(folder, "R2021a", "9.10.0.1602886", "R2021a", true);
                // This is only a path and no folder is created, so the integration below points at
                // a MATLAB installation that does not exist.
                string gone = Path.Combine(folder, "R2022a");
                InstallServiceProvider provider = ApplicationState.GetInstance().MatlabServiceProvider;
                IMatlabIntegrationInfo integration = provider.CreateMatlabIntegrationInfo();
                integration.Initialize();
                integration.SetIntegrated(setRoot, older);
                integration.SetIntegrated(setRoot, newer);
                integration.SetIntegrated(setRoot, gone);
                // The missing installation is made preferred, so the handler has to replace it.
                // The test expects R2021a (9.10) over R2018b (9.5), which a plain string
                // comparison of the versions would order the other way.
                integration.SetPreferredMatlabInstallation(setRoot, gone);
                integration.SaveChanges();
                // The handler works from ApplicationState's installation set list, so the list is
                // emptied and filled with just this set. It is cleared again at the end so later
                // tests do not inherit it.
                ApplicationState.GetInstance().InstallationSetInfos.Clear();
                ApplicationState.GetInstance().InstallationSetInfos.Add(new InstallationSetInfo(server.InstallationSets.Single()));

                new PreferredMatlabHandler(integration).ReInitializePreferredMatlab();

                // A second instance filled by Initialize shows what SaveChanges and the handler
                // persisted, not what the first object holds in memory.
                IMatlabIntegrationInfo saved = provider.CreateMatlabIntegrationInfo();
                saved.Initialize();
                Assert.Equal(newer, saved.GetPreferredMatlabInstallation(setRoot));
                // The missing installation is expected to be dropped from the integration, while
                // the older valid one stays integrated.
                Assert.False(saved.IsIntegrated(setRoot, gone));
                Assert.True(saved.IsIntegrated(setRoot, older));
                ApplicationState.GetInstance().InstallationSetInfos.Clear();
            }
        }

        [Fact]
        public void ClassicIntegrationStateComesFromTheConfigFiles()
        {
            string folder = TestEnvironment.NewFolder();
            string classicRoot = Path.Combine(folder, "classic");
            string tlRoot = Path.Combine(folder, "tl");
            // The sets are listed in this order, so sets[0] is the classic set, sets[1] TargetLink
            // 3.2, sets[2] ModelCompare 2.1 and sets[3] SystemDesk.
            var server = TestEnvironment.StartSessionManager(folder,
                TestEnvironment.Set(classicRoot, "torneTec", "6.5"),
                TestEnvironment.Set(tlRoot, "TargetLink", "3.2"),
                TestEnvironment.Set(Path.Combine(folder, "moc"), "ModelCompare", "2.1"),
                TestEnvironment.Set(Path.Combine(folder, "sd"), "SystemDesk", "3.0"));
            var sets = server.InstallationSets.ToList();
            // The path is joined with a backslash and the folder does not exist yet, which is the
            // state the next assertions need.
            string config = classicRoot + "\\Matlab\\Local";

            // without its config folder the classic installation cannot be modified, and the log says why
            Assert.False(new TlTornetecClassicIntegrator(sets[0], new InstallationSetInfo(sets[1])).CanModifyTornetecClassicAccordingly());
            Assert.False(new MocTornetecClassicIntegrator(sets[0], new InstallationSetInfo(sets[2])).CanModifyTornetecClassicAccordingly());
            string reason = string.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_FolderDoesNotExist, config);
            // Splitting on the message gives one more piece than there are matches, so 3 pieces
            // means the log file is expected to hold the reason exactly twice, once for each
            // integrator above.
            Assert.Equal(3, File.ReadAllText(LogItemServer.GetInstance().LogFilePath).Split(reason).Length);
            Directory.CreateDirectory(config);

            var tl = new TornetecClassicInfo(sets[0], new InstallationSetInfo(sets[1]));
            var moc = new TornetecClassicInfo(sets[0], new InstallationSetInfo(sets[2]));
            tl.Initialize();
            moc.Initialize();
            Assert.False(tl.IsChecked);
            Assert.False(moc.IsChecked);

            // The file names carry each set's version with an underscore, so 3.2 becomes 3_2 and
            // 2.1 becomes 2_1, matching the sets registered above.
            File.WriteAllText(config + "\\tl_3_2_config.m", "");
            File.WriteAllText(config + "\\dsdd_3_2_config.m", "");
            // This root file names the TargetLink set's own root, and with it in place tl is
            // expected to count as checked.
            File.WriteAllText(config + "\\tl_3_2_InstallationSetRoot.txt", tlRoot);
            File.WriteAllText(config + "\\mdlcomp_2_1_config.m", "");
            File.WriteAllText(config + "\\ml_2_2_config.m", "");
            tl.Initialize();
            moc.Initialize();
            Assert.True(tl.IsChecked);
            Assert.True(moc.IsChecked);

            // The same file now names the classic root instead, and tl is expected to be
            // unchecked. The file content decides the state, not just whether the file exists.
            File.WriteAllText(config + "\\tl_3_2_InstallationSetRoot.txt", classicRoot);
            tl.Initialize();
            Assert.False(tl.IsChecked);

            // A SystemDesk set is expected to be rejected by the constructor with
            // ArgumentException.
            Assert.Throws<System.ArgumentException>(() => new TornetecClassicInfo(sets[0], new InstallationSetInfo(sets[3])));
        }

        [Fact]
        public void MatlabInstallationShowsItsHookState()
        {
            string folder = TestEnvironment.NewFolder();
            InstallServiceProvider provider = ApplicationState.GetInstance().MatlabServiceProvider;
            // The 64-bit folder gets bin\win64 and the other gets bin\win32, and BitVersion is
            // expected to follow that folder.
            IInstallService withHook = provider.CreateInstallService(TestEnvironment.Matlab(folder, "a", "9.5.0.1", "R2018b", true));
            IInstallService withoutHook = provider.CreateInstallService(TestEnvironment.Matlab(folder, "b", "7.14.0.739", "R2012a", false));
            // Only withHook gets the hook before the UI state is read, so the two instances are
            // expected to show opposite integration texts.
            withHook.AddDsMatlabHook();

            var hooked = new MatlabInstallationInfo(withHook);
            var plain = new MatlabInstallationInfo(withoutHook);
            hooked.InitializeUIState();
            plain.InitializeUIState();

            Assert.Equal("R2018b", hooked.Release);
            Assert.Equal("9.5", hooked.MatlabVersion);
            Assert.Equal("64 Bit", hooked.BitVersion);
            Assert.Equal("32 Bit", plain.BitVersion);
            Assert.Equal("torneTec integration installed", hooked.IntegrationStatus);
            Assert.Equal("Remove Integration", hooked.ActionText);
            Assert.Equal("torneTec integration not installed", plain.IntegrationStatus);
            Assert.Equal("Install Integration", plain.ActionText);
        }
    }
}
