// Stand-in for torneTec.Common.Matlab, the MATLAB integration library of torneTec (not part of this repository).
// A MATLAB installation is a folder with bin/ and VersionInfo.xml (version, release); it is 64 bit when bin/win64
// exists. The torneTec hook is a file written into and removed from toolbox/local. Known installations,
// integrations (installation set - MATLAB) and preferred choices persist in one XML file under the common
// application data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace torneTec.Common.Matlab
{
    public enum MatlabPlatformFilter
    {
        All
    }

    /// <summary>
    /// A MATLAB installation.
    /// </summary>
    public interface IInstallService
    {
        string MatlabRootFullPath { get; }
        string MatlabRelease { get; }
        string MatlabVersionShort { get; }
        bool IsNative64Bit { get; }
        bool IsDSMatlabHookInstalled { get; }
        bool CanAddDsMatlabHook { get; }
        bool CanRemoveDsMatlabHook { get; }
        bool VerifyMatlabInstallation();
        void AddDsMatlabHook();
        void RemoveDsMatlabHook();
    }

    /// <summary>
    /// The known MATLAB installations and which installation sets they are integrated with.
    /// </summary>
    public interface IMatlabIntegrationInfo
    {
        void Initialize();
        void SaveChanges();
        IList<string> GetMatlabInstallations(MatlabPlatformFilter filter);
        void AddMatlabInstallation(string matlabRoot);
        void RemoveMatlabInstallation(string matlabRoot);
        IList<string> GetAssociatedMatlabInstallations(string installationSetRoot);
        IList<string> GetAssociatedInstallationsSets(string matlabRoot);
        bool IsIntegrated(string installationSetRoot, string matlabRoot);
        void SetIntegrated(string installationSetRoot, string matlabRoot);
        void ClearIntegrated(string installationSetRoot, string matlabRoot);
        string GetPreferredMatlabInstallation(string installationSetRoot);
        void SetPreferredMatlabInstallation(string installationSetRoot, string matlabRoot);
        bool IsPreferredMatlabInstallation(string installationSetRoot, string matlabRoot);
    }

    /// <summary>
    /// Questions about MATLAB versions and installations.
    /// </summary>
    public interface IMatlabQuery
    {
        bool IsValidVersion(string version);
        bool AreVersionsEqual(string source, string destination);
        bool IsSourceVersionGreaterDestinationVersion(string source, string destination);
        bool GetMatlabInstallationForClassicTornetecInstallation(string tornetecRoot, out string matlabRoot);
    }

    /// <summary>
    /// Creates the MATLAB services.
    /// </summary>
    public class InstallServiceProvider
    {
        public InstallService CreateInstallService(string matlabRoot)
        {
            return new InstallService(matlabRoot);
        }

        public IMatlabIntegrationInfo CreateMatlabIntegrationInfo()
        {
            return new MatlabIntegrationInfo();
        }

        public IMatlabQuery CreateMatlabQuery()
        {
            return new MatlabQuery();
        }
    }

    /// <summary>
    /// A MATLAB installation folder.
    /// </summary>
    public class InstallService : IInstallService
    {
        internal const string HookFileName = "tornetec_matlabhook.m";

        private readonly string root;

        public InstallService(string matlabRoot)
        {
            root = matlabRoot;
        }

        public string MatlabRootFullPath
        {
            get { return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); }
        }

        public string MatlabRelease
        {
            get { return ReadVersionInfo("release"); }
        }

        /// <summary>
        /// The first two parts of the version, e.g. 9.5.
        /// </summary>
        public string MatlabVersionShort
        {
            get
            {
                string version = ReadVersionInfo("version");
                return version == null ? null : string.Join(".", version.Split('.').Take(2));
            }
        }

        public bool IsNative64Bit
        {
            get { return Directory.Exists(Path.Combine(root, "bin", "win64")); }
        }

        public bool IsDSMatlabHookInstalled
        {
            get { return File.Exists(HookPath); }
        }

        public bool CanAddDsMatlabHook
        {
            get { return VerifyMatlabInstallation(); }
        }

        public bool CanRemoveDsMatlabHook
        {
            get { return IsDSMatlabHookInstalled; }
        }

        private string HookPath
        {
            get { return Path.Combine(root, "toolbox", "local", HookFileName); }
        }

        /// <summary>
        /// A MATLAB installation has bin/ and a VersionInfo.xml naming its version and release.
        /// </summary>
        public bool VerifyMatlabInstallation()
        {
            return Directory.Exists(Path.Combine(root, "bin"))
                && new MatlabQuery().IsValidVersion(ReadVersionInfo("version"))
                && !string.IsNullOrEmpty(ReadVersionInfo("release"));
        }

        public void AddDsMatlabHook()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HookPath));
            File.WriteAllText(HookPath, "% torneTec MATLAB hook: starts the torneTec installation set integrated with this MATLAB." + Environment.NewLine);
        }

        public void RemoveDsMatlabHook()
        {
            File.Delete(HookPath);
        }

        private string ReadVersionInfo(string name)
        {
            try
            {
                XElement element = XDocument.Load(Path.Combine(root, "VersionInfo.xml")).Root.Element(name);
                return element == null ? null : element.Value.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Version strings compare numerically, part by part.
    /// </summary>
    internal class MatlabQuery : IMatlabQuery
    {
        public bool IsValidVersion(string version)
        {
            int part;
            return !string.IsNullOrWhiteSpace(version) && version.Split('.').All(p => int.TryParse(p, out part));
        }

        public bool AreVersionsEqual(string source, string destination)
        {
            return CompareVersions(source, destination) == 0;
        }

        public bool IsSourceVersionGreaterDestinationVersion(string source, string destination)
        {
            return CompareVersions(source, destination) > 0;
        }

        /// <summary>
        /// The classic torneTec installation uses the MATLAB it is integrated with.
        /// </summary>
        public bool GetMatlabInstallationForClassicTornetecInstallation(string tornetecRoot, out string matlabRoot)
        {
            var info = new MatlabIntegrationInfo();
            info.Initialize();
            matlabRoot = info.GetAssociatedMatlabInstallations(tornetecRoot).FirstOrDefault();
            return matlabRoot != null;
        }

        public static int CompareVersions(string source, string destination)
        {
            if (!new MatlabQuery().IsValidVersion(source) || !new MatlabQuery().IsValidVersion(destination))
            {
                throw new FormatException(string.Format("Invalid MATLAB version: '{0}' '{1}'", source, destination));
            }
            int[] a = source.Split('.').Select(int.Parse).ToArray();
            int[] b = destination.Split('.').Select(int.Parse).ToArray();
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int compare = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
                if (compare != 0)
                {
                    return compare;
                }
            }
            return 0;
        }
    }

    /// <summary>
    /// The MATLAB integration data, kept in MatlabIntegration.xml under the common application data folder.
    /// </summary>
    internal class MatlabIntegrationInfo : IMatlabIntegrationInfo
    {
        private XDocument document;

        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "torneTec", "InstallationManager", "MatlabIntegration.xml");
            }
        }

        public void Initialize()
        {
            document = File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("MatlabIntegration"));
        }

        public void SaveChanges()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            document.Save(FilePath);
        }

        public IList<string> GetMatlabInstallations(MatlabPlatformFilter filter)
        {
            return Elements("Matlab").Select(e => (string)e.Attribute("Root")).ToList();
        }

        public void AddMatlabInstallation(string matlabRoot)
        {
            if (!Elements("Matlab").Any(e => Same((string)e.Attribute("Root"), matlabRoot)))
            {
                document.Root.Add(new XElement("Matlab", new XAttribute("Root", matlabRoot)));
            }
        }

        public void RemoveMatlabInstallation(string matlabRoot)
        {
            Elements("Matlab").Where(e => Same((string)e.Attribute("Root"), matlabRoot)).Remove();
            Elements("Integration").Where(e => Same((string)e.Attribute("Matlab"), matlabRoot)).Remove();
            Elements("Preferred").Where(e => Same((string)e.Attribute("Matlab"), matlabRoot)).Remove();
        }

        public IList<string> GetAssociatedMatlabInstallations(string installationSetRoot)
        {
            return Elements("Integration").Where(e => Same((string)e.Attribute("InstallationSet"), installationSetRoot))
                .Select(e => (string)e.Attribute("Matlab")).ToList();
        }

        public IList<string> GetAssociatedInstallationsSets(string matlabRoot)
        {
            return Elements("Integration").Where(e => Same((string)e.Attribute("Matlab"), matlabRoot))
                .Select(e => (string)e.Attribute("InstallationSet")).ToList();
        }

        public bool IsIntegrated(string installationSetRoot, string matlabRoot)
        {
            return Find("Integration", installationSetRoot, matlabRoot).Any();
        }

        public void SetIntegrated(string installationSetRoot, string matlabRoot)
        {
            if (!IsIntegrated(installationSetRoot, matlabRoot))
            {
                document.Root.Add(new XElement("Integration",
                    new XAttribute("InstallationSet", installationSetRoot), new XAttribute("Matlab", matlabRoot)));
            }
        }

        /// <summary>
        /// Ends the integration; a MATLAB that is no longer integrated is no longer preferred either.
        /// </summary>
        public void ClearIntegrated(string installationSetRoot, string matlabRoot)
        {
            Find("Integration", installationSetRoot, matlabRoot).Remove();
            Find("Preferred", installationSetRoot, matlabRoot).Remove();
        }

        public string GetPreferredMatlabInstallation(string installationSetRoot)
        {
            return Elements("Preferred").Where(e => Same((string)e.Attribute("InstallationSet"), installationSetRoot))
                .Select(e => (string)e.Attribute("Matlab")).FirstOrDefault();
        }

        public void SetPreferredMatlabInstallation(string installationSetRoot, string matlabRoot)
        {
            Elements("Preferred").Where(e => Same((string)e.Attribute("InstallationSet"), installationSetRoot)).Remove();
            document.Root.Add(new XElement("Preferred",
                new XAttribute("InstallationSet", installationSetRoot), new XAttribute("Matlab", matlabRoot)));
        }

        public bool IsPreferredMatlabInstallation(string installationSetRoot, string matlabRoot)
        {
            return Find("Preferred", installationSetRoot, matlabRoot).Any();
        }

        private IEnumerable<XElement> Elements(string name)
        {
            return document.Root.Elements(name).ToList();
        }

        private IEnumerable<XElement> Find(string name, string installationSetRoot, string matlabRoot)
        {
            return Elements(name).Where(e => Same((string)e.Attribute("InstallationSet"), installationSetRoot)
                && Same((string)e.Attribute("Matlab"), matlabRoot)).ToList();
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a == null ? null : a.TrimEnd('\\', '/'), b == null ? null : b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
