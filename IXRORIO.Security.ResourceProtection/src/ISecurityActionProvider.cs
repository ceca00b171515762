/*
 * Answers whether a Windows identity or a claims principal is covered by an array of SID strings.
 */
using System.Security.Claims;
using System.Security.Principal;

namespace IXRORIO.Security.ResourceProtection
{
    internal interface ISecurityActionProvider
    {
        bool ContainsUser(string[] sids, WindowsIdentity user);
        bool ContainsUser(string[] sids, ClaimsPrincipal user);
    }
}
