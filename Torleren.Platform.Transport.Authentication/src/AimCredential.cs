namespace Torleren.Platform.Transport.Authentication
{
    /// <summary>
    /// A user signed in at the identity manager (AIM): the user name and the access token it issued.
    /// </summary>
    public class AimCredential : ICredential
    {
        public AimCredential()
        {
        }

        public AimCredential(string userName, string token)
        {
            UserName = userName;
            Token = token;
        }

        public string UserName { get; set; }

        public string Token { get; set; }

        /// <summary>PSI sessions sign AIM credentials in themselves (SessionProxy.GetAuthenticator).</summary>
        public void Register()
        {
        }

        public override string ToString() => GetType().Name + "(" + UserName + ")";
    }

    /// <summary>
    /// The view-only sign-in used when no user is signed in.
    /// </summary>
    public class AnonymousCredential : AimCredential
    {
        public AnonymousCredential()
        {
        }

        public AnonymousCredential(string userName, string token)
            : base(userName, token)
        {
        }
    }

    /// <summary>
    /// The user an IO server signed a session in as; Token is "Failed" when it refused the token.
    /// </summary>
    public sealed class AimUserInfo : IUserInfo<AimCredential>
    {
        public AimUserInfo(string userName, string token)
        {
            UserName = userName;
            Token = token;
        }

        public string UserName { get; }

        public string Token { get; }
    }
}
