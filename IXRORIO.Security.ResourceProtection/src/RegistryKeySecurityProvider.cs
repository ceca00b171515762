namespace IXRORIO.Security.ResourceProtection
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.AccessControl;
    using Microsoft.Win32;

    /// <summary>
    /// The security provider class for registry keys.
    /// </summary>
    internal sealed class RegistryKeySecurityProvider : WindowsSecurityProvider<RegistrySecurity>, ISecurityResourceProvider
    {
        /// <inheritdoc />
        public bool IsPermanentResource => true;

        /// <inheritdoc />
        protected override bool IsContainer => true;

        /// <inheritdoc />
        protected override int ReadMask => (int)RegistryRights.ReadKey;

        /// <inheritdoc />
        protected override int ReadWriteMask => (int)(RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.Delete);

        /// <inheritdoc />
        protected override int FullControlMask => (int)RegistryRights.FullControl;

        /// <inheritdoc />
        public object GetResourceObject(ISecureResource resource)
        {
            try
            {
                // The path must start with a hive name followed by a backslash.
                int length = resource.Path.IndexOf('\\');
                if (length == -1)
                {
                    // A path with no backslash has no subkey, so it is rejected as an I/O error
                    // and wrapped below.
                    throw new IOException("The parameter is incorrect.");
                }

                RegistryKey key;
                // Hive names are compared in upper case, so any case is accepted; only these three
                // hives are supported.
                switch (resource.Path.Substring(0, length).ToUpperInvariant())
                {
                    case "HKEY_LOCAL_MACHINE":
                        key = Registry.LocalMachine;
                        break;

                    case "HKEY_CURRENT_USER":
                        key = Registry.CurrentUser;
                        break;

                    case "HKEY_CLASSES_ROOT":
                        key = Registry.ClassesRoot;
                        break;

                    default:
                        throw new IOException("The parameter is incorrect.");
                }

                // From .Net notes from CreateSubKey: Two keys that differ only in case are considered to be the same.
                return key.CreateSubKey(resource.Path.Substring(length + 1));
            }
            catch (Exception ex) when (IsExpectedException(ex))
            {
                throw new SecureResourceException(ex);
            }
        }

        /// <inheritdoc />
        public object GetSecurity(IEnumerable<(string, SecureResourceAccessRights)> rules)
        {
            return CreateAccessControlList(rules);
        }

        /// <inheritdoc />
        public void ApplySecurity(object resource, object security)
        {
            try
            {
                ((RegistryKey)resource).SetAccessControl((RegistrySecurity)security);
            }
            catch (Exception ex) when (IsExpectedException(ex))
            {
                throw new SecureResourceException(ex);
            }
        }

        /// <summary>
        /// Determines whether the <paramref name="ex"/> is of expected type. When an exception is of expected type it needs to be handled apart from the others, otherwise should be rethrown.
        /// </summary>
        /// <param name="ex">The exception cause.</param>
        /// <returns><see langword="true"/> when the <paramref name="ex"/> is of the expected type; otherwise <see langword="false"/>.</returns>
        private static bool IsExpectedException(Exception ex) => ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException;
    }
}
