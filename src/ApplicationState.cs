/*
 * Holds the process-wide state of the GUI in one lazily created object: the start view and flags
 * taken from the command line, the session and support managers, the main window, and collections
 * the views read from. GetInstance creates the object on its first call and returns that same
 * object afterwards. Readers of AppStartupView, Verbose and ActionTrace see the constructor
 * defaults until StartUp has parsed the arguments. Other members query the system again on every
 * access: single-instance check, pending reboot, administrator rights and MATLAB integration. The
 * namespace above adds ReleaseItem, a plain record of four strings.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using torneTec.Common.Matlab;
using torneTec.SessionManagerInterfaces;
using torneTec.SupportManager.Interfaces;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using System.Windows;
using torneTec.SessionManagerGUI.FileAccessor;
#endregion

namespace torneTec.SessionManagerGUI.FileAccessor
{
    /// <summary>
    /// Plain data holder of four settable strings with no logic of its own.
    /// </summary>
    public class ReleaseItem
    {
        public String Name { get; set; }
        public String CDBuildNumber { get; set; }
        public String CDVersion { get; set; }
        public String RfS { get; set; }
    }
}

namespace torneTec.SessionManagerGUI
{
    /// <summary>
    /// Implementing a singleton for the state of the application: start options, session manager parts and the
    /// data the views share.
    /// </summary>
    public class ApplicationState
    {
        #region ManagerViews
        /// <summary>
        /// The views the application can be started with.
        /// </summary>
        public enum ManagerViews
        {
            /// <summary>
            /// NoView is 0 and is the constructor's default, so no start view is chosen unless
            /// -view or -pfv picks one; the other members count up from 1 in declaration order.
            /// </summary>
            NoView = 0,
            InstallationSetView,
            MatlabView,
            LicenseView,
            DiagnosticsView,
            HelpView,
            ProgramFaultView
        }
        #endregion

        #region Attributes
        /// <summary>
        /// Null until GetInstance first runs; afterwards it holds the one object every caller
        /// shares.
        /// </summary>
        private static ApplicationState instance;
        #endregion

        #region Constructors
        /// <summary>
        /// Private, so GetInstance is the only way to get an object. Every collection starts empty
        /// rather than null. IsSingletonApp stays true until SetSingletonApp has checked the
        /// process list.
        /// </summary>
        private ApplicationState()
        {
            AppStartupView = ManagerViews.NoView;
            ProgramFaultFileName = string.Empty;
            IsSingletonApp = true;
            MatlabServiceProvider = new InstallServiceProvider();
            InstallationSetInfos = new ObservableCollection<InstallationSetInfo>();
            MatlabIntegrationInfos = new ObservableCollection<MatlabIntegrationInfo>();
            LicenseBaselines = new ObservableCollection<DateTime>();
            ExecutablesWithGUI = new List<string>();
            ExecutablesWithoutGUI = new List<string>();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Gets the instance of the ApplicationState.
        /// </summary>
        /// <returns>The ApplicationState.</returns>
        public static ApplicationState GetInstance()
        {
            if (instance == null)
            {
                instance = new ApplicationState();
            }

            return instance;
        }

        /// <summary>
        /// Reads the start arguments: -view &lt;view&gt;, -pfv &lt;program fault file&gt;, -verbose, -trace.
        /// Unknown arguments are logged and ignored.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        public void StartUp(string[] args)
        {
            // An option that takes a value advances i itself, so that value is consumed and not
            // read again as an option. Example: {"-view", "MatlabView", "-trace"} sets
            // AppStartupView from i 0 and 1, then ActionTrace at i 2.
            for (int i = 0; i < args.Length; i++)
            {
                // Only the option name is lowered. The -view value is parsed case-insensitively by
                // TryParse, and the -pfv file name keeps its case.
                string arg = args[i].ToLowerInvariant();
                // A -view with nothing after it fails this test and falls through to the last
                // branch, where it is logged as an unknown argument.
                if (arg == "-view" && i + 1 < args.Length)
                {
                    ManagerViews view;
                    // TryParse also accepts numeric text, and "99" would yield an undefined value
                    // that IsDefined then rejects. "2" is accepted and gives MatlabView.
                    if (Enum.TryParse(args[++i], true, out view) && Enum.IsDefined(typeof(ManagerViews), view))
                    {
                        AppStartupView = view;
                    }
                    else
                    {
                        MessageHandler.GetInstance().WriteToLog("Unknown start view ignored: '" + args[i] + "'.", true);
                    }
                }
                else if (arg == "-pfv")
                {
                    // -pfv selects the fault view even when no file name follows. The last view
                    // assignment wins, so a later -view still overrides it.
                    AppStartupView = ManagerViews.ProgramFaultView;
                    // The next argument is taken as the file only if it exists and does not start
                    // with '-'. So "-pfv -trace" leaves the name empty, and -trace is still
                    // handled on the next pass.
                    ProgramFaultFileName = (i + 1 < args.Length && !args[i + 1].StartsWith("-")) ? args[++i] : string.Empty;
                    if (ProgramFaultFileName.Length == 0)
                    {
                        MessageHandler.GetInstance().WriteToLog("No program fault file given after -pfv.", true);
                    }
                }
                else if (arg == "-verbose")
                {
                    Verbose = true;
                }
                else if (arg == "-trace")
                {
                    ActionTrace = true;
                }
                else
                {
                    MessageHandler.GetInstance().WriteToLog("Unknown start argument ignored: '" + args[i] + "'.", true);
                }
            }
        }

        /// <summary>
        /// Determines whether this is the only running instance of the application.
        /// </summary>
        public void SetSingletonApp()
        {
            // Counts every local process with this process's name, including this one, so a count
            // of 1 means no other copy is running.
            Process current = Process.GetCurrentProcess();
            IsSingletonApp = Process.GetProcessesByName(current.ProcessName).Length <= 1;
        }

        /// <summary>
        /// Gets the application data folder of the current user for this application and creates it if required.
        /// </summary>
        /// <param name="appDataPath">The folder.</param>
        /// <returns>true if the folder exists.</returns>
        public bool TryGetAppDataPath(out DirectoryInfo appDataPath)
        {
            // Assigned before the try so the out parameter has a value on the failure path.
            appDataPath = null;
            try
            {
                // CreateDirectory returns the existing folder when it is already there, so
                // repeated calls are harmless. SpecialFolderOption.Create also creates the user's
                // application data folder if it is missing.
                appDataPath = Directory.CreateDirectory(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                    Properties.Resources.ApplicationFolderName));
                return true;
            }
            catch (Exception ex)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Failed to get the application data folder.", ex, true);
                return false;
            }
        }

        /// <summary>
        /// Checks the markers Windows sets while a reboot is pending.
        /// </summary>
        /// <returns>true if the system must be rebooted.</returns>
        public bool IsSystemRebootRequired()
        {
            // The registry API exists only on Windows, so on other platforms no reboot is
            // reported.
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            try
            {
                // OpenSubKey returns null for a missing key, and using accepts null. The first two
                // keys signal a reboot just by existing. The third key only counts when it holds a
                // PendingFileRenameOperations value.
                using (RegistryKey cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                using (RegistryKey update = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                using (RegistryKey session = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                {
                    return cbs != null || update != null
                        || (session != null && session.GetValue("PendingFileRenameOperations") != null);
                }
            }
            catch (Exception ex)
            {
                // A failed check is logged and treated as meaning no reboot is needed.
                MessageHandler.GetInstance().WriteExceptionToLog("Failed to check for a pending reboot.", ex, false);
                return false;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// These are set only by the constructor and StartUp, and are read-only outside this class.
        /// </summary>
        public ManagerViews AppStartupView { get; private set; }
        public string ProgramFaultFileName { get; private set; }
        public bool Verbose { get; private set; }
        public bool ActionTrace { get; private set; }
        public bool OpenDumpInEditor { get; set; }
        public bool IsSingletonApp { get; private set; }

        /// <summary>
        /// Assigned from outside and null until then. DongleViewModel.Refresh reads SessionManager
        /// through here, so it must be set first.
        /// </summary>
        public ISessionManager SessionManager { get; set; }
        public torneTec.SupportManager.ISupportManager SupportManager { get; set; }
        public global::SessionManagerGUI.MainWindow AppWindow { get; set; }
        public InstallServiceProvider MatlabServiceProvider { get; private set; }

        /// <summary>
        /// Each collection is created once in the constructor and never replaced, so anything
        /// holding a reference keeps seeing later changes to its contents.
        /// </summary>
        public ObservableCollection<InstallationSetInfo> InstallationSetInfos { get; private set; }
        public ObservableCollection<MatlabIntegrationInfo> MatlabIntegrationInfos { get; private set; }
        public ObservableCollection<DateTime> LicenseBaselines { get; private set; }
        public IList<string> ExecutablesWithGUI { get; private set; }
        public IList<string> ExecutablesWithoutGUI { get; private set; }

        /// <summary>
        /// The folder of the program.
        /// </summary>
        public string AppDirBin
        {
            // The folder the application was loaded from, which is not necessarily the current
            // working directory.
            get { return AppContext.BaseDirectory; }
        }

        /// <summary>
        /// The folder of the license utilities and the help documents.
        /// </summary>
        public string AppDirLicUtil
        {
            // Example: if AppDirBin is C:\App\, this yields C:\App\LicUtil. HelpView builds its
            // PDF paths under this folder.
            get { return Path.Combine(AppDirBin, "LicUtil"); }
        }

        /// <summary>
        /// Whether the current user is a Windows administrator.
        /// </summary>
        public bool HasUserAdminRights
        {
            get
            {
                // The short-circuit keeps WindowsIdentity from being used on other platforms. The
                // check uses the current token, so under UAC an administrator whose process is not
                // elevated is reported as false.
                return OperatingSystem.IsWindows()
                    && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Whether the MATLAB integration data can be read and written.
        /// </summary>
        public bool IsMatlabIntegrationWorkingProperly
        {
            get
            {
                try
                {
                    // Answers with a full round trip: it creates, loads and saves the integration
                    // data. Any exception along the way, such as missing write access, gives
                    // false. Each read repeats this work and writes the data back.
                    IMatlabIntegrationInfo info = MatlabServiceProvider.CreateMatlabIntegrationInfo();
                    info.Initialize();
                    info.SaveChanges();
                    return true;
                }
                catch (Exception ex)
                {
                    MessageHandler.GetInstance().WriteExceptionToLog("MATLAB integration data cannot be accessed.", ex, false);
                    return false;
                }
            }
        }

        /// <summary>
        /// Whether some known MATLAB installation carries the torneTec hook.
        /// </summary>
        public bool IsTornetecMatlabIntegrationInstalled
        {
            get
            {
                try
                {
                    IMatlabIntegrationInfo info = MatlabServiceProvider.CreateMatlabIntegrationInfo();
                    info.Initialize();
                    // Checks every MATLAB root the integration data lists, across all platforms,
                    // and stops at the first one with the hook. An exception part way through is
                    // logged and counts as not installed, even if later roots were never checked.
                    foreach (string matlabRoot in info.GetMatlabInstallations(MatlabPlatformFilter.All))
                    {
                        if (MatlabServiceProvider.CreateInstallService(matlabRoot).IsDSMatlabHookInstalled)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageHandler.GetInstance().WriteExceptionToLog("Failed to check the torneTec MATLAB integration.", ex, false);
                }
                return false;
            }
        }
        #endregion
    }
}
