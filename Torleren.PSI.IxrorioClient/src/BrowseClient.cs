using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torleren.Platform.Tasks;
using Torleren.PSI.PsiConfig;
using Microsoft.Extensions.Logging;
using MELTALIX.OPC.DaServer.ExternalInterfaces;
using UmiVersion = MELTALIX.OPC.DaServer.ExternalInterfaces.Da205;
using PsiVersion = MELTALIX.OPC.DaServer.ExternalInterfaces.Da300;

namespace Torleren.PSI.IxrorioClient
{
    /// <summary>
    /// BrowseClient provides the methods used to browse the tag and alarms locally.
    /// </summary>
    public sealed class BrowseClient : IBrowseClient, IDisposable
    {
        private readonly IAsyncBrowse browseAdapter;
        private readonly ITaskQueue taskQueue;
        private readonly ILogger<BrowseClient> logger;
        private readonly IBrowseClientHelper browseClientHelper;
        private bool disposed;


        /// <summary> 
        /// Initializes a new instance of the <see cref="BrowseClient"/> class locally and obtains
        /// an <see cref="IAsyncBrowse"/> from the helper
        /// </summary> 
        /// <param name="browseClientHelper">Helper package for browse detail</param> 
        /// <param name="taskQueue">TaskQueue used to wait for ASynchronous request </param> 
        /// <param name="logger">Logger used to report failed requests</param> 
        public BrowseClient(IBrowseClientHelper browseClientHelper, ITaskQueue taskQueue, ILogger<BrowseClient> logger)
        {
            if (browseClientHelper != null)
            {
                // The reference taken here is released by DecrementRef in Dispose, so each
                // instance must be disposed exactly once.
                browseClientHelper.IncrementRef();
            }
            else
            {
                throw new ArgumentNullException(nameof(browseClientHelper));
            }
            // The adapter comes from the helper after the reference is taken, and Dispose releases
            // it with ReleaseBrowse.
            browseAdapter = browseClientHelper.GetAsyncBrowse();
            this.browseClientHelper = browseClientHelper ?? throw new ArgumentNullException(nameof(browseClientHelper));
            this.taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        /// <summary>
        /// Returns organization information about the aggregate.
        /// </summary>
        /// <returns>OpcNamespaceType</returns>
        public Task<UmiVersion.OpcNamespaceType> QueryOrganizationAsync()
        {
            // QueryOrganization is called synchronously, and its result is wrapped in a completed
            // task.
            return Task.FromResult((UmiVersion.OpcNamespaceType)browseAdapter.QueryOrganization());
        }

        /// <summary>
        /// Browses the single level below the itemId and returns the elements found together with
        /// the continuation point for the next page.
        /// </summary>
        /// <seealso cref="IBrowseClient.BrowseAsync(string, string, uint, int)"/>
        public async Task<(IList<PsiVersion.OpcBrowseElement>, string)> BrowseAsync(string itemId, string browseContinuationPoint,
            uint maxElementsReturned, int browseFilterType)
        {
            var browseAsyncResult = (new List<PsiVersion.OpcBrowseElement> { }, string.Empty);

            // The adapter's result is awaited through taskQueue. ConfigureAwait(false) means the
            // code after the await may run off the caller's context.
            var browseResult = await browseAdapter
                .BrowseAsync(itemId, browseContinuationPoint, maxElementsReturned, browseFilterType)
                .ToTplTask(taskQueue).ConfigureAwait(false);

            // Both success codes are accepted here and both return the page. Any other code gives
            // an empty list and an empty continuation point.
            if (browseResult.Item1 == (uint)PsiError.S_OK || browseResult.Item1 == (uint)PsiError.S_FALSE)
            {
                // Each call sorts only its own page, so names are not ordered across pages. The
                // default string comparer is culture-sensitive, and OrderBy keeps the order of
                // equal names.
                browseAsyncResult = (browseResult.Item2.BrowseElements.OrderBy(e => e.szName).ToList(), browseResult.Item2.ContinuationPoint);
            }
            else
            {
                logger.LogWarning("BrowseClient.Browse failed {0}", new object[] { browseResult });
            }
            return browseAsyncResult;
        }

        /// <summary>
        /// Queries the available properties for the given item.
        /// </summary>
        /// <seealso cref="IBrowseClient.QueryAvailablePropertiesAsync(string)"/>
        public async Task<(uint[], string[], ushort[])> QueryAvailablePropertiesAsync(string itemId)
        {
            var queryAvailablePropertiesAsyncResult = (Array.Empty<uint>(), Array.Empty<string>(), Array.Empty<ushort>());

            var availablePropertiesResult = await browseAdapter.QueryAvailablePropertiesAsync(itemId)
                .ToTplTask(taskQueue).ConfigureAwait(false);

            // Only S_OK counts as success here, unlike BrowseAsync. S_FALSE is logged and gives
            // three empty arrays.
            if (availablePropertiesResult.Item1 == (uint)PsiError.S_OK)
            {
                var availableProperties = availablePropertiesResult.Item2;
                queryAvailablePropertiesAsyncResult = (availableProperties.PropertyIds, availableProperties.Descriptions, availableProperties.DataTypes);
            }
            else
            {
                logger.LogWarning("BrowseClient.QueryAvailableProperties failed {0}", new object[] { availablePropertiesResult });
            }

            return queryAvailablePropertiesAsyncResult;
        }

        /// <summary>
        /// Retrieves the properties belonging to the given item ID.
        /// </summary>
        /// <seealso cref="IBrowseClient.GetItemPropertiesAsync(string, uint[])"/>
        public async Task<object[]> GetItemPropertiesAsync(string itemId, uint[] propertyIds)
        {
            var getItemPropertiesAsyncResult = Array.Empty<object>();

            var itemPropertiesResult = await browseAdapter.GetItemPropertiesAsync(itemId, propertyIds)
                .ToTplTask(taskQueue).ConfigureAwait(false);

            // Only S_OK yields values. Any other code returns an empty array, so callers cannot
            // tell a failure from an item with no properties.
            if (itemPropertiesResult.Item1 == (uint)PsiError.S_OK)
            {
                getItemPropertiesAsyncResult = itemPropertiesResult.Item2.Values;
            }
            else
            {
                logger.LogWarning("BrowseClient.GetItemProperties failed {0}", new object[] { itemPropertiesResult });
            }

            return getItemPropertiesAsyncResult;
        }

        /// <summary>
        /// Releases the unmanaged resources used by the instance and optionally releases the
        /// managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the instance and optionally releases the
        /// managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to
        /// release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The adapter is released before the helper reference is dropped, because the
                    // adapter was obtained from that helper.
                    browseAdapter.ReleaseBrowse();
                    browseClientHelper.DecrementRef();
                }
                // The flag makes later Dispose calls do nothing, so the reference count is
                // decremented only once.
                disposed = true;
            }
        }
    }
}
