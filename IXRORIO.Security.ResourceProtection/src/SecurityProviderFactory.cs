/*
 * Maps a kind of secure resource to a new provider for that kind and gives out a new action
 * provider. Each call builds a fresh object, so callers never share provider state through this
 * factory.
 */
namespace IXRORIO.Security.ResourceProtection
{
    using System;

    /// <summary>
    /// Hands out the provider for each kind of resource and the action provider.
    /// </summary>
    internal sealed class SecurityProviderFactory : ISecurityProviderFactory
    {
        /// <inheritdoc />
        public ISecurityResourceProvider GetResourceProvider(SecureResourceType resourceType)
        {
            // Only the five listed kinds have a provider. Any other value of the enum, such as an
            // integer cast to it, reaches the default branch and throws.
            switch (resourceType)
            {
                case SecureResourceType.File:
                    return new FileSecurityProvider();
                case SecureResourceType.Directory:
                    return new DirectorySecurityProvider();
                case SecureResourceType.RegistryKey:
                    return new RegistryKeySecurityProvider();
                case SecureResourceType.AdsSecret:
                    return new AdsSecretSecurityProvider();
                case SecureResourceType.Pipe:
                    return new PipeSecurityProvider();
                default:
                    throw new ArgumentOutOfRangeException(nameof(resourceType));
            }
        }

        /// <inheritdoc />
        public ISecurityActionProvider GetActionProvider() => new ActionSecurityProvider();
    }
}
