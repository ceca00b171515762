namespace Torleren.PelnoVik
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using Torleren.PelnoVik.InterProcessComms;
    using Torleren.PelnoVik.PlatformMessages;
    using Torleren.PelnoVik.RuntimeConfiguration;
    using Torleren.Platform.Data;
    using Torleren.Platform.Transport;

    /// <summary>
    /// Managed helper of the platform host.
    /// </summary>
    public class PlatformHostManagedHelper : IDisposable
    {
        /// <summary>
        /// Private constructor.
        /// </summary>
        private PlatformHostManagedHelper()
        {
        }

        /// <summary>
        /// Empty bodies kept as instance methods; the suppression keeps them non-static.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Interop code")]
        private void Start()
        {
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Interop code")]
        private void Stop()
        {
        }

        /// <summary>
        /// Cleans up the object's resources.
        /// </summary>
        /// <param name="disposing">Indicate if the resources need disposing.</param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        /// <summary>
        /// Disposes the helper.
        /// </summary>
        public void Dispose()
        {
            // Nothing is held, so disposing only suppresses finalization.
            Dispose(true);

            GC.SuppressFinalize(this);
        }
    }
}
