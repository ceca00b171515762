using System;

namespace IXRORIO.Client.DataStore
{
    /// <summary>
    /// Rights on a secret; FullControl holds all the others.
    /// </summary>
    [Flags]
    public enum AccessMask
    {
        None = 0,
        Read = 1,
        Write = 2,
        Remove = 4,
        ChangePermissions = 8,
        FullControl = Read | Write | Remove | ChangePermissions
    }
}
