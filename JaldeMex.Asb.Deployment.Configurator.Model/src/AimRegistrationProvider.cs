namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System.Security;
    using global::Scada.AIM.AimAuthenticationProvider;

    /// <summary>
    /// Used to register resource owner flow as well as client credential flow with Aim.
    /// </summary>
    public class AimRegistrationProvider : IAimRegistrationProvider
    {
        /// <summary>
        /// All registration calls are delegated to this provider, which is created for one AIM
        /// server address.
        /// </summary>
        private readonly IAimAuthenticationProvider aimAuthenticationProvider;

        /// <summary>
        /// Constructor for AIM registration provider.
        /// </summary>
        /// <param name="aimServerAddress">AIM Server address.</param>
        public AimRegistrationProvider(string aimServerAddress)
        {
            // The address is passed on as given; it is not checked here.
            this.aimAuthenticationProvider = new AimAuthenticationProvider(aimServerAddress);
        }

        /// <summary>
        /// This method provides functionality to perform registraiton of resource owner flow with Aim.
        /// </summary>
        /// <param name="clientId">ClientId.</param>
        /// <param name="clientSecret"> Client Secret.</param>
        /// <param name="userName">UserName.</param>
        /// <param name="userPassword">User Password.</param>
        /// <returns>A boolean value indicating the requested configuration was successful or not.</returns>
        public bool RegisterResourceOwnerFlowWithAim(string clientId, string clientSecret, string userName, SecureString userPassword)
        {
            return this.aimAuthenticationProvider.RegisterResourceOwnerFlowWithAim(clientId, clientSecret, userName, userPassword);
        }

        /// <summary>
        /// This method provides functionality to perform registraiton of client credential flow with Aim.
        /// </summary>
        /// <param name="clientId">ClientId.</param>
        /// <param name="clientSecret"> Client Secret.</param>
        /// <param name="userName">UserName.</param>
        /// <param name="userPassword">User Password.</param>
        /// <returns>A boolean value indicating the requested configuration was successful or not.</returns>
        public bool RegisterClientCredentialsFlowWithAim(string clientId, string clientSecret, string userName, SecureString userPassword)
        {
            return this.aimAuthenticationProvider.RegisterClientCredentialsFlowWithAim(clientId, clientSecret, userName, userPassword);
        }
    }
}
