namespace IXRORIO.Security.ResourceProtection
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.AccessControl;

    /// <summary>
    /// The security provider class for directories.
    /// </summary>
    internal sealed class DirectorySecurityProvider : WindowsSecurityProvider<DirectorySecurity>, ISecurityResourceProvider
    {
        /// <inheritdoc />
        public bool IsPermanentResource => true;

        /// <inheritdoc />
        protected override bool IsContainer => true;

        /// <inheritdoc />
        protected override int ReadMask => (int)(FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize);

        /// <inheritdoc />
        protected override int ReadWriteMask => (int)(FileSystemRights.Modify | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Synchronize);

        /// <inheritdoc />
        protected override int FullControlMask => (int)FileSystemRights.FullControl;

        /// <inheritdoc />
        public object GetResourceObject(ISecureResource resource)
        {
            try
            {
                // A missing directory is created so that permissions can be applied to a new
                // install.
                var directoryInfo = new DirectoryInfo(resource.Path);

                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }

                return directoryInfo;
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
                ((DirectoryInfo)resource).SetAccessControl((DirectorySecurity)security);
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
        private static bool IsExpectedException(Exception ex) => ex is ArgumentException || ex is NotSupportedException || ex is IOException || ex is UnauthorizedAccessException;
    }
}
