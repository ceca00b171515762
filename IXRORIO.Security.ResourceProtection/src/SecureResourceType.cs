/*
 * The kinds of resource a security model can protect; each kind selects its provider through
 * GetResourceProvider.
 */
namespace IXRORIO.Security.ResourceProtection
{
    public enum SecureResourceType
    {
        File,
        Directory,
        RegistryKey,
        AdsSecret,
        Pipe
    }
}
