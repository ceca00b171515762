/*
 * Pairs a received authentication message with the session it arrived on, so handlers know which
 * session to answer.
 */
namespace Torleren.Platform.Transport.Authentication
{
    public class AuthenticationMessageEventArgs
    {
        public ISession Session { get; private set; }
        public IMessage Message { get; private set; }
        public AuthenticationMessageEventArgs(ISession session, IMessage message)
        {
            Session = session;
            Message = message;
        }
    }
}
