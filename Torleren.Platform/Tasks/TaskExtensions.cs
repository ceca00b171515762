namespace Torleren.Platform.Tasks
{
    /// <summary>
    /// Bridges platform tasks to System.Threading.Tasks.
    /// </summary>
    public static class PlatformTaskExtensions
    {
        /// <summary>
        /// Enqueues the task and returns a TPL task that ends with its Prop1 once it completes; the
        /// completion is seen on <paramref name="callbackQueue"/>.
        /// </summary>
        public static System.Threading.Tasks.Task<T> ToTplTask<T>(this ITask<T> task, ITaskQueue callbackQueue)
        {
            var source = new System.Threading.Tasks.TaskCompletionSource<T>();
            task.Completed.Register(callbackQueue, t =>
            {
                var failed = (t as BaseTask)?.Exception;
                if (failed != null)
                {
                    source.TrySetException(failed);
                }
                else
                {
                    source.TrySetResult(task.Prop1);
                }
            }, true);
            task.Enqueue();
            return source.Task;
        }
    }
}
