namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    /// <summary>
    /// Enumerates names of XML attributes that can be accessed via the <see cref="IConfigurationStatus"/> interface
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.StyleCop.CSharp.DocumentationRules", "SA1602:EnumerationItemsMustBeDocumented", Justification = "It is not necessary to document self-explanatory enumeration values")]
    public enum AttributeNameEnum
    {
        /// <summary>
        /// Status
        /// </summary>
        Status,

        /// <summary>
        /// FeatureName
        /// </summary>
        FeatureName,

        /// <summary>
        /// ProductName
        /// </summary>
        ProductName,

        /// <summary>
        /// The version string.
        /// </summary>
        VersionString
    }
}
