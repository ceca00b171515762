/*
 * Adapts the IXRORIO runtime data provider to the PSI client. Session users are authenticated
 * through the PSI client taken from the runtime data client, and writes go to data items looked up
 * in the item manager. WriteAsync starts all item writes at once through ParallelWriteAsync, which
 * collects them in completion order but stores each result at its item's position. A write with a
 * non-zero handle that is not a batch returns Success at once; its result is later stored by
 * handle and handed out by PublishWriteCompleteAsync. The pending results and the
 * outstanding-write counter are shared state guarded by syncObject.
 */
namespace Torleren.PSI.IxrorioClient
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using IXRORIO.Provider;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using System.Linq;
    using IXRORIO.Model;
    using System;
    using Torleren.Platform.PSI.Client;
    using Torleren.Platform.Transport.Authentication;

    /// <summary>
    /// An implementation of runtime data provider wrapping the Torleren PSI Client
    /// </summary>
    public class RuntimeDataProvider : DefaultRuntimeDataProvider
    {
        #region Private Fields
        /// <summary>
        /// Results of handle-based writes that have finished but are not yet published, keyed by
        /// write handle. StoreResult fills it and PublishWriteCompleteAsync drains it, both under
        /// syncObject.
        /// </summary>
        private readonly Dictionary<uint, MultiItemWriteResult> asyncWriteResults = new Dictionary<uint, MultiItemWriteResult>();
        private readonly IRuntimeDataClient runtimeDataClient;
        private readonly IPsiClient psiClient;
        private readonly ILogger<DefaultRuntimeDataProvider> logger;
        private readonly object syncObject = new object();
        private readonly IRuntimeDataProviderFactory factory;
        /// <summary>
        /// Number of handle-based writes started and not yet drained by PublishWriteCompleteAsync.
        /// It is raised when such a write starts and lowered when results are published or when a
        /// handle's stored result is replaced.
        /// </summary>
        private int asyncWriteCounter;
        private bool disposed;
        #endregion

        #region Public Properties        
        /// <summary>
        /// Gets the transient unique ID of the RuntimeDataProvider instance
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor for Runtime Data Provider
        /// </summary>
        /// <param name="itemManager"><see cref="IDataItemManager"/></param>
        /// <param name="subscriptionFactory"><see cref="IDataSubscriptionFactory"/></param>
        /// <param name="logger"><see cref="ILogger"/></param>
        /// <param name="runtimeDataClient"><see cref="IRuntimeDataClient"/></param>
        /// <param name="options"><see cref="RuntimeDataProviderOptions"/></param>
        /// <param name="factory"><see cref="IRuntimeDataProviderFactory"/></param>
        public RuntimeDataProvider(IDataItemManager itemManager,
            IDataSubscriptionFactory subscriptionFactory,
            ILogger<DefaultRuntimeDataProvider> logger,
            IRuntimeDataClient runtimeDataClient,
            IOptionsMonitor<RuntimeDataProviderOptions> options,
            IRuntimeDataProviderFactory factory)
            : base(itemManager, subscriptionFactory, logger, options)
        {
            this.runtimeDataClient = runtimeDataClient ?? throw new ArgumentNullException(nameof(runtimeDataClient));
            // The PSI client is reached by casting to the concrete RuntimeDataClient, so any other
            // IRuntimeDataClient implementation makes the constructor throw InvalidCastException.
            // The null check above runs first, so a null client gives ArgumentNullException
            // instead.
            psiClient = ((RuntimeDataClient)runtimeDataClient).PsiClient;
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Sets session user
        /// </summary>
        /// <param name="userToken"><see cref="UserToken"/></param>
        /// <returns><see cref="SetSessionUserResult"/></returns>
        public override async Task<SetSessionUserResult> SetSessionUserAsync(UserToken userToken)
        {
            if (userToken == null)
            {
                throw new ArgumentNullException(nameof(userToken));
            }

            // The result starts as InvalidTask and becomes Success only after authentication
            // succeeds. An empty user name, a missing token or a rejected credential all return
            // InvalidTask rather than throwing.
            var result = new SetSessionUserResult { ErrorCode = ErrorCode.InvalidTask };

            // The comparison is ordinal, so only the exact spelling "Anonymous" counts;
            // "anonymous" is treated as a named user and needs a token.
            var isAnonymous = string.Equals(userToken.UserName, "Anonymous", StringComparison.Ordinal);

            if (string.IsNullOrEmpty(userToken.UserName))
            {
                logger.LogError("Set session user. Invalid User name.");
            }
            else if (!isAnonymous && string.IsNullOrEmpty(userToken.Token))
            {
                logger.LogError("Set session user. Invalid User token.");                
            }
            else
            {
                logger.LogInformation("Set session user. User name: " + userToken.UserName + ".");

                // Anonymous users get an AnonymousCredential and may have an empty token; every
                // other user gets an AimCredential built from the name and token.
                var credential = isAnonymous ?
                    new AnonymousCredential(userToken.UserName, userToken.Token) :
                    new AimCredential(userToken.UserName, userToken.Token);

                var authenticated = await psiClient.AuthenticateAsync(credential).ConfigureAwait(false);
                if (authenticated)
                {
                    result.ErrorCode = ErrorCode.Success;                    
                }
            }

            return result;
        }

        /// <summary>
        /// Do batch Write process in a parallel way, then return a executing result
        /// </summary>
        /// <param name="items"><see cref="WriteItem"/></param>
        /// <param name="context"><see cref="WriteContext"/></param>
        /// <returns>A instance of <see cref="MultiItemWriteResult"/> consists of a set of result</returns>
        public override Task<MultiItemWriteResult> WriteAsync(IEnumerable<WriteItem> items, WriteContext context)
        {
            // A null or empty item list, or a null context, fails as InvalidArgument without
            // starting any write.
            if (items == null || !items.Any() || context == null)
            {
                return Task.FromResult(new MultiItemWriteResult { ErrorCode = ErrorCode.InvalidArgument });
            }

            var writeTask = ParallelWriteAsync(items, context);
            // Without a usable handle, or for a batch write, the caller waits for the full
            // per-item result.
            if (context.WriteHandle == null || context.WriteHandle == 0 || context.Type == WriteType.Batch)
            {
                return writeTask;
            }

            // With a non-zero handle the result is kept for a later PublishWriteCompleteAsync.
            if (context.WriteHandle > 0)
            {
                lock (syncObject)
                {
                    // The write is counted before it completes, so a publish that runs while the
                    // write is still going reports Success instead of SrvNoneOutstanding.
                    asyncWriteCounter++;
                }
                // The continuation is not awaited; when the writes finish, StoreResult files the
                // result under the handle.
                writeTask.ContinueWith(
                    t =>
                    {
                        if (t.IsCompleted)
                        {
                            StoreResult(t.Result, context.WriteHandle.Value);
                        }
                    },
                    TaskScheduler.Current);
            }

            // The caller gets Success as soon as the writes are started; per-item statuses arrive
            // only through PublishWriteCompleteAsync.
            var result = new MultiItemWriteResult { ErrorCode = ErrorCode.Success };

            return Task.FromResult(result);
        }

        /// <summary>
        /// Publish asynchronous write complete
        /// </summary>
        /// <returns><see cref="PublishWriteCompleteResult"/></returns>
        public override Task<PublishWriteCompleteResult> PublishWriteCompleteAsync()
        {
            Dictionary<uint, MultiItemWriteResult> tempASyncWriteResults;
            ErrorCode errorCode;
            lock (syncObject)
            {
                // The pending results are copied and cleared under the lock, so a result stored by
                // a write that finishes meanwhile goes into the next publish rather than being
                // returned twice.
                tempASyncWriteResults = new Dictionary<uint, MultiItemWriteResult>(asyncWriteResults);
                asyncWriteResults.Clear();

                // For example, with 3 writes counted and 2 results stored, this leaves 1
                // outstanding and returns Success; a later call with nothing stored and the
                // counter at 0 returns SrvNoneOutstanding.
                asyncWriteCounter -= tempASyncWriteResults.Count;
                // Success is reported when results are returned or writes remain outstanding after
                // this drain; SrvNoneOutstanding only when neither holds.
                errorCode = tempASyncWriteResults.Count > 0 || asyncWriteCounter > 0 ? ErrorCode.Success : ErrorCode.SrvNoneOutstanding;                
            }

            var result = new PublishWriteCompleteResult { ErrorCode = errorCode };                       

            foreach (var pair in tempASyncWriteResults)
            {
                // Each handle becomes one completion entry whose statuses follow the order of the
                // stored results, which is the order of the original items.
                var outstanding = new ItemWriteComplete
                {
                    WriteHandle = pair.Key
                };

                foreach (var writeResult in pair.Value.Results)
                {
                    outstanding.ItemStatusList.Add(writeResult.Status);
                }

                result.CompleteWrites.Add(outstanding);
            }

            return Task.FromResult(result);
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// <see cref="IDisposable.Dispose"/>
        /// </summary>
        /// <param name="disposing">False for finaliser, true otherwise</param>
        protected override void Dispose(bool disposing)
        {
            // Repeated calls return here, so the factory entry is removed and the client disposed
            // at most once.
            if (disposed)
            {
                return;
            }

            // Runs on the finaliser path as well as on explicit Dispose, so the factory stops
            // tracking this provider either way.
            factory.Remove(Id);

            if (disposing)
            {
                // The runtime data client is disposed only from an explicit Dispose, not from the
                // finaliser.
                runtimeDataClient.Dispose();
            }

            base.Dispose(disposing);

            disposed = true;
        }        
        #endregion

        #region Private Methods        
        /// <summary>
        /// Store RunAsyncWrite results for later PublishWriteComplete call.
        /// </summary>
        private void StoreResult(MultiItemWriteResult result, uint writeHandleValue)
        {
            lock (syncObject)
            {
                // A result already waiting for this handle is replaced. The counter is lowered
                // because two counted writes now leave one entry, and a publish subtracts only one
                // per entry.
                if (asyncWriteResults.ContainsKey(writeHandleValue))
                {
                    asyncWriteResults[writeHandleValue] = result;
                    asyncWriteCounter--;
                }
                else
                {
                    asyncWriteResults.Add(writeHandleValue, result);
                }
            }
        }

        /// <summary>
        /// Parallel write
        /// </summary>
        /// <param name="items"><see cref="WriteItem"/></param>
        /// <param name="context"><see cref="WriteContext"/></param>
        /// <returns><see cref="MultiItemWriteResult"/></returns>
        private async Task<MultiItemWriteResult> ParallelWriteAsync(IEnumerable<WriteItem> items, WriteContext context)
        {
            // Stays InvalidArgument unless at least one item reports Success, so a call where
            // every item fails, is cancelled or throws returns InvalidArgument.
            var errorCode = ErrorCode.InvalidArgument;

            // This is needed because WhenAny does not return new Task that gets the Task as result until .NET Standard 2.1
            // https://stackoverflow.com/a/21192031
            Func<IEnumerable<Task<(WriteResult result, int index)>>, Task<Task<(WriteResult result, int index)>>[]> taskCompletionLogic =
                (taskQuery =>
                {
                    // ToList enumerates the query once, which starts every item write and assigns
                    // each its index; enumerating it again would start the writes a second time.
                    var tasks = taskQuery.ToList();
                    // One placeholder task per write: slot k completes with whichever write
                    // finished k-th, not with the k-th item.
                    var taskInfoArray = new Task<Task<(WriteResult result, int index)>>[tasks.Count];

                    var tcsArrayTemp = new TaskCompletionSource<Task<(WriteResult result, int index)>>[taskInfoArray.Length];
                    for (var i = 0; i < tcsArrayTemp.Length; i++)
                    {
                        tcsArrayTemp[i] = new TaskCompletionSource<Task<(WriteResult result, int index)>>();
                        taskInfoArray[i] = tcsArrayTemp[i].Task;
                    }

                    int nextCompletedTaskIndex = -1;
                    // Each finishing write atomically takes the next free slot, so no two writes
                    // fill the same placeholder.
                    tasks.ForEach(
                        t => t.ContinueWith(completedTaskt =>
                            tcsArrayTemp[Interlocked.Increment(ref nextCompletedTaskIndex)].TrySetResult(completedTaskt),
                            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default));

                    return taskInfoArray;
                });
            // The counter is bumped inside the lazy Select, so indices 0, 1, 2 and so on follow
            // the order in which ToList enumerates the items.
            int itemIndex = 0;
            var taskListCompositeTask = taskCompletionLogic(items.Select(item => WriteAsync(item, context, itemIndex++)));
            WriteResult[] results = new WriteResult[taskListCompositeTask.Length];
            // Slots are awaited in completion order. For example, with three items where item 2
            // finishes first, the first slot yields item 2's task and its result goes to
            // results[2].
            foreach (var x in taskListCompositeTask)
            {
                Task<(WriteResult result, int index)> task = await x.ConfigureAwait(false);
                try
                {
                    // Awaiting the inner task rethrows that write's exception here, so a failing
                    // item is logged and skipped while the others are still collected; its slot in
                    // results stays null.
                    var (result, index) = await task.ConfigureAwait(false);
                    if (result.ErrorCode == ErrorCode.Success)
                    {
                        errorCode = ErrorCode.Success;
                    }

                    results[index] = result;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    logger.LogError($"Exception: '{ex.Message}', Write Type '{context.Type}', UserName '{context.User?.UserName}'.");
                }
            }
            return new MultiItemWriteResult(results) { ErrorCode = errorCode };
        }

        /// <summary>
        /// <see cref="IRuntimeDataProvider.WriteAsync"/>
        /// </summary>
        private async Task<(WriteResult result, int index)> WriteAsync(WriteItem item, WriteContext context, int index)
        {
            ItemStatus itemStatus;

            // An identity the item manager does not know yields an InvalidArgument status with
            // BadGeneral quality instead of an exception.
            var dataItem = await ItemManager.GetItemAsync(item.Identity).ConfigureAwait(false);
            if (dataItem != null)
            {
                itemStatus = await dataItem.WriteAsync(item.Value, context).ConfigureAwait(false);
                // A data item that returns no status is reported as NoDataAvailable with
                // BadConfigurationError quality.
                if (itemStatus == null)
                {
                    itemStatus = new ItemStatus
                    {
                        Item = item.Identity,
                        ErrorCode = ErrorCode.NoDataAvailable,
                        Status = IXRORIO.Model.Quality.BadConfigurationError
                    };
                }
            }
            else
            {
                itemStatus = new ItemStatus
                {
                    Item = item.Identity,
                    ErrorCode = ErrorCode.InvalidArgument,
                    Status = IXRORIO.Model.Quality.BadGeneral
                };
            }

            var result = new WriteResult { ErrorCode = itemStatus.ErrorCode, Status = itemStatus };

            // A missing write token reads as 0; only a non-zero token is echoed back together with
            // the value that was received.
            var token = context.WriteToken.GetValueOrDefault();

            if (token != default(long))
            {
                result.WriteToken = token;
                result.ValueReceived = item.Value;
            }

            return (result, index);
        }
        #endregion
    }
}
