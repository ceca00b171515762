/*
 * Describes a protected resource by its name, its kind and a path string.
 */
namespace IXRORIO.Security.ResourceProtection
{
    public interface ISecureResource
    {
        string Name { get; }
        SecureResourceType Type { get; }
        string Path { get; }
    }
}
