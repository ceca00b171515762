namespace IXRORIO.Security.ResourceProtection
{
    using System;

    /// <summary>
    /// Exception thrown when an error occurs while testing or applying a security resource.
    /// </summary>
    internal sealed class SecureResourceException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecureResourceException" /> class.
        /// </summary>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public SecureResourceException(Exception innerException)
            : base(string.Empty, innerException)
        {
            // The base constructor has already run, so this check only rejects a null cause.
            ThrowHelper.VerifyArgumentNotNull(innerException, nameof(innerException));
        }
    }
}
