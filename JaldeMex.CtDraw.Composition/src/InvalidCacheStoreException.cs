using System;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Exception thrown when the composition cache store is invalid or cannot be accessed.
    /// </summary>
    [Serializable]
    public sealed class InvalidCacheStoreException : Exception
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="InvalidCacheStoreException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public InvalidCacheStoreException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="InvalidCacheStoreException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public InvalidCacheStoreException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
