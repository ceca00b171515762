namespace IXRORIO.Security.ResourceProtection
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.AccessControl;

    /// <summary>
    /// The security provider class for files.
    /// </summary>
    internal sealed class FileSecurityProvider : WindowsSecurityProvider<FileSecurity>, ISecurityResourceProvider
    {
        /// <inheritdoc />
        public bool IsPermanentResource => true;

        /// <inheritdoc />
        protected override bool IsContainer => false;

        /// <inheritdoc />
        protected override int ReadMask => (int)(FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize);

        /// <inheritdoc />
        protected override int ReadWriteMask => (int)(FileSystemRights.Modify | FileSystemRights.Synchronize);

        /// <inheritdoc />
        protected override int FullControlMask => (int)FileSystemRights.FullControl;

        /// <inheritdoc />
        public object GetResourceObject(ISecureResource resource)
        {
            try
            {
                var fileInfo = new FileInfo(resource.Path);

                if (!fileInfo.Exists)
                {
                    // An empty file is created and its stream closed at once, so no handle stays
                    // open when permissions are set.
                    using (fileInfo.Create())
                    {
                    }
                }

                // This check runs after creation, so the file may already exist when an invalid
                // name is rejected.
                if (Path.GetFileName(resource.Path).IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    // This is caught just below and wrapped like the other path errors.
                    throw new NotSupportedException();
                }

                return fileInfo;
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
                ((FileInfo)resource).SetAccessControl((FileSecurity)security);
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
