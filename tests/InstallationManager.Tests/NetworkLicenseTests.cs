/*
 * Checks how NetLicenseViewModel reads network licenses from installation sets and writes a
 * license server and port to a network set's license.dat. Each fact builds sets whose license.dsp
 * holds RuntimeLicenseTests.Line entries and calls ReadToCache on the server. It then inspects
 * both the static Table and the file read back through NetLicenseFileAccessor. Because Table is
 * static, each test clears it before and after.
 */
using System.IO;
using System.Linq;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.LicenseInfoView;
using Xunit;

namespace InstallationManager.Tests
{
    public class NetworkLicenseTests
    {
        /// <summary>
        /// Creates a Common set folder with a license.dsp of the given lines and returns its set
        /// element with a LicenseFile entry for that file. The default version 1.0 applies.
        /// </summary>
        private static string SetWithLicenses(string folder, string name, params string[] lines)
        {
            string root = Path.Combine(folder, name);
            Directory.CreateDirectory(root);
            File.WriteAllLines(Path.Combine(root, "license.dsp"), lines);
            return TestEnvironment.Set(root, "Common", inner: TestEnvironment.LicenseFile(Path.Combine(root, "license.dsp")));
        }

        [Fact]
        public void ServerAndPortAreWrittenToLicenseDat()
        {
            string folder = TestEnvironment.NewFolder();
            // The net set holds an #N line and the node set a #W line. Only the first is expected
            // to be a network license with a license.dat, and the second to be read-only.
            var server = TestEnvironment.StartSessionManager(folder,
                SetWithLicenses(folder, "net", RuntimeLicenseTests.Line("A", "", "#N42")),
                SetWithLicenses(folder, "node", RuntimeLicenseTests.Line("B", "", "#W1")));
            NetLicenseViewModel.Clear();

            Assert.True(NetLicenseViewModel.ReadToCache(server));

            string licenseDat = Path.Combine(folder, "net", "license.dat");
            Assert.True(File.Exists(licenseDat));
            Assert.False(File.Exists(Path.Combine(folder, "node", "license.dat")));
            NetLicenseViewModel net = NetLicenseViewModel.Table[0], node = NetLicenseViewModel.Table[1];
            Assert.True(net.IsNetworkLicense);
            Assert.False(net.IsReadOnly);
            Assert.True(node.IsReadOnly);

            NetLicenseViewModel.UpdateNetLicViewModel(true);
            // The read-only node row is expected to have a null IsSelected after the update, so
            // only the net row is a target for the server and port below.
            Assert.Null(node.IsSelected);
            NetLicenseViewModel.SetLicServerAndPortForSelected("licsrv", "27000");

            string host, hostId, port;
            Assert.True(NetLicenseFileAccessor.Read(licenseDat, out host, out hostId, out port));
            // The host id is expected to read ANY, even though this test never supplies one.
            Assert.Equal(new[] { "licsrv", "ANY", "27000" }, new[] { host, hostId, port });
            NetLicenseViewModel.Clear();
        }

        [Fact]
        public void MalformedLicenseDatIsReplacedByAnEmptyOne()
        {
            string folder = TestEnvironment.NewFolder();
            var server = TestEnvironment.StartSessionManager(folder, SetWithLicenses(folder, "net", RuntimeLicenseTests.Line("A", "", "#N42")));
            string licenseDat = Path.Combine(folder, "net", "license.dat");
            // A SERVER line with four values after the keyword is expected to count as malformed.
            // ReadToCache should leave a license.dat with an empty server and a license.dat.bak
            // beside it.
            File.WriteAllLines(licenseDat, new[] { "SERVER a b c d" });
            NetLicenseViewModel.Clear();

            NetLicenseViewModel.ReadToCache(server);

            string host, hostId, port;
            Assert.True(NetLicenseFileAccessor.Read(licenseDat, out host, out hostId, out port));
            Assert.Equal(string.Empty, host);
            Assert.Equal(string.Empty, NetLicenseViewModel.Table.Single().LicenseServerName);
            Assert.True(File.Exists(licenseDat + ".bak"));
            NetLicenseViewModel.Clear();
        }
    }
}
