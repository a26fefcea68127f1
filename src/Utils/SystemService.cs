/*
 * Helpers built on Windows system calls: granting the Everyone group modify access on a file or
 * folder, and restarting the machine. Reboot calls DoExitWin, which first enables the shutdown
 * privilege in the process token, since ExitWindowsEx refuses to restart without it, and then
 * requests the restart. A failure surfaces as an exception, which Reboot logs and turns into
 * false. The access helpers also log any exception and return false.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using torneTec.SessionManagerGUI.UserMessages;
using System.Runtime.InteropServices;

namespace torneTec.SessionManagerGUI.Utils
{
   static class SystemService
   {
      #region Static methods

      /// <summary>
      /// Matches the single-entry TOKEN_PRIVILEGES layout: a count, then one LUID and its
      /// attributes. Pack=1 keeps the long from being aligned to eight bytes, so it follows Count
      /// directly, as in the native layout.
      /// </summary>
      [StructLayout(LayoutKind.Sequential,Pack=1)]
         internal struct TokPriv1Luid
         {
            public int Count;
            public long Luid;
            public int Attr;
         }

     #region External harware-dependent  declarations

        [DllImport("kernel32.dll", ExactSpelling = true)]
         internal   static extern IntPtr GetCurrentProcess();


        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
         internal   static extern bool CloseHandle(IntPtr h);


        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
         internal   static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);


        [DllImport("advapi32.dll", SetLastError = true)]
         internal   static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);


        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
         internal   static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);


        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
         internal   static extern bool ExitWindowsEx(int flg, int rea);


        /// <summary>
        /// Win32 values: the privilege-enabled flag, the token access rights, the shutdown
        /// privilege name and the ExitWindowsEx flags. This class uses only EWX_REBOOT among those
        /// flags.
        /// </summary>
        internal   static int SE_PRIVILEGE_ENABLED = 0x00000002;
         internal   static  int TOKEN_QUERY = 0x00000008;
         internal   static int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
         internal   static string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

         internal   static int EWX_LOGOFF = 0x00000000;
         internal   static int EWX_SHUTDOWN = 0x00000001;
         internal   static int EWX_REBOOT = 0x00000002;
         internal   static int EWX_FORCE = 0x00000004;
         internal   static int EWX_POWEROFF = 0x00000008;
         internal   static int EWX_FORCEIFHUNG = 0x00000010;

      #endregion  // External harware-dependent  declarations

        internal static bool AddModifyRightForEveryone(FileInfo fi)
        {
            bool success = false;
            try
            {
                FileSecurity fSecurity = fi.GetAccessControl();
                // The Everyone SID is translated to its account name, which depends on the system
                // language. The Modify rule is added to the existing access list rather than
                // replacing it, and SetAccessControl writes the list back.
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                NTAccount account = everyone.Translate(typeof(NTAccount)) as NTAccount;
                String name = account.ToString();
                fSecurity.AddAccessRule(new FileSystemAccessRule(name, FileSystemRights.Modify, AccessControlType.Allow));
                fi.SetAccessControl(fSecurity);
                success = true; 
            }
            catch (Exception e)
            {
                MessageHandler.GetInstance().WriteExceptionToLog(String.Format("Failed to modify file access rights to everyone: '{0}'", fi.FullName), e, true);
            }

            return success; 
        }



        /// <summary>
        /// Same steps as the file overload, for a folder. The rule has no inheritance flags, so it
        /// applies to the folder itself and not to the items inside it.
        /// </summary>
        internal static bool AddModifyRightForEveryone(DirectoryInfo di)
        { 
            bool success = false; 
            try
            {
                DirectorySecurity dSecurity = di.GetAccessControl();
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                NTAccount account = everyone.Translate(typeof(NTAccount)) as NTAccount;
                String name = account.ToString();
                dSecurity.AddAccessRule(new FileSystemAccessRule(name, FileSystemRights.Modify, AccessControlType.Allow));
                di.SetAccessControl(dSecurity);
                success = true;
            }
            catch (Exception e)
            {
                MessageHandler.GetInstance().WriteExceptionToLog(String.Format("Failed to modify directory access rights to everyone: '{0}'", di.FullName), e, true);
            }

            return success;

        }

        /// <summary>
        /// Returns true once the restart has been requested; ExitWindowsEx returns before the
        /// machine actually goes down.
        /// </summary>
        internal static Boolean Reboot()
        {
            try
            {
                DoExitWin(EWX_REBOOT);
                return true;
            }
            catch (Exception e)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Internal: rebooting the system failed.", e, false);
                return false; 
            }
        }

        private static void DoExitWin(int flg)
         {
            bool ok;
            TokPriv1Luid tp;
            IntPtr hproc = GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            // Each later step runs only if every earlier one succeeded, because the && chain stops
            // at the first false.
            ok = OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
            tp.Count = 1;
            tp.Luid = 0;
            tp.Attr = SE_PRIVILEGE_ENABLED;
            // A null host name looks up the privilege on the local system.
            ok = ok && LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
            // Enables only the single privilege in tp. No previous state is requested, so the
            // privilege stays enabled for the process.
            ok = ok && AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            ok = ok && ExitWindowsEx(flg, 0);
            // Created before CloseHandle so that it captures the last Win32 error of the failing
            // call, which CloseHandle could otherwise overwrite.
            System.ComponentModel.Win32Exception failure = new System.ComponentModel.Win32Exception();
            // The token handle is closed whether or not the steps succeeded.
            CloseHandle(htok);
            if (!ok)
            {
                throw failure;
            }
         }

      #endregion  // Static methods
   }
}
