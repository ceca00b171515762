/*
 * Checks the security model against the shared data store. The first test builds a model with a
 * secret resource and a pipe resource, plus one role that grants rights on both and is mapped to
 * one SID. It saves the model under a unique key, loads it back, applies it, and reads the
 * resulting ACLs. The second test checks that a role's action grants decide what a claims
 * principal may run.
 */
using System;
using System.Linq;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Principal;
using IXRORIO.Client.DataStore;
using IXRORIO.Security.ResourceProtection;
using Xunit;

namespace IXRORIO.Tests
{
    /// <summary>
    /// The collection fixture starts the data store that the applied ACL is read back from. xUnit
    /// does not run tests of one collection in parallel with each other, so they share that store
    /// in turn.
    /// </summary>
    [Collection("DataStore")]
    public class SecurityModelTests
    {
        /// <summary>
        /// The role's mapping and the expected rule identities compare against this SID as text.
        /// </summary>
        private const string Operators = "S-1-5-32-547";

        [Fact]
        public void ModelIsSavedLoadedAndItsAclsBuiltAndApplied()
        {
            var factory = new SecurityModelFactory();
            var model = factory.CreateSecurityModel();
            // The "N" format gives 32 hex digits with no dashes, so each run writes a secret name
            // that no earlier run has used.
            var secret = "Test.Secret." + Guid.NewGuid().ToString("N");
            model.AddResource("Password", SecureResourceType.AdsSecret, secret);
            model.AddResource("ServicePipe", SecureResourceType.Pipe, "ServicePipe");
            var role = model.AddRole("Operators");
            role.Resources["Password"] = SecureResourceAccessRights.Read;
            role.Resources["ServicePipe"] = SecureResourceAccessRights.ReadWrite;
            role.SetMappings(Operators);
            var key = "Test.Model." + Guid.NewGuid().ToString("N");
            model.Save(key);

            // Only the loaded copy is asserted on, so the checks below cover the save and load
            // round trip as well as the model itself.
            var loaded = factory.LoadSecurityModel(key);
            // This writes the role's rules onto the secret in the data store, which the client
            // below reads back.
            loaded.ApplySecurityToResources();
            using (var client = new DataStoreClient())
            {
                var acl = client.GetAccessControl(secret).AccessRules.ToList();
                // The expected order is one other fixed SID first, then two entries for the
                // Operators SID.
                Assert.Equal(new[] { "S-1-5-32-544", Operators, Operators }, acl.Select(r => r.Name));
                // The first entry's access is not asserted; only the Operators entries must be
                // Read.
                Assert.All(acl.Skip(1), r => Assert.Equal(AccessMask.Read, r.Access));
            }

            var pipeAcl = (PipeSecurity)loaded.GetSecurityForResource("ServicePipe");
            // The arguments include explicit rules, exclude inherited ones, and report identities
            // as SIDs, so Value is the SID string.
            var rules = pipeAcl.GetAccessRules(true, false, typeof(SecurityIdentifier)).Cast<PipeAccessRule>().ToList();
            Assert.Equal(new[] { "S-1-5-18", "S-1-5-32-544", Operators }, rules.Select(r => r.IdentityReference.Value));
            // The role's ReadWrite on the pipe comes out on the Operators rule as pipe ReadWrite
            // plus CreateNewInstance and Synchronize.
            Assert.Equal(PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance | PipeAccessRights.Synchronize, rules[2].PipeAccessRights);
        }

        [Fact]
        public void ActionIsAllowedOnlyToTheRolesThatHoldIt()
        {
            var model = new SecurityModelFactory().CreateSecurityModel();
            model.AddAction("Acknowledge");
            model.AddAction("Shutdown");
            var role = model.AddRole("Operators");
            role.Actions["Acknowledge"] = true;
            role.SetMappings(Operators);
            // The role claim carries the mapped SID string. A non-empty authentication type
            // ("test") makes the identity authenticated.
            var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "operator"), new Claim(ClaimTypes.Role, Operators) }, "test"));

            Assert.True(model.CanExecuteAction("Acknowledge", user));
            // "Shutdown" exists in the model but no role grants it, so the same user is refused.
            Assert.False(model.CanExecuteAction("Shutdown", user));
        }
    }
}
