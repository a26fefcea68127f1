/*
 * Win32 declarations for talking to other windows: the WM_COPYDATA message number,
 * SendMessageTimeout with its combinable flags, and the COPYDATASTRUCT layout MainWindow unpacks.
 */
using System;
using System.Runtime.InteropServices;

namespace torneTec.SessionManagerGUI
{
    /// <summary>
    /// Some Win32APIs that are used to notify other windows.
    /// </summary>
    class Win32
    {
        // WM_COPYDATA is 74. 
        // @see http://msdn.microsoft.com/en-us/library/ms649011%28VS.85%29.aspx
        public const uint WM_COPYDATA = 0x004A;

        /// <summary>
        /// Flags attribute lets callers combine values, such as SMTO_ABORTIFHUNG with SMTO_BLOCK.
        /// </summary>
        [Flags]
        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8
        }

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags fuFlags, uint uTimeout, out IntPtr lpdwResult);

        /// <summary>
        /// Sequential layout keeps the field order needed by Marshal.PtrToStructure: dwData is a
        /// caller value, cbData a byte count, lpData a data pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }
    }
}
