namespace JaldeMex.ValraRio.Services
{
    using Torleren.Platform.Tasks;
    using System.Windows.Threading;

    /// <summary>
    /// Class to wrap the ITorlerenTaskQueue - enqueue methods
    /// </summary>
    public class UITaskQueue : BaseTaskQueue
    {
        // The dispatcher on which we should be enqueueing tasks
        private readonly Dispatcher dispatcher;

        public UITaskQueue(string name) : base(name, "UITQ")
        {
            // Captures the constructing thread's dispatcher. Tasks run on that thread, so
            // construct this on the UI thread.
            dispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Enqueue an action for later execution
        /// </summary>
        /// <param name="task">The action to enqueue</param>
        public override void Enqueue(ITask task)
        {
            // Returns at once. Tasks run later, in the order posted, at Normal priority.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(task.Execute));
        }
    }
}
