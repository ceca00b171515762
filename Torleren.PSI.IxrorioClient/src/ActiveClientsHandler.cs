/*
 * Releases the connections held by the runtime data provider factory and then by the browse
 * provider factory, both taken from the service provider. GetRequiredService throws if either one
 * is not registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace Torleren.PSI.IxrorioClient
{
    public static class ActiveClientsHandler
    {
        public static void DisposeActiveConnections(ILogger logger, IServiceProvider serviceProvider)
        {
            logger.LogTrace("Enter - {0}.{1}()\nParameters:\nThis method has no parameters", nameof(ActiveClientsHandler), nameof(DisposeActiveConnections));
            serviceProvider.GetRequiredService<IRuntimeDataProviderFactory>().Cleanup();
            serviceProvider.GetRequiredService<IBrowseProviderFactory>().Cleanup();
            logger.LogTrace("Exit - {0}.{1}()-Success", nameof(ActiveClientsHandler), nameof(DisposeActiveConnections));
        }
    }
}
