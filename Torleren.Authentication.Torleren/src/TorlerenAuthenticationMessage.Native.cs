[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Torleren.Platform.Transport.Tests")]

namespace Torleren.Authentication.Torleren
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The native form of an authentication message, used only through pointers: the same bytes as
    /// the managed payload.
    /// </summary>
    public struct AUTHENTICATION_MESSAGE
    {
    }

    /// <summary>
    /// How the password hash of a user was made.
    /// </summary>
    public enum PasswordVersionType
    {
        /// <summary>SHA-256 of the UTF-8 password, as uppercase hex.</summary>
        Sha256 = 1
    }

    public partial class TorlerenAuthenticationMessage
    {
        /// <summary>The payload, for the authenticator of this assembly.</summary>
        internal Byte[] Payload
        {
            get { return this.Data; }
        }

        private static unsafe void* AllocMem(UInt32 size)
        {
            return Marshal.AllocHGlobal((IntPtr)size).ToPointer();
        }

        private static unsafe void FreeMem(AUTHENTICATION_MESSAGE* message)
        {
            Marshal.FreeHGlobal((IntPtr)message);
        }
    }
}
