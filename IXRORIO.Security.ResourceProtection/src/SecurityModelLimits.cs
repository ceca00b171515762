/*
 * Published caps on the counts of resources, actions, roles and mappings in a security model.
 */
namespace IXRORIO.Security.ResourceProtection
{
    public static class SecurityModelLimits
    {
        public const int MaxResources = 100;
        public const int MaxActions = 100;
        public const int MaxRoles = 100;
        public const int MaxMappings = 10;
    }
}
