namespace JaldeMex.AlmCommon
{
    using Torleren.Platform.Tasks;

    /// <summary>
    /// An object whose resources are freed by running the task that Release returns.
    /// </summary>
    public interface IReleasable
    {
        ITask Release();
    }

    /// <summary>
    /// Base of the releasable alarm objects: _isValid holds until the object is released.
    /// </summary>
    public abstract class BaseReleasable : IReleasable
    {
        protected bool _isValid;

        protected BaseReleasable(bool isValid)
        {
            _isValid = isValid;
        }

        private static ITaskQueue _releaseQueue;

        public virtual ITask Release()
        {
            if (_releaseQueue == null)
            {
                _releaseQueue = TaskManager.Default.CreateQueue("BaseReleasable");
            }
            return new Task(_releaseQueue, t => _isValid = false);
        }
    }
}
