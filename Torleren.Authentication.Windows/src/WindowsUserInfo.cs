using Torleren.Platform.Transport.Authentication;

namespace Torleren.Authentication.Windows
{
    /// <summary>
    /// A user signed in with Windows credentials, with the login key the native side asks for.
    /// </summary>
    public class WindowsUserInfo : IUserInfo<WindowsCredential>
    {
        public WindowsUserInfo(string userName, byte[] loginKeyData)
        {
            UserName = userName;
            LoginKeyData = loginKeyData;
        }

        public string UserName { get; private set; }

        public byte[] LoginKeyData { get; private set; }
    }
}
