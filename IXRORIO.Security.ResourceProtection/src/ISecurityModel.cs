/*
 * Defines a security model that holds resources, actions and roles, which callers add by name and
 * persist with Save under a key. ApplySecurityToResources and GetSecurityForResource turn role
 * grants into resource security, and CanExecuteAction checks an action either with no user given
 * or for a Windows identity or a claims principal.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;

namespace IXRORIO.Security.ResourceProtection
{
    public interface ISecurityModel
    {
        IEnumerable<ISecureResource> Resources { get; }
        IEnumerable<ISecureAction> Actions { get; }
        IEnumerable<ISecurityRole> Roles { get; }

        ISecureResource AddResource(string name, SecureResourceType type, string path);
        ISecureAction AddAction(string name);
        ISecurityRole AddRole(string name);
        void Save(string key);

        void ApplySecurityToResources();
        object GetSecurityForResource(string name);
        
        bool CanExecuteAction(string name);
        bool CanExecuteAction(string name, WindowsIdentity user);
        bool CanExecuteAction(string name, ClaimsPrincipal user);
    }
}
