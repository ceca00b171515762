namespace Torleren.PSI.IxrorioClient.Helper
{
    using Torleren.Platform.PSI;
    using Torleren.Platform.PSI.Client;
    using Torleren.Platform.Tasks;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Interface for client functions
    /// </summary>
    public interface IPsiClientHelper
    {
        /// <summary>
        /// Read a rsp tag
        /// </summary>
        /// <param name="taskQueue">A ITaskQueue object</param>
        /// <param name="tagReference">The TagReference</param>
        /// <param name="client">The client</param>
        /// <returns>A TagValue </returns>
        Task<TagValue> ReadTagAsync(ITaskQueue taskQueue, TagReference tagReference, IClient client);

        /// <summary>
        /// Write to a rsp tag
        /// </summary>
        /// <param name="taskQueue">A ITaskQueue object</param>
        /// <param name="tagReference">The TagReference</param>
        /// <param name="client">The client</param>
        /// <param name="tagValue">The TagValue</param>
        /// <param name="index">Index for array types</param>
        /// <returns>A tuple with <see cref="TagWriteStatus"/> and a <see cref="IList{PSIAttribute}"/> </returns>
        Task<Tuple<TagWriteStatus, IList<PSIAttribute>>> WriteTagAsync(ITaskQueue taskQueue, TagReference tagReference, IClient client, TagValue tagValue, int index);
    }

    /// <summary>
    /// Client helper functions for PSI
    /// </summary>
    public class PsiClientHelper : IPsiClientHelper
    {
        /// <summary>
        /// Read a rsp tag
        /// </summary>
        /// <param name="taskQueue">A ITaskQueue object</param>
        /// <param name="tagReference">The TagReference</param>
        /// <param name="client">The client</param>
        /// <returns>A TagValue </returns>
        public async Task<TagValue> ReadTagAsync(ITaskQueue taskQueue, TagReference tagReference, IClient client)
        {
            // A new proxy is made for each call and released after the read finishes, whether it
            // succeeds or fails.
            var remoteTagProxy = new RemoteTagProxy(taskQueue, tagReference, client);
            var task = remoteTagProxy.TagRead(string.Empty, new List<PSIAttribute>()).ToTplTask(taskQueue);
            // The release is queued on the task queue rather than awaited, so this method does not
            // wait for it.
            _ = task.ContinueWith(t => remoteTagProxy.Release().Enqueue(), TaskScheduler.Current);

            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Write to a rsp tag
        /// </summary>
        /// <param name="taskQueue">A ITaskQueue object</param>
        /// <param name="tagReference">The TagReference</param>
        /// <param name="client">The client</param>
        /// <param name="tagValue">The TagValue</param>
        /// <param name="index">Index for array types</param>
        /// <returns>A tuple with <see cref="TagWriteStatus"/> and a <see cref="IList{PSIAttribute}"/> </returns>
        public async Task<Tuple<TagWriteStatus, IList<PSIAttribute>>> WriteTagAsync(ITaskQueue taskQueue, TagReference tagReference, IClient client, TagValue tagValue, int index)
        {
            var remoteTagProxy = new RemoteTagProxy(taskQueue, tagReference, client);
            // A single-element index array addresses one position of an array tag.
            var task = remoteTagProxy.TagWrite(string.Empty, tagValue.Value, new[] { index }, new List<PSIAttribute>(), out var writeStatus, default).ToTplTask(taskQueue);
            // The proxy is released after the write finishes, on success or failure.
            _ = task.ContinueWith(t => remoteTagProxy.Release().Enqueue(), TaskScheduler.Current);

            return await task.ConfigureAwait(false);
        }
    }
}
