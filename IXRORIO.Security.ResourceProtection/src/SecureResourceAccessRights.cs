/*
 * The access a role grants on a resource: none, read, or read and write.
 */
using System;

namespace IXRORIO.Security.ResourceProtection
{
    [Flags]
    public enum SecureResourceAccessRights
    {
        None = 0,
        Read = 1,
        ReadWrite = 2
    }
}
