// Stands in for the native half of the platform host module (part 006, not in the build) that
// TorlerenUser (Torleren.PelnoVik.PlatformHost/src/Torleren/PelnoVik/User/TorlerenUser.cs, compiled here by link)
// calls: the native USERINFO_VAR block and its release function. Drop this file and the link
// once part 006 builds, and reference it instead.
namespace Torleren.PelnoVik.RuntimeConfiguration
{
}

namespace Torleren.PelnoVik.User
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The native Windows user information block; only its address is handled in managed code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct USERINFO_VAR
    {
        public IntPtr Data;
    }

    internal static class Module1
    {
        /// <summary>
        /// Frees a user information block allocated on the unmanaged heap.
        /// </summary>
        internal static unsafe void xv(USERINFO_VAR* winUserInfo)
        {
            if (winUserInfo != null)
            {
                Marshal.FreeHGlobal((IntPtr)winUserInfo);
            }
        }
    }
}
