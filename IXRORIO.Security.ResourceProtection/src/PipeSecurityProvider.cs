/*
 * Supplies pipe-specific rights masks to the shared WindowsSecurityProvider base and marks pipes
 * as non-permanent resources. Only GetSecurity does work here, passing the rules to the inherited
 * CreateAccessControlList. Resolving a pipe from a resource path and applying security to it are
 * both rejected.
 */
namespace IXRORIO.Security.ResourceProtection
{
    using System;
    using System.Collections.Generic;
    using System.IO.Pipes;
    using System.Security.AccessControl;

    /// <summary>
    /// The security provider class for windows pipes.
    /// </summary>
    internal sealed class PipeSecurityProvider : WindowsSecurityProvider<PipeSecurity>, ISecurityResourceProvider
    {
        /// <inheritdoc />
        public bool IsPermanentResource => false;

        /// <inheritdoc />
        protected override bool IsContainer => false;

        /// <inheritdoc />
        protected override int ReadMask => (int)(PipeAccessRights.Read | PipeAccessRights.Synchronize);

        /// <inheritdoc />
        protected override int ReadWriteMask => (int)(PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance | PipeAccessRights.Synchronize);

        /// <inheritdoc />
        protected override int FullControlMask => (int)PipeAccessRights.FullControl;

        /// <inheritdoc />
        public object GetResourceObject(ISecureResource resource)
        {
            // No pipe object is produced from a resource path, so callers get
            // NotSupportedException here.
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public object GetSecurity(IEnumerable<(string, SecureResourceAccessRights)> rules)
        {
            return CreateAccessControlList(rules);
        }

        /// <inheritdoc />
        public void ApplySecurity(object resource, object security)
        {
            // The exception is not wrapped in SecureResourceException, unlike the other providers'
            // failures.
            throw new NotSupportedException();
        }
    }
}
