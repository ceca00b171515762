/*
 * Holds a login id and a two-part credential handle, starting at id 0 and at the invalid handle
 * sentinel; Register passes registration on to WindowsAuthenticator.
 */
using System.Runtime.InteropServices;
using Torleren.Platform.Transport.Authentication;

namespace Torleren.Authentication.Windows
{
    public class WindowsCredential : ICredential
    {
        public WindowsCredential()
        {
            this.m_loginId = 0U;
            this.m_hCredential.InvalidateHandle();
        }

        public virtual void Register()
        {
            WindowsAuthenticator.Register();
        }

        public uint LoginId
        {
            get
            {
                return this.m_loginId;
            }
        }

        private WindowsCredential.CredentialHandle m_hCredential;

        private uint m_loginId;

        private struct CredentialHandle
        {
            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsValidHandle()
            {
                // A handle counts as valid only when neither half is ulong.MaxValue, so a handle
                // with just one half at that value is still invalid.
                return this.dwLower != ulong.MaxValue && this.dwUpper != ulong.MaxValue;
            }

            public void InvalidateHandle()
            {
                // Setting both halves to ulong.MaxValue gives the sentinel that IsValidHandle
                // rejects.
                this.dwUpper = ulong.MaxValue;
                this.dwLower = ulong.MaxValue;
            }

            public void SetHandle(ulong dwLower, ulong dwUpper)
            {
                this.dwLower = dwLower;
                this.dwUpper = dwUpper;
            }

            public ulong dwLower;

            public ulong dwUpper;
        }
    }
}
