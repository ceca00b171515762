namespace IXRORIO.Security.ResourceProtection
{
    /// <summary>
    /// Creates security models; a saved model is kept as a data store secret under its key.
    /// </summary>
    public sealed class SecurityModelFactory : ISecurityModelFactory
    {
        private readonly ISecurityProviderFactory providerFactory = new SecurityProviderFactory();

        private readonly ISecurityDataStore dataStore = new SecurityDataStore();

        /// <inheritdoc />
        public ISecurityModel CreateSecurityModel() => new SecurityModel(this.providerFactory, this.dataStore);

        /// <inheritdoc />
        public ISecurityModel LoadSecurityModel(string key)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(key, nameof(key));
            return SecurityModel.Load(this.dataStore.GetSecret(key), this.providerFactory, this.dataStore);
        }
    }
}
