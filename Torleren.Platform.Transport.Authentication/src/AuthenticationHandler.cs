/*
 * Declares the callback signature for handling a received authentication message.
 */
namespace Torleren.Platform.Transport.Authentication
{
    public delegate void AuthenticationMessageHandler(object sender, IMessage message );
}
