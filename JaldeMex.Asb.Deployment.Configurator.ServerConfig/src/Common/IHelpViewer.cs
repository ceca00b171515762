namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    /// <summary>
    /// Identifies the topic to display help for.
    /// </summary>
    /// <remarks>
    /// Assigned help topial id = product id + page id.
    /// For example, number 26070 was assigned to the Security Roles
    /// page of the ASB CCT product (id=26).
    /// </remarks>
    public enum HelpTopicId
    {
        /// <summary>
        /// No help topic
        /// </summary>
        None = 0,

        /// <summary>
        /// Computer Setup page
        /// </summary>
        ComputerSetup = 26030 + 30,

        /// <summary>
        /// Security Roles page
        /// </summary>
        SecurityRoles = 26030 + 40,

        /// <summary>
        /// Encryption page
        /// </summary>
        Encryption = 26030 + 50,

        /// <summary>
        /// Deployment Client page
        /// </summary>
        DeploymentClient = 26030 + 60,

        /// <summary>
        /// Deployment Server page
        /// </summary>
        DeploymentServer = 26030 + 70,

        /// <summary>
        /// OPC UA Server page
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Opc", Justification = "Spelled correctly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ua", Justification = "Spelled correctly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Ua", Justification = "Spelled correctly")]
        OpcUaServer = 26030 + 80,
    }

    /// <summary>
    /// Interface that allows for showing context help.
    /// </summary>
    public interface IHelpViewer
    {
        /// <summary>
        /// Shows the specified help topic.
        /// </summary>
        /// <param name="topicId">The topic id.</param>
        void ShowHelp(HelpTopicId topicId);
    }
}
