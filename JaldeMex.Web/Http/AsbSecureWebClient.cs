/*
 * Builds a new AsbWebClient on each property read, always for the same base address and differing
 * only in the bearer token it carries. The token response given at construction serves user
 * access. System access reuses that response while it is present and not an error; otherwise it
 * fetches a client-credentials token and stores it in the same field, so later UserAccess reads
 * send that token too.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using ArchestrA.Identity;

namespace JaldeMex.Web.Http
{
    /// <summary>
    /// An ASB service reached with a token: SystemAccess and UserAccess send the bearer token, UncheckedAccess none.
    /// </summary>
    public interface IAsbSecureWebClient
    {
        AsbWebClient SystemAccess { get; }

        AsbWebClient UserAccess { get; }

        AsbWebClient UncheckedAccess { get; }
    }

    public class AsbSecureWebClient : IAsbSecureWebClient
    {
        private readonly IAsbTokenWebClient tokenClient;
        private ITokenResponse tokenResponse;

        public AsbSecureWebClient(string baseAddress, ITokenResponse tokenResponse, IAsbTokenWebClient tokenClient)
        {
            this.BaseAddress = baseAddress;
            this.tokenResponse = tokenResponse;
            this.tokenClient = tokenClient;
        }

        public string BaseAddress { get; }

        public AsbWebClient SystemAccess => new AsbWebClient(this.BaseAddress, this.GetSystemToken());

        public AsbWebClient UserAccess => new AsbWebClient(this.BaseAddress, ToPlain(this.tokenResponse.AccessToken));

        public AsbWebClient UncheckedAccess => new AsbWebClient(this.BaseAddress);

        private string GetSystemToken()
        {
            // A failed user token is replaced by a fresh client-credentials token.
            if (this.tokenResponse == null || this.tokenResponse.IsError)
            {
                // Blocks the calling thread until the token request completes, and a failure of
                // that request propagates out of SystemAccess.
                this.tokenResponse = this.tokenClient.GetTokenAsync().GetAwaiter().GetResult();
            }

            return ToPlain(this.tokenResponse.AccessToken);
        }

        private static string ToPlain(SecureString value)
        {
            if (value == null)
            {
                return null;
            }

            // The secure string is copied into an unmanaged buffer and read into a managed string.
            // The buffer is then zeroed and freed, even if the read throws.
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
