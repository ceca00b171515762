/*
 * Base for providers that turn SID and access pairs into a Windows access control object of type
 * T. Subclasses supply whether the object is a container, plus the numeric rights masks.
 * CreateAccessControlList builds a fresh descriptor that blocks inherited rules, grants full
 * control to LocalSystem and the Administrators group, then adds one allow rule for each pair.
 */
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

namespace IXRORIO.Security.ResourceProtection
{
    internal abstract class WindowsSecurityProvider<T> where T : NativeObjectSecurity, new()
    {
        protected abstract bool IsContainer { get; }
        protected abstract int ReadMask { get; }
        protected abstract int ReadWriteMask { get; }
        protected abstract int FullControlMask { get; }

        protected T CreateAccessControlList(IEnumerable<(string Sid, SecureResourceAccessRights Access)> rules)
        {
            var security = new T();
            // The descriptor is protected and no inherited rules are copied, so only the rules
            // added below apply.
            security.SetAccessRuleProtection(true, false);

            var isContainer = IsContainer;
            // On containers, rules flow down to child containers and child objects; on single
            // objects, no inheritance flags apply.
            var inheritanceFlags = isContainer ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;

            security.ModifyAccessRule(AccessControlModification.Add, security.AccessRuleFactory(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FullControlMask, isContainer, inheritanceFlags, PropagationFlags.None, AccessControlType.Allow), out var _);
            security.ModifyAccessRule(AccessControlModification.Add, security.AccessRuleFactory(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FullControlMask, isContainer, inheritanceFlags, PropagationFlags.None, AccessControlType.Allow), out var _);

            foreach (var rule in rules)
            {
                // Every pair gets ReadMask, and a pair equal to ReadWrite also gets ReadWriteMask,
                // so its rights are ReadMask | ReadWriteMask.
                var rights = ReadMask;
                if (rule.Access == SecureResourceAccessRights.ReadWrite)
                {
                    rights |= ReadWriteMask;
                }

                // new SecurityIdentifier throws if Sid is not a valid SID string, so no security
                // object is returned.
                security.ModifyAccessRule(AccessControlModification.Add, security.AccessRuleFactory(new SecurityIdentifier(rule.Sid), rights, isContainer, inheritanceFlags, PropagationFlags.None, AccessControlType.Allow), out var _);
            }

            return security;
        }
    }
}
