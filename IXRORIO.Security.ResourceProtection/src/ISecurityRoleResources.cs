/*
 * Reads or sets a role's access rights to the resource with a given name.
 */
namespace IXRORIO.Security.ResourceProtection
{
    public interface ISecurityRoleResources
    {
        SecureResourceAccessRights this[string resourceName] { get; set; }
    }
}
