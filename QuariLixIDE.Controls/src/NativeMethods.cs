/*
 * Declares P/Invoke signatures, constants, enums and a struct for user32, shell32 and netapi32
 * with no logic of its own. Callers must therefore keep each API's own contract, such as setting
 * struct sizes, calling in the right order and freeing what the system allocates.
 */
using System;
using System.Runtime.InteropServices;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// The Win32 calls and constants the studio chrome uses (system menu, window dragging, stock icons, domain join).
    /// </summary>
    internal static class NativeMethods
    {
        public const int WM_SYSCOMMAND = 0x0112;
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int HTCAPTION = 2;
        public const uint MF_STRING = 0x0000;
        public const uint MF_SEPARATOR = 0x0800;
        /// <summary>
        /// With this flag TrackPopupMenuEx returns the chosen item's identifier instead of posting
        /// a command message, and returns 0 when the menu is dismissed.
        /// </summary>
        public const uint TPM_RETURNCMD = 0x0100;

        public enum NETSETUP_JOIN_STATUS
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        public enum SHSTOCKICONID : uint
        {
            SIID_SHIELD = 77
        }

        [Flags]
        public enum SHGSI : uint
        {
            SHGSI_ICON = 0x000000100,
            SHGSI_SMALLICON = 0x000000001
        }

        /// <summary>
        /// Before SHGetStockIconInfo is called, cbSize must hold Marshal.SizeOf of this struct; the
        /// Unicode charset matches the wide native layout of szPath.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHSTOCKICONINFO
        {
            public uint cbSize;
            public IntPtr hIcon;
            public int iSysIconIndex;
            public int iIcon;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool AppendMenu(IntPtr hMenu, uint uFlags, uint uIDNewItem, string lpNewItem);

        [DllImport("user32.dll")]
        public static extern int TrackPopupMenuEx(IntPtr hmenu, uint fuFlags, int x, int y, IntPtr hwnd, IntPtr lptpm);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Releasing capture and then sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows start a
        /// window move as if the caption bar were pressed.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out System.Drawing.Point lpPoint);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// An hIcon returned by SHGetStockIconInfo with SHGSI_ICON belongs to the caller and must
        /// be released here.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("shell32.dll")]
        public static extern int SHGetStockIconInfo(SHSTOCKICONID siid, SHGSI uFlags, ref SHSTOCKICONINFO psii);

        /// <summary>
        /// A return of 0 means success, and domain then points to a system buffer that must be
        /// released with NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetGetJoinInformation(string server, out IntPtr domain, out NETSETUP_JOIN_STATUS status);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr buffer);
    }
}
