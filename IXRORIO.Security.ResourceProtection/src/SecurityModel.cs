/*
 * Holds one application's resources, actions and roles in name-keyed collections that ignore case.
 * The Add methods enforce size limits. Save writes the whole model as one JSON string to the data
 * store, and Load rebuilds a model by replaying the same Add calls and then setting each role's
 * rights. Resource rules and action checks both start from the roles: a role's rights on a
 * resource or action are paired with the SIDs it maps to, and the provider factory turns those
 * into Windows security or a membership test.
 */
namespace IXRORIO.Security.ResourceProtection
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Claims;
    using System.Security.Principal;
    using System.Text.Json;

    /// <summary>
    /// Resources, actions and roles of one application: applies the roles' rights to the resources
    /// and checks whether a user's roles allow an action.
    /// </summary>
    internal sealed class SecurityModel : ISecurityModel
    {
        /// <summary>
        /// Supplies the resource provider for each resource type and the action provider used for
        /// membership checks.
        /// </summary>
        private readonly ISecurityProviderFactory providerFactory;

        /// <summary>
        /// Receives the saved model as a secret.
        /// </summary>
        private readonly ISecurityDataStore dataStore;

        /// <summary>
        /// Lookups ignore case, so "Config" and "config" name the same resource.
        /// </summary>
        private readonly KeyedCollectionEx<string, SecureResource> resources = new KeyedCollectionEx<string, SecureResource>(r => r.Name, StringComparer.OrdinalIgnoreCase);

        private readonly KeyedCollectionEx<string, SecureAction> actions = new KeyedCollectionEx<string, SecureAction>(a => a.Name, StringComparer.OrdinalIgnoreCase);

        private readonly KeyedCollectionEx<string, SecurityRole> roles = new KeyedCollectionEx<string, SecurityRole>(r => r.Name, StringComparer.OrdinalIgnoreCase);

        public SecurityModel(ISecurityProviderFactory providerFactory, ISecurityDataStore dataStore)
        {
            this.providerFactory = providerFactory;
            this.dataStore = dataStore;
        }

        /// <inheritdoc />
        public IEnumerable<ISecureResource> Resources => this.resources;

        /// <inheritdoc />
        public IEnumerable<ISecureAction> Actions => this.actions;

        /// <inheritdoc />
        public IEnumerable<ISecurityRole> Roles => this.roles;

        /// <inheritdoc />
        public ISecureResource AddResource(string name, SecureResourceType type, string path)
        {
            // The count is tested before the add, so with a limit of N the Nth resource is
            // accepted and the next one is rejected; actions and roles work the same way.
            ThrowHelper.ThrowInvalidOperation(this.resources.Count >= SecurityModelLimits.MaxResources, "Too many resources.");
            var resource = new SecureResource(name, type, path);
            this.resources.Add(resource);
            return resource;
        }

        /// <inheritdoc />
        public ISecureAction AddAction(string name)
        {
            ThrowHelper.ThrowInvalidOperation(this.actions.Count >= SecurityModelLimits.MaxActions, "Too many actions.");
            var action = new SecureAction(name);
            this.actions.Add(action);
            return action;
        }

        /// <inheritdoc />
        public ISecurityRole AddRole(string name)
        {
            ThrowHelper.ThrowInvalidOperation(this.roles.Count >= SecurityModelLimits.MaxRoles, "Too many roles.");
            var role = new SecurityRole(name);
            this.roles.Add(role);
            return role;
        }

        /// <inheritdoc />
        public void Save(string key)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(key, nameof(key));
            // Roles are flattened by casting their Resources and Actions to SecurityRole's inner
            // types to reach the raw dictionaries. The casts hold because every role here comes
            // from AddRole.
            var data = new ModelData
            {
                Resources = this.resources.ToList(),
                Actions = this.actions.ToList(),
                Roles = this.roles.Select(r => new RoleData
                {
                    Name = r.Name,
                    Resources = ((SecurityRole.RoleResources)r.Resources).Rights,
                    Actions = ((SecurityRole.RoleActions)r.Actions).Allowed,
                    Mappings = r.Mappings.ToArray()
                }).ToList()
            };

            this.dataStore.SetSecret(key, JsonSerializer.Serialize(data));
        }

        /// <summary>
        /// Builds a model from the JSON that <see cref="Save"/> stored.
        /// </summary>
        internal static SecurityModel Load(string json, ISecurityProviderFactory providerFactory, ISecurityDataStore dataStore)
        {
            var data = JsonSerializer.Deserialize<ModelData>(json);
            var model = new SecurityModel(providerFactory, dataStore);
            // Missing collections in the JSON count as empty, and everything goes through the Add
            // methods, so the limits apply again on load.
            data.Resources?.ForEach(r => model.AddResource(r.Name, r.Type, r.Path));
            data.Actions?.ForEach(a => model.AddAction(a.Name));
            foreach (var roleData in data.Roles ?? new List<RoleData>())
            {
                var role = model.AddRole(roleData.Name);
                foreach (var pair in roleData.Resources ?? new Dictionary<string, SecureResourceAccessRights>())
                {
                    // Rights are restored one key at a time through the role's indexers, from the
                    // saved dictionaries.
                    role.Resources[pair.Key] = pair.Value;
                }

                foreach (var pair in roleData.Actions ?? new Dictionary<string, bool>())
                {
                    role.Actions[pair.Key] = pair.Value;
                }

                // A role saved with no mappings loads with an empty list.
                role.SetMappings(roleData.Mappings ?? new string[0]);
            }

            return model;
        }

        /// <inheritdoc />
        public void ApplySecurityToResources()
        {
            foreach (var resource in this.resources)
            {
                var provider = this.providerFactory.GetResourceProvider(resource.Type);

                // A pipe exists only while its server runs; the server takes the list from
                // GetSecurityForResource when it creates the pipe.
                if (!provider.IsPermanentResource)
                {
                    continue;
                }

                // For a permanent resource, the provider's object for it receives a security
                // description built from the SID and rights pairs of every role that holds any
                // right on it.
                provider.ApplySecurity(provider.GetResourceObject(resource), provider.GetSecurity(this.GetRules(resource.Name)));
            }
        }

        /// <inheritdoc />
        public object GetSecurityForResource(string name)
        {
            // An unknown name throws instead of returning default security; the lookup ignores
            // case.
            if (!this.resources.TryGetValue(name, out var resource))
            {
                throw new KeyNotFoundException(name);
            }

            // Builds the same security that ApplySecurityToResources would apply, but returns it
            // to the caller instead of applying it.
            return this.providerFactory.GetResourceProvider(resource.Type).GetSecurity(this.GetRules(name));
        }

        /// <inheritdoc />
        public bool CanExecuteAction(string name) => this.CanExecuteAction(name, WindowsIdentity.GetCurrent());

        /// <inheritdoc />
        public bool CanExecuteAction(string name, WindowsIdentity user)
        {
            // With no SIDs the answer is false without asking the provider. That happens when no
            // role allows the action or when the allowing roles map to nothing.
            var sids = this.GetActionSids(name);
            return sids.Length > 0 && this.providerFactory.GetActionProvider().ContainsUser(sids, user);
        }

        /// <inheritdoc />
        public bool CanExecuteAction(string name, ClaimsPrincipal user)
        {
            var sids = this.GetActionSids(name);
            return sids.Length > 0 && this.providerFactory.GetActionProvider().ContainsUser(sids, user);
        }

        /// <summary>
        /// Each SID a role maps to gets the role's rights on the resource.
        /// </summary>
        private IEnumerable<(string Sid, SecureResourceAccessRights Access)> GetRules(string resourceName) =>
            this.roles.Where(r => r.Resources[resourceName] != SecureResourceAccessRights.None)
                .SelectMany(r => r.Mappings.Select(sid => (sid, r.Resources[resourceName])))
                .ToList();

        /// <summary>
        /// The SIDs of the roles allowed to run the action.
        /// </summary>
        private string[] GetActionSids(string name)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(name, nameof(name));
            // SIDs are merged case-insensitively, so a SID mapped by two allowing roles is passed
            // only once.
            return this.roles.Where(r => r.Actions[name]).SelectMany(r => r.Mappings).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// The stored JSON shape: resources and actions as their own objects, roles as RoleData.
        /// </summary>
        private sealed class ModelData
        {
            public List<SecureResource> Resources { get; set; }

            public List<SecureAction> Actions { get; set; }

            public List<RoleData> Roles { get; set; }
        }

        /// <summary>
        /// Holds, for each role, its rights by resource name, its allowed flag by action name, and
        /// its mapped SIDs.
        /// </summary>
        private sealed class RoleData
        {
            public string Name { get; set; }

            public Dictionary<string, SecureResourceAccessRights> Resources { get; set; }

            public Dictionary<string, bool> Actions { get; set; }

            public string[] Mappings { get; set; }
        }
    }
}
