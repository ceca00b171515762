/*
 * Tests DataStoreClient against the data store available on the machine. The test stores a secret
 * with an Administrators full-control rule, reads it back, finds it in the name list, adds and
 * removes a Power Users read rule and deletes it. The "DataStore" collection keeps tests sharing
 * that name from running in parallel.
 */
using System;
using System.Linq;
using ArchestrA.Identity;
using IXRORIO.Client.DataStore;
using Xunit;

namespace IXRORIO.Tests
{
    [Collection("DataStore")]
    public class DataStoreClientTests
    {
        [Fact]
        public void SecretIsStoredReadListedGuardedAndDeleted()
        {
            // A GUID in the name keeps each run apart from secrets already in the store.
            var name = "Test." + Guid.NewGuid().ToString("N");
            var readers = new AccessControlEntry(WellKnownGroup.PowerUsers, AccessMask.Read);
            using (var client = new DataStoreClient())
            {
                Assert.Equal(ResultCode.Success, client.SetSecret(name, "s3cret".ToSecureString(), new AccessControlEntry(WellKnownGroup.Administrators, AccessMask.FullControl)).Result);
                Assert.Equal("s3cret", client.GetSecret(name).Value.ToUnsecureString());
                Assert.Contains(name, client.GetNames().Names);

                Assert.Equal(ResultCode.Success, client.AddAccessRule(name, readers).Result);
                // After the rule is added, the rules read back as the well-known Administrators
                // SID and then the Power Users SID.
                Assert.Equal(new[] { "S-1-5-32-544", "S-1-5-32-547" }, client.GetAccessControl(name).AccessRules.Select(r => r.Name));
                Assert.Equal(ResultCode.Success, client.CanAccess(name, AccessMask.FullControl).Result);
                Assert.Equal(ResultCode.Success, client.RemoveAccessRule(name, readers).Result);
                // Removing the read rule leaves only the Administrators rule.
                Assert.Single(client.GetAccessControl(name).AccessRules);

                Assert.Equal(ResultCode.Success, client.DeleteSecret(name).Result);
                // Once deleted, reading the secret reports ErrorNotFound.
                Assert.Equal(ResultCode.ErrorNotFound, client.GetSecret(name).Result);
            }
        }
    }
}
