/*
 * Picks the resource provider for each resource type and also supplies the action provider.
 */
namespace IXRORIO.Security.ResourceProtection
{
    internal interface ISecurityProviderFactory
    {
        ISecurityResourceProvider GetResourceProvider(SecureResourceType resourceType);
        ISecurityActionProvider GetActionProvider();
    }
}
