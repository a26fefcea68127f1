/*
 * Main window that hosts five tabs: session manager, licenses, MATLAB integration,
 * diagnostics/support wizard and help. The constructor reads shared objects from ApplicationState,
 * builds each view, and selects the startup tab. Once loaded, the window logs and warns about
 * restricted functionality when ApplicationState reports a singleton app. It also hooks its native
 * window procedure. Through that hook, another process can send WM_COPYDATA with a view number
 * and, for the program fault view, a file name. The window then switches to that tab and comes to
 * the front. Tab changes refresh views that implement IUpdateView.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.HelpGUI;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.MatlabInstallationsView;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerGUI.SupportWizardGUI;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using Properties = torneTec.SessionManagerGUI.Properties;

namespace SessionManagerGUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Text describing whether the current Windows account has admin rights. It is set once in
        /// the constructor.
        /// </summary>
        public string AdminModeAvailableMsg { get; private set; }
        public torneTec.SessionManagerInterfaces.ISessionManager SessionManager { get; private set; }
        public torneTec.SupportManager.ISupportManager SupportManager { get; private set; }

        private LicenseInfoView licenseInfoView;
        private MatlabInstallationsView matlabInstallationsView;
        private SessionManagerView sessionManagerView;
        private SupportWizardView supportWizardView;
        private HelpView helpView;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        private static extern bool InsertMenu(IntPtr hMenu, int wPosition, int wFlags, int wIDNewItem, string lpNewItem);

        /// <summary>
        /// Native system-menu command message. The two IDs below are compared with wParam in
        /// WndProc.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x112;
        public const int MF_SEPARATOR = 0x800;
        public const int MF_BYPOSITION = 0x400;
        public const int MF_STRING = 0x0;
        public const int _SettingsSysMenuID = 1000;
        public const int _AboutSysMenuID = 1001;

        /// <summary>
        /// A new helper is built on each read. The handle is only valid once the native window
        /// exists, which is why it is first used in the Loaded handler.
        /// </summary>
        public IntPtr Handle
        {
            get { return new WindowInteropHelper(this).Handle; }
        }

        /// <summary>
        /// Runs after the native window exists, so Handle is valid here. The restriction warning
        /// runs only for a singleton application.
        /// </summary>
        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            if (ApplicationState.GetInstance().IsSingletonApp)
            {
                MessageHandler.GetInstance().WriteToLog("Note: Is Singleton Application.", false);
                WarnIfRestrictedFunctionality();
            }
            IntPtr hMenu = GetSystemMenu(Handle, false);
            HwndSource source = HwndSource.FromHwnd(Handle);
            // Without this hook, WndProc never sees WM_COPYDATA, and other processes could not
            // switch the view.
            source.AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Covers the four combinations of reboot-required and admin rights. When the startup view
        /// is the program fault view, each message is only logged; otherwise it is also shown in a
        /// box. Admin with no reboot needed produces no message. Only admin with reboot needed asks
        /// Yes/No and tries a reboot on Yes.
        /// </summary>
        private void WarnIfRestrictedFunctionality()
        {
            bool rebootRequired = ApplicationState.GetInstance().IsSystemRebootRequired();
            bool isUserAdmin = ApplicationState.GetInstance().HasUserAdminRights;
            bool startUpViewIsPFV = ApplicationState.GetInstance().AppStartupView == ApplicationState.ManagerViews.ProgramFaultView;
            // reboot required and is admin => ask what to do
            if (rebootRequired && isUserAdmin)
            {
                if (startUpViewIsPFV)
                {
                    MessageHandler.GetInstance().WriteToLog(Properties.Resources.Msg_RebootIsAdmin, false);
                }
                else
                {
                    MessageBoxResult result = MessageHandler.GetInstance().WriteToLogAndDisplay(Properties.Resources.Msg_RebootIsAdmin, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.YesNo, MessageBoxImage.Asterisk, false);
                    // if YES, reboot ...
                    if (result == MessageBoxResult.Yes && SystemService.Reboot() == false)
                    {
                        // ... failed, tell it the user
                        MessageHandler.GetInstance().WriteToLogAndDisplay(Properties.Resources.Msg_RebootFailed, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
                        return;
                    }
                }
            }
            // reboot not required but is admin => take info
            else if ((rebootRequired == false) && isUserAdmin)
            {
                // = application is not restricted
            }
            // reboot not required and not admin => take info
            else if ((rebootRequired == false) && (isUserAdmin == false))
            {
                if (startUpViewIsPFV)
                {
                    MessageHandler.GetInstance().WriteToLog(Properties.Resources.Msg_NoRebootIsNotAdmin, false);
                }
                else
                {
                    MessageHandler.GetInstance().WriteToLogAndDisplay(Properties.Resources.Msg_NoRebootIsNotAdmin, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
                }
            }
            // reboot required and not admin => take info
            else if ((rebootRequired == true) && (isUserAdmin == false))
            {
                if (startUpViewIsPFV)
                {
                    MessageHandler.GetInstance().WriteToLog(Properties.Resources.Msg_RebootIsNotAdmin, false);
                }
                else
                {
                    MessageHandler.GetInstance().WriteToLogAndDisplay(Properties.Resources.Msg_RebootIsNotAdmin, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
                }
            }
        }

        /// <summary>
        /// Handles the two custom system-menu IDs and WM_COPYDATA. Other system commands return
        /// zero with handled left false, so normal processing still runs for them.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND)
            {
                switch (wParam.ToInt32())
                {
                    case _SettingsSysMenuID:
                        MessageBox.Show("\"Settings\" was clicked");
                        handled = true;
                        break;
                    case _AboutSysMenuID:
                        handled = true;
                        break;
                }
                return IntPtr.Zero;
            }
            if (msg == Win32.WM_COPYDATA)
            {
                // The sender packs the view number into dwData and an optional UTF-16 file name
                // into lpData/cbData.
                Win32.COPYDATASTRUCT copyData =
                    (Win32.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32.COPYDATASTRUCT));
                
                // dwData is cast straight to the view enum. NoView skips the tab switch, but the
                // window is still restored and brought forward.
                var targetView = (ApplicationState.ManagerViews)copyData.dwData.ToInt32();
                if (targetView != ApplicationState.ManagerViews.NoView)
                {
                    ShowView(targetView);
                    if (targetView == ApplicationState.ManagerViews.ProgramFaultView)
                    {
                        string fileName = string.Empty;
                        if (copyData.lpData != IntPtr.Zero && copyData.cbData > 0)
                        {
                            // DT is unicode => divide the length of bits by two => its number of characters
                            // this is passed from external
                            fileName = Marshal.PtrToStringUni(copyData.lpData, copyData.cbData / 2);
                        }
                        // The true flag marks a call from outside. SetIntialView passes false for
                        // the startup case.
                        this.supportWizardView.ShowProgramFaultInfo(fileName, true);
                    }

                }
                // Activate alone does not restore a minimized window, so it is set to Normal
                // first.
                if (WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }
                this.Activate();
                this.Focus();
                handled = true;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Maps a view enum to its tab. Diagnostics and program fault share the diagnostics tab.
        /// Any unlisted value, including NoView, falls back to the session manager tab.
        /// </summary>
        private void ShowView(ApplicationState.ManagerViews showView)
        {
            switch (showView)
            {
                case (ApplicationState.ManagerViews.LicenseView):
                        tabControlInstallationManager.SelectedItem = tabItemLicenses;
                    break;
                 case (ApplicationState.ManagerViews.DiagnosticsView):
                case (ApplicationState.ManagerViews.ProgramFaultView):
                    tabControlInstallationManager.SelectedItem = tabItemDiagnostics;
                    break;
                case (ApplicationState.ManagerViews.InstallationSetView):
                        tabControlInstallationManager.SelectedItem = tabItemSessionManager;
                    break;
                case (ApplicationState.ManagerViews.MatlabView):
                        tabControlInstallationManager.SelectedItem = tabItemMatlabIntegration;
                    break;
                case (ApplicationState.ManagerViews.HelpView):
                        tabControlInstallationManager.SelectedItem = tabItemHelp;
                    break;
                default:
                        tabControlInstallationManager.SelectedItem = tabItemSessionManager;
                    break; 
            }
        }
        #region Constructor
        /// <summary>
        /// Stays false until InitializeComponent returns. While false, the SelectionChanged handler
        /// exits early, so events raised while XAML builds the tabs do not call Update on
        /// half-built views.
        /// </summary>
        private bool InitializeComponentCompleted
        {
            get;
            set;
        }

        /// <summary>
        /// Order matters. ApplicationState must be read before CreateViews, because the views take
        /// SessionManager and SupportManager. InitializeComponent must run before CreateViews,
        /// because it creates the tab items the views are placed into.
        /// </summary>
        public MainWindow()
        {
            InitializeComponentCompleted = false;

            // init app state
            ApplicationState.GetInstance().AppWindow = this;
            SessionManager = ApplicationState.GetInstance().SessionManager;
            SupportManager = ApplicationState.GetInstance().SupportManager;

            // set user mode state string 
            if (ApplicationState.GetInstance().HasUserAdminRights == true)
            {
                // AdminModeAvailableMsg is built from the current user name and the admin flag,
                // and does not change later.
                AdminModeAvailableMsg = "The current account '" + Environment.UserName + "' has administrative privileges.";
            }
            else
            {
                AdminModeAvailableMsg = "The current account '" + Environment.UserName + "' has not administrative privileges (limited functionality).";
            }

            InitializeComponentCompleted = false;
            InitializeComponent();
            InitializeComponentCompleted = true;

            // initializes manager GUI 
            this.CreateViews();
            // The startup tab is selected after the views exist, because the program fault case
            // calls into supportWizardView.
            this.SetIntialView();

            // Subscribed here rather than in XAML; this is the handler that installs the message
            // hook.
            this.Loaded += new RoutedEventHandler(Window1_Loaded);
            // set Window title => Product Name
            var titleStr = new System.Text.StringBuilder();
            titleStr.Append(Properties.Resources.ProductName);
            titleStr.Append(" ");
            titleStr.Append(Properties.Resources.IM_TornetecProductVersion);
            Title = titleStr.ToString();
        }

        /// <summary>
        /// Clears the selection first, then selects the startup tab. Going from null to a tab has
        /// no removed item, so the SelectionChanged handler returns early and the first view gets
        /// no Update call from it.
        /// </summary>
        private void SetIntialView()
        {
            // own start page is disabled
            tabControlInstallationManager.SelectedItem = null;

            // take application state to control desired startup view
            ApplicationState.ManagerViews initialView = ApplicationState.GetInstance().AppStartupView;
            ShowView(initialView);

            // handle pfv
            if (initialView == ApplicationState.ManagerViews.ProgramFaultView)
            {
                // The file name comes from ApplicationState, not from a WM_COPYDATA message, hence
                // false.
                supportWizardView.ShowProgramFaultInfo(ApplicationState.GetInstance().ProgramFaultFileName, false);
            }
        }

        /// <summary>
        /// Each view gets the shared session manager, except the support wizard, which gets the
        /// support manager. After PrepareView, each view becomes its tab's content.
        /// </summary>
        private void CreateViews()
        {
            sessionManagerView = new SessionManagerView(SessionManager);
            PrepareView(sessionManagerView);
            tabItemSessionManager.Content = sessionManagerView;

            licenseInfoView = new LicenseInfoView(SessionManager);
            PrepareView(licenseInfoView);
            tabItemLicenses.Content = licenseInfoView;

            matlabInstallationsView = new MatlabInstallationsView(SessionManager);
            PrepareView(matlabInstallationsView);
            tabItemMatlabIntegration.Content = matlabInstallationsView;

            supportWizardView = new SupportWizardView(SupportManager);
            PrepareView(supportWizardView);
            tabItemDiagnostics.Content = supportWizardView;

            helpView = new HelpView(SessionManager);
            PrepareView(helpView);
            tabItemHelp.Content = helpView;
        }
        /// <summary>
        /// Width and Height of NaN are the WPF value for automatic size, so each view fills its tab
        /// instead of keeping a design-time size. A null view throws ArgumentNullException.
        /// </summary>
        private void PrepareView(UserControl view)
        {
            if (view == null)
            {
                throw new ArgumentNullException("view");
            }

            view.Width = Double.NaN;
            view.Height = Double.NaN;
        }
        #endregion // Constructor

        #region MainWindow Closed
        // Handle Closing
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The same CancelEventArgs goes to the support wizard, MATLAB and session manager
            // views. The license and help views are not called. Null checks cover a close before
            // CreateViews finished.
            base.OnClosing(e);
            if (supportWizardView != null)
            {
                supportWizardView.IsClosing(this, e);
            }
            if (matlabInstallationsView != null)
            {
                matlabInstallationsView.IsClosing(this, e);
            }
            if (sessionManagerView != null)
            {
                sessionManagerView.IsClosing(this, e);
            }
        }
        #endregion // MainWindow Closed

        #region Tab item activation/deactivation
        internal void SetTabItemAccessibilityDuringInstallationManagerActionLicenses(bool disable)
        {
            SetTabItemAccessibilityDuringInstallationManagerAction(disable, tabItemLicenses);
        }
        internal void SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(bool disable)
        {
            SetTabItemAccessibilityDuringInstallationManagerAction(disable, tabItemSessionManager);
        }
        /// <summary>
        /// Sets IsEnabled to the passed value on every tab except keepEnabled, which is never
        /// changed. Items that are not TabItem are skipped.
        /// </summary>
        private void SetTabItemAccessibilityDuringInstallationManagerAction(bool disable, TabItem keepEnabled)
        {
            foreach (var item in tabControlInstallationManager.Items)
            {
                TabItem ti = item as TabItem;
                // if the programmer calls this function wrongly then ignore and do not change something wrongly
                if (ti != null && ti != keepEnabled)
                {
                    ti.IsEnabled = disable;
                }
            }
        }
        #endregion // Tab item activation/deactivation

        #region Tab selection changed
        /// <summary>
        /// Acts only on a plain one-for-one tab switch. Any event with other than one added and one
        /// removed item is ignored, as are non-TabItem items. Content that does not implement
        /// IUpdateView is also ignored.
        /// </summary>
        private void tabControlInstallationManager_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (InitializeComponentCompleted == false) return;
            var tabControl = sender as TabControl;
            if (tabControl == null)
            {
                return;
            }
            if (e.AddedItems.Count != 1 || e.RemovedItems.Count != 1)
            {
                return;
            }
            var newTabItem = e.AddedItems[0] as TabItem;
            var prevTabItem = e.RemovedItems[0] as TabItem;
            if (newTabItem == null || prevTabItem == null)
            {
                return;
            }
            // check if the new selected item is an IUpdateView=>update it 
            IUpdateView updateView = newTabItem.Content as IUpdateView;
            if (updateView == null)
            {
                return;
            }
            updateView.Update();
        }

        #endregion //Tab selection changed

        #region Menu Bar commands
        private void AppClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        /// <summary>
        /// F1 anywhere in the window selects the help tab through ShowView.
        /// </summary>
        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F1)
            {
                ShowView(ApplicationState.ManagerViews.HelpView);
            }
        }

        #endregion

        /// <summary>
        /// Shows a message when ApplicationState reports the MATLAB integration is not working
        /// properly.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!ApplicationState.GetInstance().IsMatlabIntegrationWorkingProperly)
            {
                MessageHandler.GetInstance().WriteToLogAndDisplay(Properties.Resources.Msg_InsufficientAccessRights, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, true);
            }
        }
    }
}
