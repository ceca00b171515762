/*
 * A named role that carries access rights per resource, a permission per action, and mapping
 * strings that are set through SetMappings.
 */
using System.Collections.Generic;

namespace IXRORIO.Security.ResourceProtection
{
    public interface ISecurityRole
    {
        string Name { get; }
        ISecurityRoleResources Resources { get; }
        ISecurityRoleActions Actions { get; }
        IEnumerable<string> Mappings { get; }
        void SetMappings(params string[] mappings);
    }
}
