namespace Torleren.Configurator.OpcUaServer
{
    /// <summary>
    /// Help Topic Id.
    /// </summary>
    public enum HelpTopicId
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// WWFeature Computer Setup Help
        /// </summary>
        ComputerSetup = 26060,

        /// <summary>
        /// WWFeature Security Roles Help
        /// </summary>
        SecurityRoles = 26070,

        /// <summary>
        /// WWFeature Encryption Help
        /// </summary>
        Encryption = 26080,

        /// <summary>
        /// WWFeature Deployment Client Help
        /// </summary>
        DeploymentClient = 26090,

        /// <summary>
        /// WWFeature Deployment Server Help
        /// </summary>
        DeploymentServer = 26100,

        /// <summary>
        /// OPC UA Server Help
        /// </summary>
        OpcUaServer = 26110,
    }
}
