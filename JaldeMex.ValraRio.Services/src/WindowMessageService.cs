using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using User32Messages;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Posts and sends window messages to the product's Explore, Editor, Draw and Cicode windows, found by their window
    /// class. A window that is not open answers as Windows does: nothing is posted (false) and a send returns 0. Where
    /// there is no user32 (Mono off Windows) the Draw messages are registered in-process and no such window is open.
    /// </summary>
    public sealed class WindowMessageService : IWindowMessageService
    {
        private static readonly bool HasUser32 = Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static readonly Dictionary<AppWindowType, string> WindowClasses = new Dictionary<AppWindowType, string>
        {
            { AppWindowType.Explore, "TorlerenExplore" },
            { AppWindowType.Edit, "TorlerenEdit" },
            { AppWindowType.Draw, "TorlerenDraw" },
            { AppWindowType.Cicode, "TorlerenCicode" },
        };

        public WindowMessageService()
        {
            this.ShutdownDrawMessage = RegisterWindowMessage("TorlerenDraw.Shutdown");
            this.CanCloseDrawMessage = RegisterWindowMessage("TorlerenDraw.CanClose");
            this.CanPackDrawMessage = RegisterWindowMessage("TorlerenDraw.CanPack");
        }

        public uint ShutdownDrawMessage { get; }

        public uint CanCloseDrawMessage { get; }

        public uint CanPackDrawMessage { get; }

        /// <summary>With <see cref="AppWindowType.All"/> the message goes to every open window; true when one took it.</summary>
        public bool PostMessage(AppWindowType type, uint msg, uint wparam, int lparam)
        {
            return FindWindows(type).Aggregate(false, (posted, hWnd) => User32.PostMessage(hWnd, msg, (IntPtr)wparam, (IntPtr)lparam) | posted);
        }

        /// <summary>The window's answer; with <see cref="AppWindowType.All"/> the first non-zero answer.</summary>
        public Task<int> SendMessageAsync(AppWindowType type, uint msg, uint wparam, int lparam)
        {
            return Task.Run(() => FindWindows(type).Select(hWnd => (int)User32.SendMessage(hWnd, msg, (IntPtr)wparam, (IntPtr)lparam)).ToList().FirstOrDefault(r => r != 0));
        }

        private static IEnumerable<IntPtr> FindWindows(AppWindowType type)
        {
            if (!HasUser32)
            {
                return Enumerable.Empty<IntPtr>();
            }

            return WindowClasses.Where(w => type == AppWindowType.All || w.Key == type).Select(w => User32.FindWindow(w.Value, null)).Where(h => h != IntPtr.Zero).ToList();
        }

        private static uint RegisterWindowMessage(string name)
        {
            return HasUser32 ? User32.RegisterWindowMessage(name) : CopyDataBroker.RegisterWindowMessage(name);
        }

        private static class User32
        {
            [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern uint RegisterWindowMessage(string lpString);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr FindWindow(string className, string windowName);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        }
    }
}
