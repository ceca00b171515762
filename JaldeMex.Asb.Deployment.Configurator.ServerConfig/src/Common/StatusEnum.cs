namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Enumerates statuses that can be recorded per each feature per each computer setup step.
    /// </summary>
    [SuppressMessage("Microsoft.StyleCop.CSharp.DocumentationRules", "SA1602:EnumerationItemsMustBeDocumented", Justification = "It is not necessary to document self-explanatory enumeration values")]
    public enum StatusEnum
    {
        /// <summary>
        /// The default value, so a status that was never set reads as NotConfigured.
        /// </summary>
        NotConfigured,
        Configured,
        Error,
        Warning
    }
}
