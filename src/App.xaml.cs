using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using torneTec.SessionManagerInterfaces.Exceptions;
using torneTec.SessionManagerGUI.Utils;
using System.Globalization;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.IO;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.FileAccessor;

namespace torneTec.SessionManagerGUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private App()
        {
            this.ExitCode = 0;
        }

        /// <summary>
        /// Handles exceptions that reach the dispatcher unhandled. All three branches set
        /// isShowMessages, so every exception type currently ends with the log entry, the message
        /// box and Shutdown.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            bool isShowMessages = false;
            // Set before Shutdown so that Application_Exit hands 1 on as the process exit code.
            this.ExitCode = 1;  // ExitCode != 0: Indicates session manager setup that it must not cleanup.
            
            // --- Declare recoverable exceptions to trace (log) only and so to let the application running.
            // --- Declare exceptions to show to be unrecoverable and let the application stop.
           if (e.Exception is SessionManagerException)
           {
               isShowMessages = true;
           }
           else if (e.Exception is System.SystemException)
           {
              isShowMessages = true;
           }
           else
           {
               isShowMessages = true;
           }

           if (isShowMessages)
           {
               // Makes Application_Exit call ShowTrace even when -trace was not given.
               ApplicationState.GetInstance().OpenDumpInEditor = true;
               MessageHandler.GetInstance().WriteExceptionToLog("Internal: unrecoverable error caused by unhandled exception.", e.Exception, true);
               Window visibleWindow = this.MainWindow;
               // With no active main window, a 1x1 activated window is shown first so the
               // following message box comes up in the foreground.
               if (visibleWindow == null || (!visibleWindow.IsActive))
               {
                   new Window() { ShowActivated = true, MaxHeight = 1, MaxWidth = 1 }.Show();
               }
               MessageHandler.GetInstance().WriteToLogAndDisplay(torneTec.SessionManagerGUI.Properties.Resources.IM_Msg_UnrecoverableError, torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
               Shutdown();
           }
           // Marking the exception handled keeps WPF from ending the process with its own crash
           // handling; the shutdown above is the only way out.
           e.Handled = true;   // --- The message has already beeen shown. Don't show a second one.
           return;
        }

        /// <summary>
        /// Gets or sets the exit code of this application
        /// </summary>
        private int ExitCode
        {
            get;
            set;
        }
      
        /// <summary>
        /// Handles the application startup.
        /// If another instance is already running, it is sent the requested startup view
        /// (WM_COPYDATA to its main window) and this instance shuts down.
        /// </summary>
        /// <param name="sender">object: App</param>
        /// <param name="e">StartupEventArgs</param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Fixes formatting, parsing and resource lookup of the UI thread to en-US, whatever
            // the system settings are.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            
            // --- make sure the application is running only once.
            ApplicationState.GetInstance().SetSingletonApp();
            // --- set application state, fetch parameters from application arguments
            ApplicationState.GetInstance().StartUp(e.Args);

            // ----- initialize session manager parts --------
            this.InitialzeSessioManagerTools();

            // StartUp must have run before this point, because BringToFront passes the parsed
            // start view and fault file to the first instance. A second instance also runs the
            // whole initialization before it shuts down.
            if (ApplicationState.GetInstance().IsSingletonApp)  // --- If singleton app, show main window.
            {
                MessageHandler.GetInstance().WriteToLog("Note: Is Singleton Application.", false);
            }
            else
            {
                // --- only one instance may run:
                // --- bring first instance to front and pass the requested startup view to it.
                bool isResultOk = BringToFront();
                // BringToFront returns false when there are not exactly two instances or when
                // sending failed.
                if (!isResultOk)
                {
                    MessageHandler.GetInstance().WriteToLogAndDisplay(SessionManagerGUI.Properties.Resources.IM_Msg_SingletonApp, SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
                }
                // Shutdown only requests the end of the application, so the log line below still
                // runs. ExitCode stays 0 here.
                Application.Current.Shutdown();
                MessageHandler.GetInstance().WriteToLog("Note: Is NOT Singleton Application.", false);
                return;
            }
        }

        /// <summary>
        /// Initialize session manager components.
        /// </summary>
        private void InitialzeSessioManagerTools()
        {
            // --- add and initialize session manager server
            ApplicationState.GetInstance().SessionManager = new torneTec.SessionManager.InstallationSetServer();
            try
            {
                ApplicationState.GetInstance().SessionManager.Initialize();
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new SessionManagerException("Initializing the session manager server failed.", ex);
            }
            // --- Initialize the keystore
            if (!KeyStore.GetInstance().Initialize())
            {
               // A keystore failure is only logged; startup goes on.
               MessageHandler.GetInstance().WriteToLog("Failed to initialise Keystore.", true);
            }
            LicenseBackupManager.Initialize();

            // --- initialize support manager
            ApplicationState.GetInstance().SupportManager = new torneTec.SupportManager.SupportManager();
            try
            {
                // Needs the session manager server, so it must be created and initialized after
                // it.
                ApplicationState.GetInstance().SupportManager.Initialize(ApplicationState.GetInstance().SessionManager);
                ApplicationState.GetInstance().SupportManager.ProductVersion = torneTec.SessionManagerGUI.Properties.Resources.IM_TornetecProductVersion;
            }
            catch (Exception ex)
            {
                throw new SessionManagerException("Initializing the support manager failed.", ex);
            }
            // --- Get list of applications, GUI and GUIless.
            // ---   GUI: We have to make sure that only one instance of installation manager is running
            // ---   GUIless: Just collect the names of executables. We don't have to check anything.
            try
            {
               // A missing list file is only logged inside ReadListOfExecutables and does not
               // throw; the lists then stay empty.
               ReadListOfExecutables();
            }
            catch(Exception ex)
            {
               MessageHandler.GetInstance().WriteExceptionToLog("Initializing the list of executables failed.", ex, true);
               // Logged here and rethrown, so startup stops even if the caller does not log the
               // cause.
               throw new SessionManagerException("Initializing the list of executables failed.", ex);    // Note: This is really important.
            }

            // --- Initialize releases accessor
            // ---   This will parse the config file. It's build especially for this file !!!
            ReleasesAccessor.GetInstance().Initialize();
        }

        /// <summary>
        /// Reads the list of executables and adds them to ApplicationState.
        /// </summary>
        private void ReadListOfExecutables()
        {
            // The list is expected in the program folder.
            string listOfExecutables = System.IO.Path.Combine(ApplicationState.GetInstance().AppDirBin, "ExecutableList.xml");
            var fileInfo = new System.IO.FileInfo(listOfExecutables);
            if (!fileInfo.Exists)
            {
                MessageHandler.GetInstance().WriteToLog("Corrupt installation: '" + listOfExecutables + "' missing.", true);
                return;
            }
            // The running program is never added to its own lists. The name comparison ignores
            // case, e.g. "SessionManager" matches "sessionmanager".
            string installationManagerName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            try
            {
                // Only Kind values of exactly "GUI" and "GUIless" are taken; others are ignored.
                // An entry without Kind or Name throws and ends up wrapped in the catch below.
                // Names are appended, so duplicates are kept and a second call adds all of them
                // again.
                var GuiList = from c in XElement.Load(listOfExecutables).Elements("Executable")
                              where c.Attribute("Kind").Value == "GUI"
                              select c;
                var GuiApps = ApplicationState.GetInstance().ExecutablesWithGUI;
                foreach (XElement item in GuiList)
                {
                    string name = item.Attribute("Name").Value;
                    if (string.Compare(name, installationManagerName, ignoreCase: true) != 0)
                    {
                        GuiApps.Add(name);
                    }
                }

                var GuilessList = from c in XElement.Load(listOfExecutables).Elements("Executable")
                               where c.Attribute("Kind").Value == "GUIless"
                               select c;
                var GuilessApps = ApplicationState.GetInstance().ExecutablesWithoutGUI;
                foreach (XElement item in GuilessList)
                {
                    string name = item.Attribute("Name").Value;
                    if (string.Compare(name, installationManagerName, ignoreCase: true) != 0)
                    {
                        GuilessApps.Add(name);
                    }
                }
            } 
            catch(Exception ex) 
            {
                throw new SessionManagerException("Reading the list of executables failed.", ex); 
            }
        }

        /// <summary>
        /// Sends the start view, and for ProgramFaultView the fault file name, to the other running
        /// instance by WM_COPYDATA.
        /// </summary>
        private bool BringToFront()
        {
            try
            {
                string selfName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                Process[] pc = Process.GetProcessesByName(selfName);
                Process currentProcess = Process.GetCurrentProcess();
                // The only other process with this name is taken to be the first instance; with
                // one or three or more, nothing is sent.
                if (pc.Length != 2) // return when ther are not exactly two InstallationManager instance
                    return false;
                int current = 0;
                if (pc[0].Id == currentProcess.Id)
                    current = 1;
                IntPtr hWnd = pc[current].MainWindowHandle;  // my main window would be a hidden
                // If the other instance has no main window handle yet, nothing is sent, but true
                // is still returned.
                if (hWnd != IntPtr.Zero)
                {
                    ApplicationState.ManagerViews startupView = ApplicationState.GetInstance().AppStartupView;
                    Win32.COPYDATASTRUCT cds;
                    // The view travels as its integer value, so the receiver has to cast dwData
                    // back to ManagerViews.
                    cds.dwData = (IntPtr)(int)startupView;
                    cds.cbData = 0;
                    cds.lpData = IntPtr.Zero;
                    if (startupView == ApplicationState.ManagerViews.ProgramFaultView)
                    {
                        string programFaultFile = ApplicationState.GetInstance().ProgramFaultFileName;
                        if (!string.IsNullOrEmpty(programFaultFile))
                        {
                            // Byte count of the UTF-16 characters, e.g. a 12-character name gives
                            // 24 bytes; the terminating null is not included.
                            cds.cbData = programFaultFile.Length * 2;
                            cds.lpData = Marshal.StringToHGlobalUni(programFaultFile);
                        }
                    }
                    // WM_COPYDATA takes a pointer to the structure, so it is copied into unmanaged
                    // memory.
                    IntPtr cdsAddress = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32.COPYDATASTRUCT)));
                    Marshal.StructureToPtr(cds, cdsAddress, false);

                    IntPtr result;
                    // Waits up to 5000 ms and returns early if the other instance is hung. The
                    // outcome is not evaluated.
                    Win32.SendMessageTimeout(hWnd, Win32.WM_COPYDATA, IntPtr.Zero, cdsAddress,
                        Win32.SendMessageTimeoutFlags.SMTO_BLOCK | Win32.SendMessageTimeoutFlags.SMTO_ABORTIFHUNG, 5000, out result);

                    // Freed only after SendMessageTimeout has returned, because the receiver reads
                    // the data during the call. FreeHGlobal does nothing for IntPtr.Zero, which
                    // covers the case without a fault file.
                    Marshal.FreeHGlobal(cds.lpData);
                    Marshal.FreeHGlobal(cdsAddress);
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Internal: Failed to bring first instance of installation manager to front.", ex, true);
                return false;
            }
        }
        #region sending results



        private const int SW_HIDE = 0;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
        private const int SW_SHOWMAXIMIZED = 3;
        private const int SW_SHOWNOACTIVATE = 4;
        private const int SW_RESTORE = 9;
        private const int SW_SHOWDEFAULT = 10;
        
        #endregion
        

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            int retValue = this.ExitCode;   // --- exit code meanings:
                                            // --- 0 means okay.
                                            // --- -1 means error during clean up.
                                            // --- 1 means error during GUI (non recoverable).
            try
            {
                // --- Show your message boxes
                if (ApplicationState.GetInstance().ActionTrace || ApplicationState.GetInstance().OpenDumpInEditor)
                {
                    // Runs after -trace or after an unrecoverable error (OpenDumpInEditor).
                    MessageHandler.GetInstance().ShowTrace();
                }
            }
            catch (Exception)
            {
                // A failure while showing the trace turns even a clean exit into exit code 1.
                retValue = 1;
            }
            finally
            {
                // --- Finish.
                e.ApplicationExitCode = retValue;
            }
        }

        private void Application_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {

        }
    }
}
