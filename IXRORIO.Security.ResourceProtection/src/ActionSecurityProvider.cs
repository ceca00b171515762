namespace IXRORIO.Security.ResourceProtection
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.AccessControl;
    using System.Security.Claims;
    using System.Security.Principal;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// The security provider class especially for actions.
    /// </summary>
    internal sealed class ActionSecurityProvider : ISecurityActionProvider
    {
        /// <inheritdoc />
        public bool ContainsUser(string[] sids, WindowsIdentity user)
        {
            // Builds a throwaway descriptor that grants only execute to the listed groups, so
            // membership is decided by the operating system's own access check rather than by
            // comparing SIDs here.
            var acl = CreateAccessControlList(sids, user);

            // The descriptor is passed in self-relative binary form, as the native access check
            // expects.
            return DoAccessCheck(user, acl.GetSecurityDescriptorBinaryForm());
        }

        /// <inheritdoc />
        public bool ContainsUser(string[] sids, ClaimsPrincipal user)
        {
            // An empty string comes back when the name cannot be translated, so the match below
            // then rests on the role check alone.
            var userSid = GetClaimsPrincipalSid(user);

            // A SID is accepted either as the user's own SID, compared without case, or as a role
            // the principal reports.
            return sids.Any(sid => sid.Equals(userSid, StringComparison.OrdinalIgnoreCase) || user.IsInRole(sid));
        }

        /// <summary>
        /// Gets the security identifier for the specified <paramref name="user"/>.
        /// </summary>
        /// <param name="user">The claims principal.</param>
        /// <returns>the security identifier for the specified <paramref name="user"/>.</returns>
        private static string GetClaimsPrincipalSid(ClaimsPrincipal user)
        {
            try
            {
                // A null or malformed name throws here, and the filter below turns that into the
                // empty-string result.
                var userName = new NTAccount(user.Identity.Name);

                var sid = (SecurityIdentifier)userName.Translate(typeof(SecurityIdentifier));

                return sid.Value;
            }
            catch (Exception ex) when (ex is IdentityNotMappedException || ex is SystemException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Create a access-control list with the <paramref name="user"/> account for the <paramref name="sids"/> security identifier.
        /// </summary>
        /// <param name="sids">The security identifier of the group.</param>
        /// <param name="user">The user account.</param>
        /// <returns>The <see cref="FileSecurity"/> access-control list with the <paramref name="user"/> account for the <paramref name="sids"/> security identifier with execute permissions.</returns>
        private static FileSecurity CreateAccessControlList(string[] sids, WindowsIdentity user)
        {
            // Owner and group are set to the user because the access check rejects a descriptor
            // that has no owner or group.
            var sd = new FileSecurity();

            sd.SetGroup((IdentityReference)user.User);

            sd.SetOwner((IdentityReference)user.User);

            foreach (var sid in sids)
            {
                // Each entry must be a valid SID string; a malformed one throws out of this method
                // rather than being skipped.
                sd.AddAccessRule(new FileSystemAccessRule((IdentityReference)new SecurityIdentifier(sid), FileSystemRights.ExecuteFile, AccessControlType.Allow));
            }

            return sd;
        }

        /// <summary>
        /// Access-check the security descriptor against the specified <paramref name="user"/> to determine whether it has the granted rights
        /// in the specified access-mask after translating any generic rights in the access-mask
        /// </summary>
        /// <param name="user">Windows identity context used in the access check.</param>
        /// <param name="securityDescriptor">Self-relative security descriptor.</param>
        /// <returns><see langword="true"/> if user has the granted rights; <see langword="false"/> otherwise.</returns>
        private static bool DoAccessCheck(WindowsIdentity user, byte[] securityDescriptor)
        {
            // Generic rights in the requested mask are mapped to the file-specific rights,
            // matching the file rules placed in the descriptor.
            var mapping = new NativeMethods.GENERIC_MAPPING
            {
                GenericRead = NativeMethods.FILE_GENERIC_READ,
                GenericWrite = NativeMethods.FILE_GENERIC_WRITE,
                GenericExecute = NativeMethods.FILE_GENERIC_EXECUTE,
                GenericAll = NativeMethods.FILE_ALL_ACCESS
            };

            SafeAccessTokenHandle safeHandle = null;
            try
            {
                // The native access check needs an impersonation token, so a primary token is
                // duplicated first.
                if (!IsImpersonationToken(user.AccessToken))
                {
                    // the token isn't an impersonation token, convert to impersonation token, which LogonUser will create
                    // otherwise AccessCheck fails regardless of the SetProcessIsImpersonating call
                    if (NativeMethods.DuplicateToken(user.AccessToken, (int)NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, out safeHandle) == 0)
                    {
                        // Failure is treated as "not a member" rather than raised as an error.
                        return false; // duplication failed
                    }
                }

                var privileges = new NativeMethods.PRIVILEGE_SET();
                // The length passed in must be the size of the structure so the native call knows
                // the buffer space it has.
                uint privilegesLength = (uint)Marshal.SizeOf(privileges);

                // Obtain a list of privileges required to access the object. If sufficient space is not provided in the privilege set, the function fails and GetLastError returns ERROR_INSUFFICIENT_BUFFER
                NativeMethods.AccessCheck(securityDescriptor, safeHandle ?? user.AccessToken, (uint)FileSystemRights.ExecuteFile, ref mapping, ref privileges, ref privilegesLength, out var grantedAccessMask, out var result);

                // Both conditions must hold: the call reported access, and exactly the execute
                // right was granted.
                return result && grantedAccessMask == (uint)FileSystemRights.ExecuteFile;
            }
            finally
            {
                safeHandle?.Dispose();
            }
        }

        /// <summary>
        /// Determines whether the specified access <paramref name="token"/> is an impersonation token.
        /// </summary>
        /// <param name="token">The access token.</param>
        /// <returns><see langword="true"/> if the <paramref name="token"/> is an impersonation token; <see langword="false"/> otherwise.</returns>
        private static bool IsImpersonationToken(SafeAccessTokenHandle token)
        {
            var pointerTokenInfo = IntPtr.Zero;

            try
            {
                // The token type is a single 32-bit value, so an int-sized buffer holds it.
                pointerTokenInfo = Marshal.AllocHGlobal(sizeof(int));

                NativeMethods.GetTokenInformation(token, NativeMethods.TOKEN_INFORMATION_CLASS.TokenType, pointerTokenInfo, sizeof(int), out var tokenInformationLength);

                // If the native call fails, the value read here is unset and the result cannot be
                // relied on.
                return Marshal.ReadInt32(pointerTokenInfo) == (int)NativeMethods.TOKEN_TYPE.TokenImpersonation;
            }
            finally
            {
                // Freeing a zero pointer is harmless, so this also runs when allocation threw.
                Marshal.FreeHGlobal(pointerTokenInfo);
            }
        }
    }
}
