/*
 * Wraps an authentication message's bytes so they can be passed to native code. Static factories
 * build Validate, Complete and Close messages through CreateMessage. NativeMessage copies the
 * bytes into unmanaged memory on first read and caches the pointer. Dispose frees that copy, and a
 * later NativeMessage read allocates a fresh one.
 */
using System;
using System.Runtime.InteropServices;
using Torleren.Platform.Transport.Authentication;

namespace Torleren.Authentication.Windows
{
    public partial class WindowsAuthenticationMessage : AuthenticationMessage<WindowsCredential>, IDisposable
    {
        /// <summary>
        /// Unmanaged copy of base.Data, owned by this object; null until NativeMessage first runs
        /// and again after FreeNativeMessage.
        /// </summary>
        private unsafe AUTH_SESSION_MSG* m_nativeMessage;

        public static unsafe WindowsAuthenticationMessage CreateValidateMessage(uint hSession, byte* pToken, uint length)
        {
            return WindowsAuthenticationMessage.CreateMessage(AUTH_SESSION_MSG_TYPE.Validate, hSession, 0U, pToken, length);
        }

        public static unsafe WindowsAuthenticationMessage CreateCompleteMessage(uint hSession, byte* pToken, uint length)
        {
            return WindowsAuthenticationMessage.CreateMessage(AUTH_SESSION_MSG_TYPE.Complete, hSession, 0U, pToken, length);
        }

        public static unsafe WindowsAuthenticationMessage CreateCloseMessage(uint hSession, uint error)
        {
            // A close message carries no token, so the pointer is null and the length is 0; the
            // error code fills the slot the other factories set to 0.
            return WindowsAuthenticationMessage.CreateMessage(AUTH_SESSION_MSG_TYPE.Close, hSession, error, null, 0U);
        }

        public unsafe AUTH_SESSION_MSG* NativeMessage
        {
            get
            {
                if (m_nativeMessage == null)
                {
                    // The whole buffer is copied once and cached, so changes made to Data
                    // afterwards do not reach the native copy until it is freed and rebuilt.
                    int length = base.Data.Length;
                    AUTH_SESSION_MSG* nativeMessage = (AUTH_SESSION_MSG*)Marshal.AllocHGlobal(length).ToPointer();
                    if (nativeMessage != null)
                    {
                        Marshal.Copy(base.Data, 0, new IntPtr(nativeMessage), length);
                        m_nativeMessage = nativeMessage;
                    }
                }
                return m_nativeMessage;
            }
        }

        public unsafe WindowsAuthenticationMessage(byte[] data) : base(data)
        {
            m_nativeMessage = null;
        }

        private unsafe void FreeNativeMessage()
        {
            AUTH_SESSION_MSG* nativeMessage = m_nativeMessage;
            if (nativeMessage != null)
            {
                Marshal.FreeHGlobal(new IntPtr(nativeMessage));
                m_nativeMessage = null;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                FreeNativeMessage();
            }
        }

        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps this object reachable until Dispose(true) has finished freeing the native
            // memory.
            GC.KeepAlive(this);
        }
    }
}
