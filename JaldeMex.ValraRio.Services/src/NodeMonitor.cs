/*
 * Polls one node through the browse client on a timer and reports, on a given dispatcher, whenever
 * the node's LastModified moves past the last value seen. The constructor takes its starting
 * timestamp from the initial entity and builds the timer without starting it, so nothing polls
 * until Start is called. Each tick reads the node detail as TEntity, compares timestamps and, if
 * the new one is strictly later, stores it and posts the callback. A flag shared across ticks
 * drops any tick that arrives while an earlier read is still running.
 */
namespace JaldeMex.ValraRio.Services
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Threading;
    using JaldeMex.ValraRio.Asb.Web.BrowseV1;
    using JaldeMex.ConfigBrowseProvider.Interfaces;

    public class NodeMonitor<TEntity> : IDisposable
    where TEntity : ITimestampedEntity
    {
        private readonly Timer timer;
        private readonly Dispatcher callbackDispatcher;
        private readonly Action<DateTimeOffset> callback;
        private readonly IBrowseClient browseClient;
        private readonly string instanceName;
        private readonly ulong nodeId;
        private DateTimeOffset lastModified;
        /// <summary>
        /// 1 while a read is running and 0 otherwise; it is set through Interlocked and cleared in
        /// the finally block.
        /// </summary>
        private int pollInProgress;
        private bool disposedValue;

        public NodeMonitor(
            IBrowseClient browseClient,
            string instanceName,
            ulong nodeId,
            ITimestampedEntity initialEntity,
            Dispatcher callbackDispatcher,
            Action<DateTimeOffset> callback)
        {
            this.browseClient = browseClient;
            this.instanceName = instanceName;
            this.nodeId = nodeId;
            this.lastModified = initialEntity.LastModified;
            this.callbackDispatcher = callbackDispatcher;
            this.callback = callback;
            // This constructor gives no due time or period, so the timer stays idle until Start or
            // Change is called.
            this.timer = new Timer(async (task) => await this.OnTimerElapsed());
        }

        public bool Start(int period)
        {
            // The same value is used as the first delay and as the repeat interval, in
            // milliseconds; for example Start(5000) polls first after five seconds and then every
            // five seconds.
            return this.timer.Change(period, period);
        }

        public bool Stop()
        {
            return this.timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// disposedValue makes repeat calls do nothing; the timer is released only when disposing
        /// is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.timer.Dispose();
                }

                this.disposedValue = true;
            }
        }

        private async Task OnTimerElapsed()
        {
            // CompareExchange sets the flag to 1 only if it was 0. If it was already 1, this tick
            // returns at once and is not queued.
            if (Interlocked.CompareExchange(ref this.pollInProgress, 1, 0) == 1)
            {
                return;
            }

            try
            {
                var node = await this.browseClient.ReadNodeDetailAsync<TEntity>(this.instanceName, this.nodeId);
                // The comparison is strict, so a read that returns the same timestamp does not
                // raise the callback.
                if (node.LastModified > lastModified)
                {
                    lastModified = node.LastModified;
                    // The lambda reads this.lastModified when the dispatcher runs it, not when it
                    // is posted, so a later poll that has already moved the field is what the
                    // callback sees.
                    this.callbackDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => this.callback(this.lastModified))).Ignore();
                }
            }
            catch (Exception)
            {
                // A failed read is skipped; the next tick tries again.
            }
            finally
            {
                this.pollInProgress = 0;
            }
        }
    }
}
