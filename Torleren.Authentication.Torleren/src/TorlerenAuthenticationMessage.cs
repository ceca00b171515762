namespace Torleren.Authentication.Torleren
{
    using global::Torleren.Platform.Transport.Authentication;
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Torleren authentication message.
    /// </summary>
    public partial class TorlerenAuthenticationMessage : AuthenticationMessage<TorlerenCredential>, IDisposable
    {
        private unsafe AUTHENTICATION_MESSAGE* m_nativeMessage;

        /// <summary>
        /// Takes ownership of the native buffer: the caller's pointer is nulled so the buffer is
        /// freed only through this object's Dispose. Returns null when the incoming pointer is
        /// null.
        /// </summary>
        private static unsafe TorlerenAuthenticationMessage CreateMessage(AUTHENTICATION_MESSAGE** pNativeMessage, UInt32 length)
        {
            TorlerenAuthenticationMessage message = null;

            if (*pNativeMessage != null)
            {
                Byte[] data = new byte[length];
                // length must not exceed the native buffer's size; the copy trusts it as given.
                Marshal.Copy((IntPtr)(*pNativeMessage), data, 0, (Int32)length);
                message = new TorlerenAuthenticationMessage(data);
                // Keeps the original native buffer rather than reallocating, so NativeMessage
                // returns the same pointer that came in.
                message.m_nativeMessage = *pNativeMessage;
                *pNativeMessage = null;
            }

            return message;
        }

        /// <summary>
        /// Gets the native.
        /// </summary>
        /// <value>The native.
        /// </value>
        public unsafe AUTHENTICATION_MESSAGE* NativeMessage
        {
            get
            {
                // Allocates lazily from Data on first access and caches it; later changes to Data
                // are not reflected.
                if ((this.m_nativeMessage == null))
                {
                    System.Byte[] data = this.Data;
                    System.Int32 length = data.Length;

                    System.Byte* buffer = (System.Byte*)AllocMem((UInt32)length);

                    // On allocation failure the getter returns null and retries on the next
                    // access.
                    if (buffer != null)
                    {
                        Marshal.Copy(data, 0, (IntPtr)buffer, length);
                        this.m_nativeMessage = (AUTHENTICATION_MESSAGE*)buffer;
                    }
                }

                return this.m_nativeMessage;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TorlerenAuthenticationMessage"/> class.
        /// </summary>
        /// <param name="data">The data.
        /// </param>
        public unsafe TorlerenAuthenticationMessage(Byte[] data)
            : base(data)
        {
            this.m_nativeMessage = null;
        }

        private unsafe void FreeMemory()
        {
            if ((this.m_nativeMessage != null))
            {
                FreeMem(this.m_nativeMessage);
                this.m_nativeMessage = null;
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.I1)] System.Boolean disposing)
        {
            // Native memory is released only on explicit Dispose; no finalizer is shown, so an
            // undisposed message keeps its buffer.
            if (disposing)
            {
                this.FreeMemory();
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public sealed override void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion
    }
}
