/*
 * Defines the check that decides whether a user's info is accepted, returning true or false.
 */
using System.Security.Cryptography.X509Certificates;

namespace Torleren.Platform.Transport.Authentication
{
    public interface IUserValidator<TCredential> : IUserValidator where TCredential : ICredential, new()
    {
        bool Validate(IUserInfo<TCredential> userInfo);
    }
}
