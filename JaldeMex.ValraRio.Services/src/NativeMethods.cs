using System;
using System.Runtime.InteropServices;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// The user32 calls of the services: raw keyboard and mouse input for inactivity detection, and letting another
    /// process take the foreground.
    /// </summary>
    internal static class NativeMethods
    {
        public const int WM_INPUT = 0x00FF;

        [Flags]
        public enum RawInputDeviceFlags : uint
        {
            None = 0,
            RIDEV_REMOVE = 0x00000001,
            RIDEV_INPUTSINK = 0x00000100,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RawInputDevice
        {
            public ushort usagePage;
            public ushort usage;
            public RawInputDeviceFlags flags;
            public IntPtr hwndTarget;
        }

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RegisterRawInputDevices([MarshalAs(UnmanagedType.LPArray)] RawInputDevice[] devices, uint numberDevices, int size);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AllowSetForegroundWindow(uint processId);
    }
}
