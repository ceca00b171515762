/*
 * Declares Win32 interop from advapi32 for checking a security descriptor against an access token.
 * AccessCheck needs an impersonation token, which DuplicateToken can produce and
 * GetTokenInformation with TokenType can confirm; the structures describe the generic mapping and
 * the privilege set that the check uses. The file access constants repeat the MappedGenericRights
 * values as uint for the native calls.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IXRORIO.Security.ResourceProtection
{
    internal static class NativeMethods
    {
        /// <summary>
        /// These values suit GENERIC_MAPPING, through which AccessCheck maps generic rights in the
        /// desired mask onto these file-specific rights.
        /// </summary>
        internal const uint FILE_GENERIC_READ = (uint)MappedGenericRights.FileGenericRead;
        internal const uint FILE_GENERIC_WRITE = (uint)MappedGenericRights.FileGenericWrite;
        internal const uint FILE_GENERIC_EXECUTE = (uint)MappedGenericRights.FileGenericExecute;
        internal const uint FILE_ALL_ACCESS = (uint)MappedGenericRights.FileGenericAll;

        /// <summary>
        /// Only the members needed here are declared, and their numbers match the Win32 enum
        /// values.
        /// </summary>
        internal enum SECURITY_IMPERSONATION_LEVEL
        {
            /// <summary>
            /// DuplicateToken takes this level as an int, which yields an impersonation token that
            /// AccessCheck accepts.
            /// </summary>
            SecurityImpersonation = 2,
        }

        internal enum TOKEN_INFORMATION_CLASS
        {
            TokenType = 8,
        }

        internal enum TOKEN_TYPE
        {
            TokenImpersonation = 2,
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct GENERIC_MAPPING
        {
            public uint GenericRead;
            public uint GenericWrite;
            public uint GenericExecute;
            public uint GenericAll;
        }

        /// <summary>
        /// A C# struct is sequential by default, which matches the native 64-bit LUID laid out as
        /// the low half, then the high half.
        /// </summary>
        internal struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Pack = 4 matches the packing that the Windows headers declare for this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct LUID_AND_ATTRIBUTES
        {
            public LUID Luid;
            public uint Attributes;
        }

        internal struct PRIVILEGE_SET
        {
            public uint PrivilegeCount;
            public uint Control;

            /// <summary>
            /// ByValArray with SizeConst 1 marshals a single element inline, as the native struct
            /// declares its variable-length tail with one entry.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public LUID_AND_ATTRIBUTES[] Privilege;
        }

        /// <summary>
        /// When the call returns false, Marshal.GetLastWin32Error gives the cause. The return value
        /// only reports whether the check ran; accessStatus reports whether desiredAccess was
        /// granted.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "AccessCheck", SetLastError = true)]
        internal static extern bool AccessCheck(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pSecurityDescriptor,
            SafeAccessTokenHandle clientToken,
            uint desiredAccess,
            [In] ref GENERIC_MAPPING genericMapping,
            ref PRIVILEGE_SET privilegeSet,
            ref uint privilegeSetLength,
            out uint grantedAccess,
            out bool accessStatus);

        /// <summary>
        /// Returns nonzero on success; the new token carries the impersonation level that was
        /// passed in.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int DuplicateToken(
            SafeAccessTokenHandle hToken,
            int impersonationLevel,
            out SafeAccessTokenHandle hNewToken);

        /// <summary>
        /// TokenInformation points to a caller-allocated buffer of TokenInformationLength bytes.
        /// For TokenType, that buffer receives a TOKEN_TYPE value.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
        internal static extern bool GetTokenInformation(
            SafeAccessTokenHandle TokenHandle,
            TOKEN_INFORMATION_CLASS TokenInformationClass,
            IntPtr TokenInformation,
            uint TokenInformationLength,
            out uint ReturnLength);
    }
}
