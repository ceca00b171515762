/*
 * File-specific access masks that the Windows generic read, write, execute and all rights map to.
 */
namespace IXRORIO.Security.ResourceProtection
{
    internal enum MappedGenericRights
    {
        FileGenericRead = 0x120089,
        FileGenericWrite = 0x120116,
        FileGenericExecute = 0x1200A0,
        FileGenericAll = 0x1F01FF
    }
}
