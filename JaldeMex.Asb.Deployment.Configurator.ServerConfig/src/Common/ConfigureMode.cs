namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    /// <summary>
    /// The possible values for configure mode.
    /// </summary>
    public enum ConfigureMode
    {
        /// <summary>
        /// Performing the install for the first time.
        /// </summary>
        New,

        /// <summary>
        /// Performing the install to update the existing installation.
        /// </summary>
        Update,

        /// <summary>
        /// Performing the install to migrate the configuration from the 
        /// earlier installation.
        /// </summary>
        Migrate
    }
}
