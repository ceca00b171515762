/*
 * Credential types implement Register, which AuthenticatorFactory calls on a fresh instance when
 * no factory is stored for that type.
 */
namespace Torleren.Platform.Transport.Authentication
{
    public interface ICredential
    {
		void Register();
	}
}
