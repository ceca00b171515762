/*
 * Defines the typed factory that builds an authenticator from a transport wrapper and a user
 * validator; AuthenticatorFactory stores and returns these per credential type.
 */
using System.Security.Cryptography.X509Certificates;
namespace Torleren.Platform.Transport.Authentication
{
    public interface IAuthenticatorFactory<TCredential> : IAuthenticatorFactory where TCredential : ICredential, new()
    {
        IAuthenticator<TCredential> CreateAuthenticator(ITransportWrapper<TCredential> transportWrapper, IUserValidator<TCredential> userValidator);
    }
}
