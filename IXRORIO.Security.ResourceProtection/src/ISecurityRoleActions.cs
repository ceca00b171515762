/*
 * Reads or sets whether a role may execute the action with a given name.
 */
namespace IXRORIO.Security.ResourceProtection
{
    public interface ISecurityRoleActions
    {
        bool this[string actionName] { get; set; }
    }
}
