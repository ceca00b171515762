// Stand-in for the Melnovo Connect cloud sign-in (Melnovo.Scada.Cloud.AuthenticationProvider): the cloud identity
// service cannot be reached here, so a sign-in never succeeds (Login gives no user) and signing out always does.
using System.Threading.Tasks;

namespace Melnovo.Scada.Cloud.AuthenticationProvider
{
    /// <summary>The signed-in cloud user.</summary>
    public class UserDetails
    {
        public string Name { get; set; }

        public string Email { get; set; }

        public string AccountName { get; set; }

        public string Avatar { get; set; }
    }

    public interface IMelnovoConnectProvider
    {
        /// <summary>Signs in; null when the sign-in did not succeed.</summary>
        Task<UserDetails> Login();

        Task<bool> Logout();
    }

    public class MelnovoConnectProvider : IMelnovoConnectProvider
    {
        public MelnovoConnectProvider(string signInUrl)
        {
            this.SignInUrl = signInUrl;
        }

        public string SignInUrl { get; }

        public Task<UserDetails> Login()
        {
            return Task.FromResult<UserDetails>(null);
        }

        public Task<bool> Logout()
        {
            return Task.FromResult(true);
        }
    }
}
