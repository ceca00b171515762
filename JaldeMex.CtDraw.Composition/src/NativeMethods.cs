namespace JaldeMex.CtDraw.Composition
{
    using System;
    using System.Runtime.InteropServices;
    using User32Messages;

    /// <summary>
    /// The user32 calls the connector makes on the editor's windows. Where there is no user32 (Mono
    /// off Windows) window messages are registered in-process and messages to windows go nowhere.
    /// </summary>
    internal static class NativeMethods
    {
        private static readonly bool hasUser32 = Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static uint RegisterWindowMessage(string lpString)
        {
            return hasUser32 ? User32.RegisterWindowMessage(lpString) : CopyDataBroker.RegisterWindowMessage(lpString);
        }

        public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            return hasUser32 ? User32.SendMessage(hWnd, msg, wParam, lParam) : IntPtr.Zero;
        }

        public static bool EnableWindow(IntPtr hWnd, bool bEnable)
        {
            return hasUser32 && User32.EnableWindow(hWnd, bEnable);
        }

        private static class User32
        {
            [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern uint RegisterWindowMessage(string lpString);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool EnableWindow(IntPtr hWnd, bool bEnable);
        }
    }
}
