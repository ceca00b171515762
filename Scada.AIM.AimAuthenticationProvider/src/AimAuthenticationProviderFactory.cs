using System;
using JaldeMex.Asb.Core;

namespace Scada.AIM.AimAuthenticationProvider
{
    /// <summary>
    /// Implements IRepositoryConnectionFactory for AIM authentication APIs. Provides the ability
    /// to dependency inject a mock instance IAimAuthenticationProvider. A mock instance may be needed 
    /// for unit test of AIM-ASB code that requires authentication support.
    /// </summary>
    public class AimAuthenticationProviderFactory : IRepositoryConnectionFactory<IAimAuthenticationProvider>, IDisposable
    {
        /// <summary>
        /// One provider shared by every OpenConnection call; tests can substitute their own
        /// IAimAuthenticationProvider.
        /// </summary>
        IAimAuthenticationProvider aimAuthenticationProvider;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aimServerAddress">The address of the AIM server.</param>
        public AimAuthenticationProviderFactory(String aimServerAddress)
        {
            aimAuthenticationProvider = new AimAuthenticationProvider(aimServerAddress);
        }

        /// <summary>
        /// Returns the same instance each time, and null once the factory has been disposed.
        /// </summary>
        public IAimAuthenticationProvider OpenConnection()
        {
            return aimAuthenticationProvider;
        }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose do nothing.
            if (aimAuthenticationProvider != null)
            {
                aimAuthenticationProvider.Dispose();
                aimAuthenticationProvider = null;
            }
        }
    }
}
