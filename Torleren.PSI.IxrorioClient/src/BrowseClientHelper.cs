/*
 * Shares one PSI client connection and one browse factory among all helper instances by reference
 * counting. IncrementRef opens the connection and builds the browse factory on the first
 * reference, and DecrementRef disposes the client when the last reference goes. GetAsyncBrowse
 * builds a browser from the shared factory with this instance's current Handle and BrowseQueue, so
 * both must be set before it is called.
 */
using Torleren.Platform.Tasks;
using Microsoft.Extensions.Logging;
using MELTALIX.OPC.DaServer;
using MELTALIX.OPC.DaServer.ExternalInterfaces;
using System;
using System.Threading;

namespace Torleren.PSI.IxrorioClient
{
    public sealed class BrowseClientHelper : IBrowseClientHelper
    {
        private readonly IPsiClientFactory psiClientFactory;
        /// <summary>
        /// Static, like browseFactory and psiClient, so the count and the connection are shared
        /// across every instance and guarded by lockObj.
        /// </summary>
        private static int referenceCounter = 0;
        private static object lockObj = new object();
        private static IBrowseFactory browseFactory;
        private static IPsiClient psiClient;
        private ILogger<BrowseClient> logger;
        private int connectWaitTimeout;

        public BrowseClientHelper(IPsiClientFactory psiClientFactory, ILogger<BrowseClient> logger, int connectWaitTimeout)
        {
            this.psiClientFactory = psiClientFactory;
            this.logger = logger;
            this.connectWaitTimeout = connectWaitTimeout;
        }

        public uint Handle { get; set; }

        public ITaskQueue BrowseQueue { get; set; }

        public IAsyncBrowse GetAsyncBrowse()
        {
            // Returns null until IncrementRef has built the browse factory.
            return browseFactory?.CreateAsyncOpcDaBrowse(BrowseQueue, Handle);
        }

        public void IncrementRef()
        {
            lock (lockObj)
            {
                if (referenceCounter == 0)
                {
                    var client = psiClientFactory.CreatePsiClient();

                    logger.LogInformation("Creating browse connection");

                    try
                    {
                        // Waits at most connectWaitTimeout milliseconds, and a timeout does not
                        // throw. An exception disposes the client and rethrows without counting a
                        // reference.
                        client.ConnectAsync(true, null).Wait(connectWaitTimeout);
                    }
                    catch (Exception)
                    {
                        client.Dispose();
                        throw;
                    }

                    psiClient = client;
                    browseFactory = BrowseFactory.CreateOpcDaBrowseFactory(psiClient.BaseClient, TaskManager.Default, new ServerConfiguration(ScadaBrowseHierarchy.FolderFirst, true, true, true, true, true, true, 1000u, true));
                }
                Interlocked.Increment(ref referenceCounter);
            }
        }

        public void DecrementRef()
        {
            lock (lockObj)
            {
                // Above one it only decrements; at one or zero it falls through and disposes the
                // shared client.
                if (referenceCounter > 1)
                {
                    Interlocked.Decrement(ref referenceCounter);
                    return;
                }
                else if (referenceCounter == 1)
                {
                    Interlocked.Decrement(ref referenceCounter);
                }

                logger.LogInformation("Closing browse connection");

                psiClient?.Dispose();
            }
        }
    }
}
