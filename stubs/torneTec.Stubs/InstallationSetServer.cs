// Stand-in for torneTec.SessionManager.InstallationSetServer, the installation service of the torneTec session
// manager (a host program, not part of this repository). It reads the installation sets of this computer from an
// XML file: the path in the environment variable TORNETEC_INSTALLATION_SETS, else InstallationSets.xml beside the
// program. Activate, Deactivate, RestoreToFactorySettings and Remove change that state and write the file back.
// Dongles are license hardware: this stand-in finds none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;

namespace torneTec.SessionManager
{
    /// <summary>
    /// The session manager of this computer, read from the installation sets file.
    /// </summary>
    public class InstallationSetServer : ISessionManager
    {
        private XDocument document;
        private List<InstallationSet> installationSets = new List<InstallationSet>();
        private List<IDongle> dongles = new List<IDongle>();

        /// <summary>
        /// The installation sets file this server reads and writes.
        /// </summary>
        public string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("TORNETEC_INSTALLATION_SETS");
                return string.IsNullOrEmpty(path) ? Path.Combine(AppContext.BaseDirectory, "InstallationSets.xml") : path;
            }
        }

        public IEnumerable<IInstallationSet> InstallationSets
        {
            get { return installationSets.Cast<IInstallationSet>().ToList(); }
        }

        public IEnumerable<IDongle> Dongles
        {
            get { return dongles; }
        }

        public bool ReadingDongleInfoFailed
        {
            get { return false; }
        }

        /// <summary>
        /// Reads the installation sets file.
        /// </summary>
        public void Initialize()
        {
            document = XDocument.Load(FilePath);
            installationSets = document.Root.Elements("InstallationSet").Select(e => new InstallationSet(this, e)).ToList();
        }

        /// <summary>
        /// Looks for connected dongles: there is no dongle hardware behind this stand-in.
        /// </summary>
        public void RefreshDongleInformation()
        {
            dongles = new List<IDongle>();
        }

        /// <summary>
        /// Reads the license file paths of each installation set again from the file.
        /// </summary>
        public void RefreshLicenseInformation()
        {
            XDocument current = XDocument.Load(FilePath);
            foreach (InstallationSet set in installationSets)
            {
                XElement element = current.Root.Elements("InstallationSet")
                    .FirstOrDefault(e => (string)e.Attribute("Root") == set.RootDirectory);
                if (element != null)
                {
                    set.Element.Elements("LicenseFile").Remove();
                    set.Element.Add(element.Elements("LicenseFile"));
                }
            }
        }

        internal void Activated(InstallationSet activated)
        {
            if (activated.Type == InstallationSetKind.RcpAndHil || activated.Type == InstallationSetKind.Release)
            {
                foreach (InstallationSet other in installationSets.Where(s => s != activated &&
                    (s.Type == InstallationSetKind.RcpAndHil || s.Type == InstallationSetKind.Release)))
                {
                    other.Element.SetAttributeValue("Active", false);
                }
            }
            Save();
        }

        internal void Removed(InstallationSet removed)
        {
            installationSets.Remove(removed);
            removed.Element.Remove();
            Save();
        }

        internal void Save()
        {
            document.Save(FilePath);
        }
    }

    /// <summary>
    /// One installation set: an InstallationSet element of the file.
    /// </summary>
    internal class InstallationSet : IInstallationSet
    {
        private readonly InstallationSetServer server;

        internal InstallationSet(InstallationSetServer server, XElement element)
        {
            this.server = server;
            Element = element;
        }

        internal XElement Element { get; private set; }

        public string RootDirectory { get { return (string)Element.Attribute("Root"); } }
        public string DisplayName { get { return (string)Element.Attribute("Name"); } }
        public string Version { get { return (string)Element.Attribute("Version") ?? string.Empty; } }

        public InstallationSetKind Type
        {
            get { return (InstallationSetKind)Enum.Parse(typeof(InstallationSetKind), (string)Element.Attribute("Kind")); }
        }

        public PlatformType PlatformType
        {
            get
            {
                string platform = (string)Element.Attribute("Platform");
                return platform == null ? PlatformType.Unknown : (PlatformType)Enum.Parse(typeof(PlatformType), platform);
            }
        }

        public int MajorVersion { get { return VersionPart(0); } }
        public int MinorVersion { get { return VersionPart(1); } }

        public bool IsActive { get { return Flag("Active"); } }
        public bool CanActivate { get { return Flag("CanActivate") && !IsActive; } }
        public bool CanUserDeactivate { get { return Flag("CanDeactivate") && IsActive; } }
        public bool CanRestoreToFactorySettings { get { return Flag("CanRestoreToFactorySettings"); } }
        public bool CanRemove { get { return Flag("CanRemove"); } }

        public IEnumerable<IProduct> Products
        {
            get { return Element.Elements("Product").Select(p => (IProduct)new Product(p)).ToList(); }
        }

        public IEnumerable<string> LicenseFilePaths
        {
            get { return Element.Elements("LicenseFile").Select(f => (string)f.Attribute("Path")).ToList(); }
        }

        public string LeastSupportedMatlabVersion32Bit { get { return LeastSupported(PlatformType.Type32Bit); } }
        public string LeastSupportedMatlabVersion64Bit { get { return LeastSupported(PlatformType.Type64Bit); } }
        public IEnumerable<string> SupportedMatlabVersions32Bit { get { return Supported(PlatformType.Type32Bit); } }
        public IEnumerable<string> SupportedMatlabVersions64Bit { get { return Supported(PlatformType.Type64Bit); } }

        public void Activate()
        {
            Element.SetAttributeValue("Active", true);
            server.Activated(this);
        }

        public void Deactivate()
        {
            Element.SetAttributeValue("Active", false);
            server.Save();
        }

        /// <summary>
        /// Brings the set back to the state it was installed in.
        /// </summary>
        public void RestoreToFactorySettings()
        {
            Element.SetAttributeValue("Active", (bool?)Element.Attribute("FactoryActive") ?? true);
            if (IsActive)
            {
                server.Activated(this);
            }
            else
            {
                server.Save();
            }
        }

        public void Remove()
        {
            server.Removed(this);
        }

        private bool Flag(string name)
        {
            return (bool?)Element.Attribute(name) ?? false;
        }

        private int VersionPart(int index)
        {
            string[] parts = Version.Split('.');
            int value;
            return parts.Length > index && int.TryParse(parts[index], out value) ? value : 0;
        }

        private IEnumerable<string> Supported(PlatformType platform)
        {
            return Element.Elements("SupportedMatlab")
                .Where(m => (PlatformType)Enum.Parse(typeof(PlatformType), (string)m.Attribute("Platform")) == platform)
                .Select(m => (string)m.Attribute("Version")).ToList();
        }

        /// <summary>
        /// The lowest supported MATLAB version of the platform, compared part by part.
        /// </summary>
        private string LeastSupported(PlatformType platform)
        {
            return Supported(platform)
                .OrderBy(v => v, Comparer<string>.Create(torneTec.Common.Matlab.MatlabQuery.CompareVersions))
                .FirstOrDefault();
        }
    }

    internal class Product : IProduct
    {
        private readonly XElement element;

        internal Product(XElement element)
        {
            this.element = element;
        }

        public string UniqueName { get { return (string)element.Attribute("UniqueName"); } }
        public string DisplayName { get { return (string)element.Attribute("Name"); } }
        public string Version { get { return (string)element.Attribute("Version"); } }

        public IEnumerable<IProductExtension> ProductExtensions
        {
            get { return element.Elements("Extension").Select(e => (IProductExtension)new ProductExtension(e)).ToList(); }
        }
    }

    internal class ProductExtension : IProductExtension
    {
        private readonly XElement element;

        internal ProductExtension(XElement element)
        {
            this.element = element;
        }

        public string IssueId { get { return (string)element.Attribute("IssueId"); } }
        public string Version { get { return (string)element.Attribute("Version"); } }

        public ExtensionKind Kind
        {
            get { return (ExtensionKind)Enum.Parse(typeof(ExtensionKind), (string)element.Attribute("Kind")); }
        }
    }
}
