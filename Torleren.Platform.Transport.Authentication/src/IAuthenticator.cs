/*
 * Defines an authenticator bound to one credential type. Authenticate starts a run for a
 * credential and returns an ITask, and UserInfo exposes the user the run concerns.
 */
using Torleren.Platform.Tasks;
using System;
using System.Security.Cryptography.X509Certificates;
namespace Torleren.Platform.Transport.Authentication
{
    public interface IAuthenticator<TCredential> : IAuthenticator, IDisposable where TCredential : ICredential, new()
    {
        IUserInfo<TCredential> UserInfo { get; }

        ITask Authenticate(TCredential credential);
    }
}
