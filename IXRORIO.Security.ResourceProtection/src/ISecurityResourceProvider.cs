/*
 * For one resource type, resolves a resource to a native object, builds security from SID and
 * access pairs, then applies that security to the object.
 */
using System.Collections.Generic;

namespace IXRORIO.Security.ResourceProtection
{
    internal interface ISecurityResourceProvider
    {
        bool IsPermanentResource { get; }
        object GetResourceObject(ISecureResource resource);
        object GetSecurity(IEnumerable<(string Sid, SecureResourceAccessRights Access)> rules);
        void ApplySecurity(object resource, object security);
    } 
}
