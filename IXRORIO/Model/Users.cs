/*
 * Carries sign-in data: a token of one of three kinds (anonymous, a user name with a password, or
 * a JWT string) and how valid its credentials were found. It also holds the results of
 * authenticating and of setting a session's user, each with an ErrorCode.
 */
namespace IXRORIO.Model
{
    using System;

    public enum UserTokenType
    {
        Anonymous,
        UserName,
        JWT
    }

    public enum CredentialValidity
    {
        Unknown,
        Valid,
        Expired,
        InvalidUserNameOrPassword
    }

    public sealed class UserToken
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string Token { get; set; }

        public UserTokenType TokenType { get; set; }

        public CredentialValidity Validity { get; set; }
    }

    public sealed class UserAuthenticationResult
    {
        public ErrorCode ErrorCode { get; set; }

        public UserToken UserToken { get; set; }

        public DateTime ValidTo { get; set; }
    }

    public sealed class SetSessionUserResult
    {
        public ErrorCode ErrorCode { get; set; }
    }
}
