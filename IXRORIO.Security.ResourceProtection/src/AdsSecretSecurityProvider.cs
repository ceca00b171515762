namespace IXRORIO.Security.ResourceProtection
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Principal;
    using IXRORIO.Client.DataStore;

    /// <summary>
    /// The security provide class for alternate data streams secrets.
    /// </summary>
    internal sealed class AdsSecretSecurityProvider : ISecurityResourceProvider
    {
        /// <summary>
        /// Security descriptor for the secret (name stream) to be created.
        /// </summary>
        private static readonly AccessControlEntry Administrators = new AccessControlEntry(WellKnownGroup.Administrators, AccessMask.FullControl);

        /// <inheritdoc />
        public bool IsPermanentResource => true;

        /// <inheritdoc />
        public object GetResourceObject(ISecureResource resource)
        {
            return resource.Path;
        }

        /// <inheritdoc />
        public object GetSecurity(IEnumerable<(string, SecureResourceAccessRights)> rules)
        {
            // Each rule yields two entries, one as a group and one as a user, for the same SID and
            // access; only Read maps to read access and every other value becomes full control.
            return rules.SelectMany(r => new[]
            {
                AccessControlEntry.CreateForGroup(new SecurityIdentifier(r.Item1), r.Item2 == SecureResourceAccessRights.Read ? AccessMask.Read : AccessMask.FullControl),
                AccessControlEntry.CreateForUser(new SecurityIdentifier(r.Item1), r.Item2 == SecureResourceAccessRights.Read ? AccessMask.Read : AccessMask.FullControl)
            }).ToList();
        }

        /// <inheritdoc />
        public void ApplySecurity(object resource, object security)
        {
            var path = (string)resource;

            var dataStoreClient = new DataStoreClient();

            // We need to explicitly check the current access rules because SetSecret is
            // checking against node access control not secret access control
            var result = dataStoreClient.GetAccessControl(path);

            try
            {
                switch (result.Result)
                {
                    // We need to perform this action only the first time we create the secret, otherwise continue
                    case ResultCode.ErrorNotFound:
                        {
                            // A placeholder value creates the secret with administrators only, and
                            // the configured rules are added afterwards.
                            CheckResult(dataStoreClient.SetSecret(path, StringExtensions.ToSecureString(" "), Administrators));

                            break;
                        }

                    case ResultCode.ErrorIntegrityReadingStoreContent:
                    case ResultCode.ErrorAccessDenied:
                        // Content that cannot be read or access that is refused stops the update
                        // before any rule is touched.
                        throw new InvalidOperationException(result.ErrorMessage);

                    default:
                        break;
                }

                // Old rules are removed before new ones are added, so the secret ends up with only
                // the configured rules plus the administrators entry.
                RemoveAccessRules(dataStoreClient, path, result.AccessRules);

                AddAccessRules(dataStoreClient, path, (IEnumerable<AccessControlEntry>)security);
            }
            catch (Exception ex) when (IsExpectedException(ex))
            {
                // Only store failures are wrapped; any other exception passes up unchanged.
                throw new SecureResourceException(ex);
            }
        }

        /// <summary>
        /// Checks the <paramref name="storageResult"/> and throws when it reports an error.
        /// </summary>
        /// <param name="storageResult">The result of the storage operation.</param>
        /// <exception cref="InvalidOperationException">The error reported by <paramref name="storageResult"/>.</exception>
        /// <exception cref="UnauthorizedAccessException">The error reported by <paramref name="storageResult"/>.</exception>
        private static void CheckResult(StorageResult storageResult)
        {
            switch (storageResult.Result)
            {
                // A secret that is missing when a rule is changed counts as an error in this step.
                case ResultCode.ErrorNotFound:
                case ResultCode.ErrorIntegrityReadingStoreContent:
                    throw new InvalidOperationException(storageResult.ErrorMessage);

                case ResultCode.ErrorAccessDenied:
                    throw new UnauthorizedAccessException(storageResult.ErrorMessage);

                default:
                    break;
            }
        }

        /// <summary>
        /// Determines whether the <paramref name="ex"/> is of expected type. When an exception is of expected type it needs to be handled apart from the others, otherwise should be rethrown.
        /// </summary>
        /// <param name="ex">The exception cause.</param>
        /// <returns><see langword="true"/> when the <paramref name="ex"/> is of the expected type; otherwise <see langword="false"/>.</returns>
        private static bool IsExpectedException(Exception ex) => ex is InvalidOperationException || ex is UnauthorizedAccessException;

        /// <summary>
        /// Remove the access rules for the alternate data stream secret.
        /// </summary>
        private static void RemoveAccessRules(IDataStoreClient dataStoreClient, string path, IEnumerable<AccessControlEntry> security)
        {
            //  So far, administrators is always the creator and therefore owner of the secrets
            // if a non-administrator account reads a secret it will fail because this account
            // is the first entry on the access control list

            if (security == null)
            {
                // A secret that was just created has no rules to remove.
                return;
            }

            // The administrators entry is always kept, so the secret never loses its owner group.
            foreach (var entry in security.Where(r => !string.Equals(r.Name, Administrators.Name, StringComparison.OrdinalIgnoreCase)))
            {
                CheckResult(dataStoreClient.RemoveAccessRule(path, entry));
            }
        }

        /// <summary>
        /// Adds the access rules for the alternate data stream secret.
        /// </summary>
        private static void AddAccessRules(IDataStoreClient dataStoreClient, string path, IEnumerable<AccessControlEntry> security)
        {
            foreach (var entry in security)
            {
                CheckResult(dataStoreClient.AddAccessRule(path, entry));
            }
        }
    }
}
