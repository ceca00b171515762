using System;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Represents the cache lock exception.
    /// </summary>
    [Serializable]
    internal sealed class CacheLockException : Exception
    {
        #region Private Fields

        /// <summary>
        /// Used when no message is given, so every lock failure carries a readable text; the status
        /// tells the causes apart.
        /// </summary>
        private const string DefaultMessage = "Cannot lock the cache store, it could be used by another user.";

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheLockException"/> class.
        /// </summary>
        /// <param name="status">
        /// The error status.
        /// </param>
        public CacheLockException(CacheLockErrorStatus status)
            : this(status, DefaultMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheLockException"/> class.
        /// </summary>
        /// <param name="status">
        /// The error status.
        /// </param>
        /// <param name="message">
        /// The error message.
        /// </param>
        public CacheLockException(CacheLockErrorStatus status, string message)
            : this(status, message, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheLockException"/> class.
        /// </summary>
        /// <param name="status">
        /// The error status.
        /// </param>
        /// <param name="message">
        /// The error message.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        public CacheLockException(CacheLockErrorStatus status, string message, Exception innerException)
            : base(message, innerException)
        {
            // Only the status is added to the base exception; ISerializable is not overridden, so
            // Status is not carried when the exception is serialized.
            this.Status = status;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets the error status of the lock.
        /// </summary>
        public CacheLockErrorStatus Status { get; private set; }

        #endregion Public Properties
    }
}
