using System;
using System.Windows.Forms;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Helper class that handles Win32 window
    /// </summary>
    internal static class Win32WindowHandler
    {
        /// <summary>
        /// Wrap the HWND about to a IWin32Window
        /// </summary>
        /// <param name="hwnd">A window handle</param>
        /// <returns>An instance of IWind32Window</returns>
        public static IWin32Window ToWin32Window(this IntPtr hwnd)
        {
            // The wrapper holds only the handle; it neither checks nor owns the window.
            return new WindowWrapper() { Handle = hwnd };
        }

        /// <summary>
        /// Internal window wrapper to wrap an intptr to IWin32Window
        /// </summary>
        private sealed class WindowWrapper : IWin32Window
        {            
            public IntPtr Handle { get; set; }
        }
    }
}
