// Stand-in for torneTec.SessionManagerInterfaces, the interfaces of the torneTec session manager (not part of this
// repository). Only the members the Installation Manager reads are declared.
using System;
using System.Collections.Generic;
using torneTec.SessionManagerInterfaces.Enums;

namespace torneTec.SessionManagerInterfaces.Enums
{
    /// <summary>
    /// Kind of an installation set.
    /// </summary>
    public enum InstallationSetKind
    {
        Common,
        Development,
        Application,
        Release,
        RcpAndHil,
        TargetLink,
        ModelCompare,
        TL_BLOCKSET,
        SystemDesk,
        ControlDeskNextGeneration,
        RealTimeTesting,
        Proto,
        SimulatorOffline,
        AUD,
        PythonExtension,
        HilApiDotNet,
        TORNETEC_CLASSIC
    }

    /// <summary>
    /// Platform of an installation set.
    /// </summary>
    public enum PlatformType
    {
        Unknown,
        Type32Bit,
        Type64Bit
    }

    /// <summary>
    /// Kind of a product extension.
    /// </summary>
    public enum ExtensionKind
    {
        ProductExtension,
        Hotfix,
        Patch,
        ServicePack
    }
}

namespace torneTec.SessionManagerInterfaces.Exceptions
{
    /// <summary>
    /// Error of the session manager.
    /// </summary>
    public class SessionManagerException : Exception
    {
        public SessionManagerException(string message)
            : base(message)
        {
        }

        public SessionManagerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace torneTec.SessionManagerInterfaces.Plugins
{
    /// <summary>
    /// A custom configuration page of an installation set.
    /// </summary>
    public interface ICustomConfigurator
    {
        string DisplayName { get; }
    }

    /// <summary>
    /// An installation set that brings its own configuration pages.
    /// </summary>
    public interface ISessionManagerUI
    {
        IEnumerable<ICustomConfigurator> CustomConfigurations { get; }
    }
}

namespace torneTec.SessionManagerInterfaces
{
    /// <summary>
    /// The session manager: the installation sets and the license dongles of this computer.
    /// </summary>
    public interface ISessionManager
    {
        void Initialize();
        IEnumerable<IInstallationSet> InstallationSets { get; }
        IEnumerable<IDongle> Dongles { get; }
        bool ReadingDongleInfoFailed { get; }
        void RefreshDongleInformation();
        void RefreshLicenseInformation();
    }

    /// <summary>
    /// An installed torneTec installation set.
    /// </summary>
    public interface IInstallationSet
    {
        string RootDirectory { get; }
        string DisplayName { get; }
        InstallationSetKind Type { get; }
        string Version { get; }
        int MajorVersion { get; }
        int MinorVersion { get; }
        PlatformType PlatformType { get; }
        bool IsActive { get; }
        bool CanActivate { get; }
        bool CanUserDeactivate { get; }
        bool CanRestoreToFactorySettings { get; }
        bool CanRemove { get; }
        IEnumerable<IProduct> Products { get; }
        IEnumerable<string> LicenseFilePaths { get; }
        string LeastSupportedMatlabVersion32Bit { get; }
        string LeastSupportedMatlabVersion64Bit { get; }
        IEnumerable<string> SupportedMatlabVersions32Bit { get; }
        IEnumerable<string> SupportedMatlabVersions64Bit { get; }
        void Activate();
        void Deactivate();
        void RestoreToFactorySettings();
        void Remove();
    }

    /// <summary>
    /// A product of an installation set.
    /// </summary>
    public interface IProduct
    {
        string UniqueName { get; }
        string DisplayName { get; }
        string Version { get; }
        IEnumerable<IProductExtension> ProductExtensions { get; }
    }

    /// <summary>
    /// A hotfix, patch or service pack of a product.
    /// </summary>
    public interface IProductExtension
    {
        string IssueId { get; }
        ExtensionKind Kind { get; }
        string Version { get; }
    }

    /// <summary>
    /// A connected license dongle.
    /// </summary>
    public interface IDongle
    {
        int LicenseIdentificationNumber { get; }
        uint SerialLow { get; }
        uint SerialHigh { get; }
    }
}
