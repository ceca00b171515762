namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    /// <summary>
    /// This interface is used in order to being able to replace WWLogger
    /// with a mock logger that can log into passed XML element. This is
    /// useful when we want to log something into the same log file.
    /// </summary>
    public interface IWWFeatureLogger
    {
        /// <summary>
        /// Gets or sets the name of the product.
        /// </summary>
        /// <value>
        /// The name of the product.
        /// </value>
        string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the name of the feature.
        /// </summary>
        /// <value>
        /// The name of the feature.
        /// </value>
        string FeatureName { get; set; }

        /// <summary>
        /// Writes the line.
        /// </summary>
        /// <param name="longMessage">The long message.</param>
        /// <param name="shortMessage">The short message.</param>
        /// <param name="action">The action.</param>
        /// <param name="messageType">Type of the message.</param>
        void WriteLine(string longMessage, string shortMessage, string action, string messageType);
    }
}
