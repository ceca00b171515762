namespace IXRORIO.Security.ResourceProtection
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A role: rights on resources, allowed actions and the SIDs of the accounts it maps to.
    /// </summary>
    internal sealed class SecurityRole : ISecurityRole
    {
        private string[] mappings = new string[0];

        public SecurityRole(string name)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(name, nameof(name));
            this.Name = name;
        }

        /// <inheritdoc />
        public string Name { get; }

        /// <inheritdoc />
        public ISecurityRoleResources Resources { get; } = new RoleResources();

        /// <inheritdoc />
        public ISecurityRoleActions Actions { get; } = new RoleActions();

        /// <inheritdoc />
        public IEnumerable<string> Mappings => this.mappings;

        /// <inheritdoc />
        public void SetMappings(params string[] mappings)
        {
            ThrowHelper.VerifyArgumentNotNull(mappings, nameof(mappings));
            ThrowHelper.ThrowIfArgumentOutOfRange(mappings.Length > SecurityModelLimits.MaxMappings, nameof(mappings));
            this.mappings = (string[])mappings.Clone();
        }

        /// <summary>
        /// Rights per resource name; a resource the role does not name has none.
        /// </summary>
        internal sealed class RoleResources : ISecurityRoleResources
        {
            internal readonly Dictionary<string, SecureResourceAccessRights> Rights = new Dictionary<string, SecureResourceAccessRights>(StringComparer.OrdinalIgnoreCase);

            public SecureResourceAccessRights this[string resourceName]
            {
                get => this.Rights.TryGetValue(resourceName, out var rights) ? rights : SecureResourceAccessRights.None;
                set => this.Rights[resourceName] = value;
            }
        }

        /// <summary>
        /// Allowed flag per action name; an action the role does not name is not allowed.
        /// </summary>
        internal sealed class RoleActions : ISecurityRoleActions
        {
            internal readonly Dictionary<string, bool> Allowed = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            public bool this[string actionName]
            {
                get => this.Allowed.TryGetValue(actionName, out var allowed) && allowed;
                set => this.Allowed[actionName] = value;
            }
        }
    }
}
