/*
 * Builds a new RuntimeDataClient on each call. Each client gets its own PSI client, its own task
 * queue from the default task manager and a logger, and it owns and later disposes that PSI
 * client. The connect timeout is read from the options at each call, so a changed setting applies
 * to clients created afterwards.
 */
using Torleren.Platform.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using Torleren.PSI.IxrorioClient.Helper;

namespace Torleren.PSI.IxrorioClient
{
  public class RuntimeDataClientFactory: IRuntimeDataClientFactory
  {
		private readonly IPsiClientFactory psiClientFactory;
    private readonly IPsiClientHelper psiClientHelper;
    private readonly ILoggerFactory loggerFactory;
    private readonly IOptionsMonitor<PlatformSessionOptions> sessionOptions;

    public RuntimeDataClientFactory(IPsiClientFactory psiClientFactory,
                                    IPsiClientHelper psiClientHelper,
                                    ILoggerFactory loggerFactory,
                                    IOptionsMonitor<PlatformSessionOptions> sessionOptions) 
    {
      this.psiClientFactory = psiClientFactory ??
         throw new ArgumentNullException(nameof(psiClientFactory));
      this.psiClientHelper = psiClientHelper ??
              throw new ArgumentNullException(nameof(psiClientHelper));
      this.loggerFactory = loggerFactory ??
        throw new ArgumentNullException(nameof(loggerFactory));
      this.sessionOptions = sessionOptions ??
        throw new ArgumentNullException(nameof(sessionOptions));
    }

    public IRuntimeDataClient CreateRuntimeDataClient()
    {
      var psiClient = psiClientFactory.CreatePsiClient();
      // Each client gets its own queue, named after the connection id of its PSI client.
      var taskQueue = TaskManager.Default
                    .CreateQueue("RuntimeDataClient:" + psiClient.ConnectionId);
      // Construction blocks while the client connects. A connect failure propagates from here,
      // after the constructor has disposed the new PSI client.
      var runtimeDataClient = new RuntimeDataClient(psiClient, 
                                                    psiClientHelper, taskQueue,
        loggerFactory.CreateLogger<RuntimeDataClient>(), sessionOptions.CurrentValue.ConnectWaitTimeout);
      return runtimeDataClient;
    }
  }
}
