/*
 * Exposes the user name tied to a credential type's authentication.
 */
using System.Security.Cryptography.X509Certificates;

namespace Torleren.Platform.Transport.Authentication
{
    public interface IUserInfo<TCredential> where TCredential : ICredential, new()
    {
        string UserName { get; }

    }
}
