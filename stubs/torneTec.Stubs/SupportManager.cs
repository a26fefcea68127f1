// Stand-in for torneTec.SupportManager, the support information collector of torneTec (not part of this
// repository). It builds its support information from the session manager it is initialised with: a general group
// (computer, operating system, user, product version) and one group per installation set with a category for its
// products and one for its license files.
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.SessionManagerInterfaces;
using torneTec.SupportManager.Interfaces;

namespace torneTec.SupportManager.Interfaces
{
    /// <summary>A name and its value.</summary>
    public interface ISupportInformationWrapper
    {
        string Name { get; }
        string Value { get; }
    }

    /// <summary>A named list of information items.</summary>
    public interface ISupportInformationCategory
    {
        string Name { get; }
        IList<ISupportInformationWrapper> Items { get; }
    }

    /// <summary>A group of support information: categories or information items.</summary>
    public interface ISupportInformationGroup
    {
        string Name { get; }
        IList<object> Items { get; }
    }

    /// <summary>The information about this computer and program.</summary>
    public interface IGeneralSupportInformation : ISupportInformationGroup
    {
    }

    /// <summary>The information about one installation set.</summary>
    public interface IInstallationSetSupportInformation : ISupportInformationGroup
    {
    }
}

namespace torneTec.SupportManager
{
    public interface ISupportManager
    {
        void Initialize(ISessionManager sessionManager);
        string ProductVersion { get; set; }
        IList<ISupportInformationGroup> SupportInformation { get; }
    }

    public class SupportManager : ISupportManager
    {
        private ISessionManager sessionManager;

        public string ProductVersion { get; set; }

        public void Initialize(ISessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
        }

        /// <summary>
        /// Collects the support information anew.
        /// </summary>
        public IList<ISupportInformationGroup> SupportInformation
        {
            get
            {
                var groups = new List<ISupportInformationGroup>();
                groups.Add(new GeneralGroup("General", new List<object>
                {
                    new Item("Computer", Environment.MachineName),
                    new Item("Operating system", Environment.OSVersion.VersionString),
                    new Item("User", Environment.UserName),
                    new Item("Product version", ProductVersion)
                }));
                foreach (IInstallationSet set in sessionManager.InstallationSets)
                {
                    groups.Add(new InstallationSetGroup(set.DisplayName, new List<object>
                    {
                        new Category("Products", set.Products.Select(p => (ISupportInformationWrapper)new Item(p.DisplayName, p.Version)).ToList()),
                        new Category("License files", set.LicenseFilePaths.Select(f => (ISupportInformationWrapper)new Item(System.IO.Path.GetFileName(f), f)).ToList())
                    }));
                }
                return groups;
            }
        }

        private class Item : ISupportInformationWrapper
        {
            public Item(string name, string value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; private set; }
            public string Value { get; private set; }
        }

        private class Category : ISupportInformationCategory
        {
            public Category(string name, IList<ISupportInformationWrapper> items)
            {
                Name = name;
                Items = items;
            }

            public string Name { get; private set; }
            public IList<ISupportInformationWrapper> Items { get; private set; }
        }

        private class Group : ISupportInformationGroup
        {
            public Group(string name, IList<object> items)
            {
                Name = name;
                Items = items;
            }

            public string Name { get; private set; }
            public IList<object> Items { get; private set; }
        }

        private class GeneralGroup : Group, IGeneralSupportInformation
        {
            public GeneralGroup(string name, IList<object> items)
                : base(name, items)
            {
            }
        }

        private class InstallationSetGroup : Group, IInstallationSetSupportInformation
        {
            public InstallationSetGroup(string name, IList<object> items)
                : base(name, items)
            {
            }
        }
    }
}
