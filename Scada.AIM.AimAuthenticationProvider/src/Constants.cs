using System;

namespace Scada.AIM.AimAuthenticationProvider
{
    /// <summary>
    /// Shared literals for building the token address and client ids.
    /// </summary>
    internal class Constants
    {
        /// <summary>
        /// Gets the relative path to the identity manager service.
        /// </summary>
        public const String IdentityManagerServiceRelativePath = "/identitymanager";

        /// <summary>
        /// Gets the suffix appended to a client id for the client credentials flow.
        /// </summary>
        public const String ClientCredentialsFlowClientId = ".ClientCred";

        public Constants()
        {
        }
    }
}
