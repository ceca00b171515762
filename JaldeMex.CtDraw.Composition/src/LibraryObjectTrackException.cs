using System;


namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// The exception that is thrown when an error occurs during library object tracking
    /// </summary>
    [Serializable]
    sealed class LibraryObjectTrackException : LibraryTrackerException
    {
        #region Private
        /// <summary>
        /// The default message of the exception
        /// </summary>
        private const string DefaultMessage = "Failed to track library object.";
        #endregion

        #region Public
        /// <summary>
        /// Initializes a new instance of LibraryObjectTrackException
        /// </summary>
        public LibraryObjectTrackException()
            : this(DefaultMessage)
        {
        }
        /// <summary>
        /// Initializes a new instance of LibraryObjectTrackException with the specified message
        /// </summary>
        /// <param name="message">The message for the exception</param>
        public LibraryObjectTrackException(string message)
            : this(message, null)
        {
        }
        /// <summary>
        /// Initializes a new instance of LibraryObjectTrackException with the specified message and inner exception
        /// </summary>
        /// <param name="message">The message for the exception</param>
        /// <param name="innerException">The inner exception</param>
        public LibraryObjectTrackException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        /// <summary>
        /// Gets the full exception message including the messages from all inner exceptions
        /// </summary>
        /// <param name="ex">The exception to get full message for</param>
        /// <returns>The full exception message</returns>
        public static string GetFullMessage(Exception ex)
        {
            // A null exception gives an empty string, not null.
            var message = string.Empty;
            if (ex != null)
            {
                message = ex.Message;
                if (ex.InnerException != null)
                {
                    // Recurses down the chain, so each inner message appears on its own line after
                    // its outer one. For example, "A" wrapping "B" gives "A\r\nB".
                    message += Environment.NewLine + GetFullMessage(ex.InnerException);
                }
            }

            return message;
        }
        #endregion
    }
}
