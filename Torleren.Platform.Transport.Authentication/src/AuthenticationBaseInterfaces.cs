namespace Torleren.Platform.Transport.Authentication
{
    // The non-generic bases of IAuthenticator<T>, IAuthenticatorFactory<T> and IUserValidator<T>, so
    // objects for different credential types can be held together.

    public interface IAuthenticator
    {
    }

    public interface IAuthenticatorFactory
    {
    }

    public interface IUserValidator
    {
    }
}
