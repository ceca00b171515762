/*
 * Holds one access rule as an identity string, its rights and whether the identity is a user or a
 * group. The factories and the group constructor turn a SecurityIdentifier into its SID string,
 * and every path ends in the main constructor, which rejects a blank name.
 */
using System;
using System.Security.Principal;

namespace IXRORIO.Client.DataStore
{
    /// <summary>
    /// One access rule of a secret: an identity (a SID string) with its rights.
    /// </summary>
    public sealed class AccessControlEntry
    {
        /// <summary>
        /// Administrators maps to the built-in administrators SID and any other value to the
        /// built-in power users SID; built-in SIDs need no domain, hence the null.
        /// </summary>
        public AccessControlEntry(WellKnownGroup group, AccessMask access)
            : this(new SecurityIdentifier(group == WellKnownGroup.Administrators ? WellKnownSidType.BuiltinAdministratorsSid : WellKnownSidType.BuiltinPowerUsersSid, null).Value, access, AccessContextType.Group)
        {
        }

        public AccessControlEntry(string name, AccessMask access, AccessContextType contextType)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(name, nameof(name));
            Name = name;
            Access = access;
            ContextType = contextType;
        }

        public string Name { get; }

        public AccessMask Access { get; }

        public AccessContextType ContextType { get; }

        public static AccessControlEntry CreateForGroup(SecurityIdentifier group, AccessMask access) =>
            new AccessControlEntry(group.Value, access, AccessContextType.Group);

        public static AccessControlEntry CreateForUser(SecurityIdentifier user, AccessMask access) =>
            new AccessControlEntry(user.Value, access, AccessContextType.User);

        public override string ToString() => string.Format("{0} {1} {2}", ContextType, Name, Access);
    }
}
