using Torleren.Platform.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torleren.PSI.IxrorioClient
{
    /// <summary>
    /// All browse clients share one helper and one connection; each client gets a new handle and
    /// its own task queue.
    /// </summary>
    public class BrowseClientFactory: IBrowseClientFactory
    {
        private readonly IPsiClientFactory psiClientFactory;
        private readonly ILoggerFactory loggerFactory;
        private readonly IOptionsMonitor<PlatformSessionOptions> sessionOptions;

        private IBrowseClientHelper browseClientHelper;
        private uint serverHandle = 0;
        private static object lockObj = new object();

        public BrowseClientFactory(IPsiClientFactory psiClientFactory, ILoggerFactory loggerFactory, IOptionsMonitor<PlatformSessionOptions> sessionOptions)
        {
            this.psiClientFactory = psiClientFactory ?? throw new System.ArgumentNullException(nameof(psiClientFactory));
            this.loggerFactory = loggerFactory ?? throw new System.ArgumentNullException(nameof(loggerFactory));
            this.sessionOptions = sessionOptions ?? throw new System.ArgumentNullException(nameof(sessionOptions));
        }

        public IBrowseClient CreateBrowseClient()
        {
            var logger = loggerFactory.CreateLogger<BrowseClient>();
            // The lock guards creating the helper and each client. The static lock is shared across
            // factory instances, but each instance keeps its own helper.
            lock (lockObj)
            {
                if (browseClientHelper == null)
                {
                    browseClientHelper = new BrowseClientHelper(psiClientFactory, logger, sessionOptions.CurrentValue.ConnectWaitTimeout);
                }

                // Handle and BrowseQueue are overwritten on the shared helper; the new client takes
                // its adapter from them in its constructor, so both stay inside the lock.
                uint handle = serverHandle++;
                var browseQueue = TaskManager.Default.CreateQueue($"BrowseClient:{handle}");
                browseClientHelper.Handle = handle;
                browseClientHelper.BrowseQueue = browseQueue;
                return new BrowseClient(browseClientHelper, browseQueue, logger);
            }
        }
    }
}
