namespace IXRORIO.Security.ResourceProtection
{
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// The secure resource class.
    /// </summary>
    internal sealed class SecureResource : ISecureResource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecureResource" /> class.
        /// </summary>
        /// <param name="name">The resource name.</param>
        /// <param name="typeInternal">The resource type.</param>
        /// <param name="path">The resource path.</param>
        /// <exception cref="JsonException">Missing Name or Type property on Resource object.</exception>
        public SecureResource(string name, SecureResourceType? typeInternal, string path)
        {
            this.Name = name ?? throw new JsonException("Missing property on Resource object");

            // Both properties hold the same value; only the nullable copy is serialized under the
            // name "Type".
            this.TypeInternal = (this.Type = typeInternal.HasValue ? typeInternal.Value : throw new JsonException("Missing property on Resource object"));

            // The path is optional and may be null.
            this.Path = path;
        }

        /// <inheritdoc />
        public string Name { get; }

        /// <inheritdoc />
        [JsonIgnore]
        public SecureResourceType Type { get; }

        /// <summary>
        /// Gets the resource type as serialized.
        /// </summary>
        [JsonPropertyName("Type")]
        public SecureResourceType? TypeInternal { get; }

        /// <inheritdoc />
        public string Path { get; }
    }
}
