using System;
using System.IO;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI;

namespace InstallationManager.Tests
{
    /// <summary>
    /// Temporary folders, the installation sets of the session manager stand-in and a guard for the common
    /// application data folder the keystore and the MATLAB integration use.
    /// </summary>
    internal static class TestEnvironment
    {
        internal static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so every call gets its own
            // folder.
            string path = Path.Combine(Path.GetTempPath(), "imtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// An installation set element of the stand-in's file.
        /// </summary>
        internal static string Set(string root, string kind, string version = "1.0", string platform = "Type64Bit", bool active = false, string inner = "")
        {
            // Name is the last segment of root, and the bool is lowered because ToString gives
            // "True" or "False".
            return string.Format("<InstallationSet Root=\"{0}\" Name=\"{1}\" Kind=\"{2}\" Version=\"{3}\" Platform=\"{4}\" Active=\"{5}\" " +
                "CanActivate=\"true\" CanDeactivate=\"true\" CanRestoreToFactorySettings=\"true\" CanRemove=\"true\">{6}</InstallationSet>",
                root, Path.GetFileName(root), kind, version, platform, active.ToString().ToLowerInvariant(), inner);
        }

        internal static string LicenseFile(string path)
        {
            return string.Format("<LicenseFile Path=\"{0}\" />", path);
        }

        /// <summary>
        /// Starts the session manager stand-in on the given sets, as App does, and hands it to the application state.
        /// </summary>
        internal static InstallationSetServer StartSessionManager(string folder, params string[] sets)
        {
            string file = Path.Combine(folder, "InstallationSets.xml");
            File.WriteAllText(file, "<InstallationSets>" + string.Join("", sets) + "</InstallationSets>");
            // The variable is process-wide and must be set before Initialize, which reads the file
            // it points to.
            Environment.SetEnvironmentVariable("TORNETEC_INSTALLATION_SETS", file);
            var server = new InstallationSetServer();
            server.Initialize();
            // The state is a single shared instance, so later code in the same process sees this
            // server until another one replaces it.
            ApplicationState.GetInstance().SessionManager = server;
            return server;
        }

        /// <summary>
        /// A MATLAB installation folder.
        /// </summary>
        internal static string Matlab(string parent, string name, string version, string release, bool is64Bit)
        {
            string root = Path.Combine(parent, name);
            Directory.CreateDirectory(Path.Combine(root, "bin", is64Bit ? "win64" : "win32"));
            File.WriteAllText(Path.Combine(root, "VersionInfo.xml"),
                string.Format("<MathWorks_version_info><version>{0}</version><release>{1}</release></MathWorks_version_info>", version, release));
            return root;
        }
    }

    /// <summary>
    /// Moves the torneTec folder of the common application data folder aside and puts it back afterwards.
    /// </summary>
    internal sealed class CommonDataGuard : IDisposable
    {
        private readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torneTec");
        private readonly string backup;

        internal CommonDataGuard()
        {
            // The backup sits beside the folder, so the move stays on the same volume.
            backup = folder + ".imtest-" + Guid.NewGuid().ToString("N");
            if (Directory.Exists(folder))
            {
                Directory.Move(folder, backup);
            }
        }

        public void Dispose()
        {
            // Whatever the test wrote is removed first, because Directory.Move fails when the
            // destination exists. With no original folder there is no backup, and only the
            // deletion happens.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            if (Directory.Exists(backup))
            {
                Directory.Move(backup, folder);
            }
        }
    }
}
