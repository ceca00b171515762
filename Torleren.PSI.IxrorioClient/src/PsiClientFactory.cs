/*
 * Builds PsiClient instances from the configuration providers and logger factory received at
 * construction. The options monitor and token remover are resolved from the service provider on
 * the first CreatePsiClient call and then shared by every client created afterwards. Each client
 * gets its own logger and a task queue requested under the name "PsiClient".
 */
using System;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using Torleren.PSI.IxrorioClient.Helper;
using Torleren.PSI.PsiConfig;
using Microsoft.Extensions.Logging;
using Torleren.Platform.PSI.Interfaces;
using Microsoft.Extensions.Options;
using IXRORIO.Provider;

namespace Torleren.PSI.IxrorioClient
{
    public class PsiClientFactory : IPsiClientFactory
    {
        private readonly ISecureStreamConfigurationProvider secureStreamConfigurationProvider;
        private readonly IProjectConfiguration projectConfiguration;
        private readonly ILoggerFactory loggerFactory;
        private readonly Lazy<IOptionsMonitor<PlatformSessionOptions>> options;
        private readonly Lazy<TokenRemover> tokenRemover;
        private readonly ILogger<PsiClientFactory> logger;
        private readonly string className;

        public PsiClientFactory(
            ISecureStreamConfigurationProvider secureStreamConfigurationProvider,
            IProjectConfiguration projectConfiguration,
            ILoggerFactory loggerFactory,
            IServiceProvider serviceProvider)
        {
            this.secureStreamConfigurationProvider = secureStreamConfigurationProvider ?? throw new ArgumentNullException(nameof(secureStreamConfigurationProvider));
            this.projectConfiguration = projectConfiguration ?? throw new ArgumentNullException(nameof(projectConfiguration));
            this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            // The provider is only captured by the lazy factories below, so checking it here makes
            // a null fail at construction instead of at the first CreatePsiClient call.
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // If no monitor is registered, or the service has another type, the value is null and
            // is passed on to clients as such.
            this.options = new Lazy<IOptionsMonitor<PlatformSessionOptions>>(() => serviceProvider.GetService(typeof(IOptionsMonitor<PlatformSessionOptions>)) as IOptionsMonitor<PlatformSessionOptions>);
            // One TokenRemover is built and shared; it receives null when no authentication
            // provider is registered.
            this.tokenRemover = new Lazy<TokenRemover>(() => new TokenRemover(serviceProvider.GetService(typeof(IUserIdentityAuthenticationProvider)) as IUserIdentityAuthenticationProvider));
            this.logger = this.loggerFactory.CreateLogger<PsiClientFactory>();
            // Runtime type name, so a subclass logs under its own name.
            this.className = this.GetType().Name;
        }

        public IPsiClient CreatePsiClient()
        {
            this.logger.LogTrace("Enter - {0}.{1}()\n" +
                                 "Parameters:\n" +
                                 "This method has no parameters", this.className, nameof(this.CreatePsiClient));

            return new PsiClient(
                this.secureStreamConfigurationProvider,
                this.projectConfiguration,
                TaskManager.Default.CreateQueue("PsiClient"),
                this.loggerFactory.CreateLogger<PsiClient>(),
                this.options.Value,
                this.tokenRemover.Value);
        }
    }
}
