using System;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// The exception that is thrown when an error occurs during library object tracking (persisting) or because of wrong usage in the tracking API call
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237", Justification="No serialization needed")]
    public class LibraryTrackerException : Exception
    {
        #region Public
        /// <summary>
        /// Initializes a new instance of LibraryTrackerException with the specified message
        /// </summary>
        /// <param name="message">The message for the exception</param>
        public LibraryTrackerException(string message)
            : base(message)
        {
        }
        /// <summary>
        /// Initializes a new instance of LibraryTrackerException with the specified message and inner exception
        /// </summary>
        /// <param name="message">The message for the exception</param>
        /// <param name="innerException">The inner exception</param>
        public LibraryTrackerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        #endregion
    }
}
