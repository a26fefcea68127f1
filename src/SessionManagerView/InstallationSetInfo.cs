/*
 * Wraps one installation set for display in a list and adds per-row state that the set itself does
 * not hold: selection, an active flag, an annotation and the enabled state of the remove, reset,
 * activate and deactivate buttons. Most other properties read straight through to the wrapped set.
 * A group of version tests classify the set by kind and by major and minor version, and
 * HasPreferredMatlab combines them. The Active text is recomputed on every read. For most kinds it
 * reports the set's own active flag unless the application reports a pending reboot. Three kinds
 * instead look for an active set of kind Release and, if they find one, query the installation
 * associated with it through the application's service provider to add a note.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

using torneTec.Common.Matlab;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Class for additional information on installationSet
    /// (Apart from the installationSet itself, this class will hold information about the enable state of buttons)
    /// </summary>
    public class InstallationSetInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Changed only through IsActive and never read from the wrapped set. It can therefore
        /// differ from installationSet.IsActive, which is what the Active text uses.
        /// </summary>
        private bool isActive = false;

        private IInstallationSet installationSet;
        private bool isRemoveEnabled = false;
        private bool isResetToFactoryDefaultsEnabled = false;
        private bool isActivateEnabled = false;
        private bool isDeactivateEnabled = false;
        private string active;
        private bool isSelected = false;
        private string annotation = null;

        /// <summary>
        /// Selection and Hide start false, and the four button flags stay false until
        /// SetButtonState is called.
        /// </summary>
        public InstallationSetInfo(IInstallationSet installationSet)        
        {       
            this.installationSet = installationSet;
            IsSelected = false;
            Hide = false;
        }

        internal bool IsSelected
        {
            get { return isSelected; }
            // Raises IsSelected on every assignment, even when the value is unchanged.
            set
            {
                isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool Hide
        {
            get;
            set;
        }

        public IInstallationSet InstallationSet
        {
            get { return installationSet; }
        }

        public string Annotation
        {
            get
            {
                return annotation;
            }
            set
            {
                if(annotation != value)
                {
                    annotation = value;
                    OnPropertyChanged("Annotation");
                }   
            }
        }

        internal bool IsRCPAndHIL
        {
            get
            {
                // True for both the RcpAndHil kind and the Release kind.
                return (Type == InstallationSetKind.RcpAndHil) || (Type == InstallationSetKind.Release);
            }
        }


        /// <summary>
        /// True only for RcpAndHil sets at version 7.2 or later. For example, 7.1 gives false,
        /// while 7.2 and 8.0 give true. Release sets give false here.
        /// </summary>
        public bool IsRCPAndHILGreaterEqual72
        {
            get
            {
                bool rtv = false;
                if (Type == InstallationSetKind.RcpAndHil)
                {
                    rtv = !IsRCPAndHILLess72;
                }
                return rtv;
            }
        }

        /// <summary>
        /// Compares the major version first, and the minor version only when the major is exactly
        /// 7. So 6.9 and 7.1 count as older, while 7.2 and 8.0 do not. Every Release set counts as
        /// older whatever its version, and all other kinds give false.
        /// </summary>
        internal bool IsRCPAndHILLess72
        {
            get
            {
                bool rtv = false;
                if (Type == InstallationSetKind.RcpAndHil)
                {
                    if (InstallationSet.MajorVersion < 7)
                    {
                        rtv = true;
                    }
                    else if (installationSet.MajorVersion == 7 && InstallationSet.MinorVersion < 2)
                    {
                        rtv = true;
                    }
                }
                else if (Type == InstallationSetKind.Release)
                {
                    rtv = true;
                }

                return rtv;
            }
        }

        /// <summary>
        /// The same major-then-minor test for ModelCompare sets, with 2.2 as the threshold. So 1.9
        /// and 2.1 give true, while 2.2 and 3.0 give false; other kinds give false.
        /// </summary>
        internal bool IsMOCLess22
        {
            get
            {
                bool rtv = false;
                if (Type == InstallationSetKind.ModelCompare)
                {
                    if (InstallationSet.MajorVersion < 2)
                    {
                        rtv = true;
                    }
                    else if (installationSet.MajorVersion == 2 && InstallationSet.MinorVersion < 2)
                    {
                        rtv = true;
                    }
                }

                return rtv;
            }
        }

        /// <summary>
        /// True for PythonExtension sets below 1.2. For example, 0.9 and 1.1 give true, while 1.2
        /// gives false.
        /// </summary>
        internal bool IsPyExtLess12
        {
            get
            {
                bool rtv = false;
                if (Type == InstallationSetKind.PythonExtension)
                {
                    if (InstallationSet.MajorVersion < 1)
                    {
                        rtv = true;
                    }
                    else if (installationSet.MajorVersion == 1 && InstallationSet.MinorVersion < 2)
                    {
                        rtv = true;
                    }
                }

                return rtv;
            }
        }

        /// <summary>
        /// True for AUD sets below 3.5. For example, 3.4 gives true, while 3.5 and 4.0 give false.
        /// </summary>
        internal bool IsAUDLess35
        {
            get
            {
                bool rtv = false;
                if (Type == InstallationSetKind.AUD)
                {
                    if (InstallationSet.MajorVersion < 3)
                    {
                        rtv = true;
                    }
                    else if (installationSet.MajorVersion == 3 && InstallationSet.MinorVersion < 5)
                    {
                        rtv = true;
                    }
                }

                return rtv;
            }
        }

        /// <summary>
        /// Applies the 3.3 threshold to both the TargetLink and TL_BLOCKSET kinds. For example, 3.2
        /// gives true and 3.3 gives false.
        /// </summary>
        internal bool IsTLLess33
        {
            get
            {
                bool rtv = false;
                if (Type == InstallationSetKind.TargetLink || Type == InstallationSetKind.TL_BLOCKSET)
                {
                    if (InstallationSet.MajorVersion < 3)
                    {
                        rtv = true;
                    }
                    else if (installationSet.MajorVersion == 3 && InstallationSet.MinorVersion < 3)
                    {
                        rtv = true;
                    }
                }

                return rtv;
            }
        }

        /// <summary>
        /// True for RcpAndHil from 7.2, ModelCompare from 2.2, PythonExtension from 1.2 and AUD
        /// from 3.5. Every other kind, including Release and both TargetLink kinds, gives false.
        /// The four checks are separate ifs, but at most one can match, since a set has a single
        /// Type.
        /// </summary>
        public bool HasPreferredMatlab
        {
            get
            {
                bool rtv = false;
                if (InstallationSet.Type == InstallationSetKind.RcpAndHil)
                {
                    if (!IsRCPAndHILLess72)
                    {
                        rtv = true;
                    }
                }
                if (InstallationSet.Type == InstallationSetKind.ModelCompare)
                {
                    if (!IsMOCLess22)
                    {
                        rtv = true;
                    }
                }

                if (InstallationSet.Type == InstallationSetKind.PythonExtension)
                {
                    if (!IsPyExtLess12)
                    {
                        rtv = true;
                    }
                }

                if (InstallationSet.Type == InstallationSetKind.AUD)
                {
                    if (!IsAUDLess35)
                    {
                        rtv = true;
                    }
                }

                return rtv;

            }
        }

        public string Version
        {
            get
            {
                return installationSet.Version;
            }
        }
            
        public string RootDirectory
        {
            get
            {
                return installationSet.RootDirectory;
            }
        }

        public InstallationSetKind Type
        {
            get
            {
                return installationSet.Type;            
            }
        }
        public string DisplayName
        {
            get
            {
                return installationSet.DisplayName;
            }
        }        
        
        public bool CanActivate
        {
            get
            {
                return installationSet.CanActivate;
            }
        }
        
        public bool CanDeactivate
        {
            get
            {
                return installationSet.CanUserDeactivate;
            }
        }        

        /// <summary>
        /// Also raises Active, so a bound view rereads the computed Active text.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return isActive;
            }
            set
            {
                isActive = value;
                OnPropertyChanged("IsActive");
                OnPropertyChanged("Active");
            }
        }

        public string CategoryDisplayName
        {
            get
            {
                return TypeToDisplayName();
            }
        }

        /// <summary>
        /// Kinds not listed, such as PythonExtension, fall to the default and show the same name as
        /// Common.
        /// </summary>
        private string  TypeToDisplayName()
        {
            switch (installationSet.Type)
            {
                case InstallationSetKind.Common:
                    return "torneTec General";
                case InstallationSetKind.Development:
                    return "torneTec Development";
                case InstallationSetKind.Application:
                    return "torneTec Application";
                case InstallationSetKind.Release:
                    return "torneTec Release";
                case InstallationSetKind.RcpAndHil:
                    return "RCP & HIL";
                case InstallationSetKind.TargetLink:
                    return "TargetLink";
                case InstallationSetKind.ModelCompare:
                    return "Model Compare";
                case InstallationSetKind.SystemDesk:
                    return "SystemDesk";
                case InstallationSetKind.TL_BLOCKSET:
                    return "TargetLink Blockset Standalone";
                case InstallationSetKind.ControlDeskNextGeneration:
                    return "ControlDesk Next Generation";
                case InstallationSetKind.RealTimeTesting:
                    return "Real-Time Testing";
                case InstallationSetKind.Proto:
                    return "torneTec Common";
                case InstallationSetKind.SimulatorOffline:
                    return "Offline Simulator";
                case InstallationSetKind.AUD:
                    return "AutomationDesk";
                case InstallationSetKind.HilApiDotNet:
                    return "torneTec HIL API .NET";
                default:
                    return "torneTec General";
            }
        }

        public bool IsRemoveEnabled
        {
            get
            {
                return isRemoveEnabled;
            }
            set
            {
                isRemoveEnabled = value;
                OnPropertyChanged("IsRemoveEnabled");
            }
        }

        public bool IsResetToFactoryDefaultsEnabled
        {
            get
            {
                return isResetToFactoryDefaultsEnabled;
            }
            set
            {
                isResetToFactoryDefaultsEnabled = value;
                OnPropertyChanged("IsResetToFactoryDefaultsEnabled");
            }
        }

        public bool IsActivateEnabled
        {
            get
            {
                return isActivateEnabled;
            }
            set
            {
                isActivateEnabled = value;
                OnPropertyChanged("IsActivateEnabled");
            }
        }

        public bool IsDeactivateEnabled
        {
            get
            {
                return isDeactivateEnabled;
            }
            set
            {
                isDeactivateEnabled = value;
                OnPropertyChanged("IsDeactivateEnabled");
            }
        }

        /// <summary>
        /// Assigns all four flags through their properties, so each call raises four change
        /// notifications, even for flags that did not change.
        /// </summary>
        internal void SetButtonState(bool isRemoveEnabled, bool isResetToFactoryDefaultsEnabled, bool isActivateEnabled, bool isDeactivateEnabled)
        {
            IsRemoveEnabled = isRemoveEnabled;
            IsDeactivateEnabled = isDeactivateEnabled;
            IsActivateEnabled = isActivateEnabled;
            IsResetToFactoryDefaultsEnabled = isResetToFactoryDefaultsEnabled;           
        }
         
        /// <summary>
        /// Recomputed on every read from the wrapped set, the reboot state and, for some kinds, the
        /// other installed sets.
        /// </summary>
        public string Active
        {
            get
            {
               active = ActiveToText();       
               return active;
            }
        }

        /// <summary>
        /// Any platform value other than the 32-bit and 64-bit types shows '--'.
        /// </summary>
        public string Platform
        {
            get
            {
                switch (installationSet.PlatformType)
                {
                    case PlatformType.Type32Bit:
                        return "32 Bit";
                    case PlatformType.Type64Bit:
                        return "64 Bit";
                }
                return "--";
            }
        }

        /// <summary>
        /// For the first group of kinds, a pending reboot takes precedence over the set's own
        /// active flag. The three kinds in the second group are never reported as inactive, since
        /// the helper always returns a text starting with yes. Kinds in neither group get the
        /// generic text.
        /// </summary>
        private string ActiveToText()
        {
            switch (installationSet.Type)
            {
                case InstallationSetKind.Common:
                case InstallationSetKind.Development:
                case InstallationSetKind.Application:
                case InstallationSetKind.Release:
                case InstallationSetKind.RcpAndHil:
                case InstallationSetKind.SystemDesk:
                case InstallationSetKind.ControlDeskNextGeneration:
                case InstallationSetKind.RealTimeTesting:                
                case InstallationSetKind.SimulatorOffline:
                case InstallationSetKind.PythonExtension:
                case InstallationSetKind.AUD:
                case InstallationSetKind.HilApiDotNet:
                case InstallationSetKind.Proto:
                    if (ApplicationState.GetInstance().IsSystemRebootRequired())
                    {
                        return "information not available: system reboot is pending.";
                    }
                    if (!installationSet.IsActive)
                    {
                        return "no";
                    }
                    else
                    {
                        return "yes";
                    }                    
                case InstallationSetKind.TargetLink:
                case InstallationSetKind.ModelCompare:
                case InstallationSetKind.TL_BLOCKSET:
                    return ActiveToTextForTlAndMoc();
            }

            return "information not available";
        }

        /// <summary>
        /// Starts from a plain yes and extends it only when an active Release set exists, the query
        /// maps its root directory to a non-blank installation root, and that installation
        /// verifies. Any exception along the way is logged and leaves the plain yes.
        /// </summary>
        private string ActiveToTextForTlAndMoc()
        {
            string rtv = "yes";
            IInstallationSet isx;
            if (IsTornetecClassicActive(out isx))
            {
                string rootDirectory = isx.RootDirectory;
                InstallServiceProvider inp = ApplicationState.GetInstance().MatlabServiceProvider;

                IMatlabQuery query = inp.CreateMatlabQuery();
                try
                {
                    string matlabRoot;
                    // An empty or whitespace root counts as no match, even when the query reports
                    // success.
                    if (query.GetMatlabInstallationForClassicTornetecInstallation(rootDirectory, out matlabRoot) && !string.IsNullOrWhiteSpace(matlabRoot))
                    {
                        IInstallService iser = inp.CreateInstallService(matlabRoot);
                        if (iser.VerifyMatlabInstallation())
                            rtv = string.Format("yes (Note: MATLAB {0} is associated with {1})", iser.MatlabRelease, isx.DisplayName);
                    }
                }
                catch (Exception x)
                {
                    MessageHandler.GetInstance().WriteExceptionToLog("Failed to create user information regarding active TL / MOC.", x, true);
                }
            }            
            
            return rtv;
        }


        /// <summary>
        /// Finds the first set among the session manager's sets that is of kind Release and active.
        /// When none is found, the out value is null, the default for an interface type.
        /// </summary>
        private bool IsTornetecClassicActive(out IInstallationSet installationSet)
        {
            installationSet = default(IInstallationSet);
            foreach (IInstallationSet isx in ApplicationState.GetInstance().SessionManager.InstallationSets)
            {
                if (isx.Type == InstallationSetKind.Release && isx.IsActive)
                {
                    installationSet = isx;
                    return true;
                }
            }
            return false;
        
        }
        public bool CanRestoreToFactorySettings
        {
            get
            {
                return installationSet.CanRestoreToFactorySettings;
            }
        }
        public bool CanRemove
        {
            get
            {
                return installationSet.CanRemove;
            }
        }

        public void Remove()
        {
            installationSet.Remove();
        }

        public IEnumerable<IProduct> Products
        {
            get
            {
                return installationSet.Products;
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }   
}
