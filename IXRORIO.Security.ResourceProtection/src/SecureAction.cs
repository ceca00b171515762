namespace IXRORIO.Security.ResourceProtection
{
    using System.Text.Json;

    /// <summary>
    /// The secure action class.
    /// </summary>
    internal sealed class SecureAction : ISecureAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecureAction" /> class.
        /// </summary>
        /// <param name="name">The action name.</param>
        /// <exception cref="JsonException">Missing name property on action object.</exception>
        public SecureAction(string name)
        {
            // A missing name is reported as a JSON error, because actions are read from
            // configuration.
            this.Name = name ?? throw new JsonException("Missing property on Action object");
        }

        /// <inheritdoc />
        public string Name { get; }
    }
}
