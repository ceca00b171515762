/*
 * Declares P/Invoke signatures that query and change the show state and placement of Win32 windows
 * through user32, and that initialize the techdo32 HTML5 help and open topics in it.
 */
namespace JaldeMex.Graphics.Editor
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>The Win32 window calls of the editor windows and the product's HTML5 help (techdo32.dll).</summary>
    internal static class NativeMethods
    {
        public const int SW_SHOWMINIMIZED = 2;
        public const int SW_SHOWMAXIMIZED = 3;
        public const int SW_RESTORE = 9;
        /// <summary>
        /// This is a flag for WINDOWPLACEMENT.flags, not a ShowWindow command like the SW_ values
        /// above it.
        /// </summary>
        public const uint WPF_RESTORETOMAXIMIZED = 0x0002;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Win32 requires length to be set to the size of this structure, for example with
        /// Marshal.SizeOf, before GetWindowPlacement is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            public uint length;
            public uint flags;
            public uint showCmd;
            public POINT ptMinPosition;
            public POINT ptMaxPosition;
            public RECT rcNormalPosition;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// SetLastError lets a caller read the failure reason through Marshal.GetLastWin32Error
        /// when the call returns false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// Strings are marshalled as ANSI, so characters outside the system code page may not
        /// survive the call.
        /// </summary>
        [DllImport("techdo32.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Winapi)]
        public static extern void Html5HelpInitialize(string defaultHtmlFilePath);

        [DllImport("techdo32.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Winapi)]
        public static extern void Html5HelpTopicAsString(string topic);
    }
}
