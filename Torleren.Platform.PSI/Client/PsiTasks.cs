namespace Torleren.Platform.PSI.Client
{
    using System;
    using System.Threading;
    using Torleren.Platform.PSI.Interfaces;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;

    /// <summary>
    /// A request task: when it runs it sends its request on the session that the resolver picks and
    /// completes with what the reply maps to; a missing session or a lost reply maps from a reply
    /// of null with the status the resolver gave (DisconnectedError when the session was lost).
    /// </summary>
    internal sealed class PsiRequestTask<T> : BaseManualCompletionTask, ITask<T>, IPsiReplyTarget
    {
        private readonly Func<(SessionProxy Session, OperationStatus Status)> resolve;
        private readonly PsiRequest request;
        private readonly Func<PsiReply, OperationStatus, T> map;
        private int done;

        public PsiRequestTask(ITaskQueue taskQueue, Func<(SessionProxy, OperationStatus)> resolve, PsiRequest request, Func<PsiReply, OperationStatus, T> map)
            : base(taskQueue)
        {
            this.resolve = resolve;
            this.request = request;
            this.map = map;
            CompleteManually = true;
        }

        public T Prop1 { get; set; }

        public void OnReply(PsiReply reply, OperationStatus status)
        {
            if (Interlocked.Exchange(ref done, 1) == 1)
            {
                return;
            }

            try
            {
                Prop1 = map(reply, reply?.Status ?? status);
            }
            catch (Exception ex)
            {
                OnFailed(ex);
                return;
            }

            Complete();
        }

        protected override void Run()
        {
            var (session, status) = resolve();
            if (session == null)
            {
                OnReply(null, status);
                return;
            }

            request.TaskId = session.NextMessageId();
            session.SendAsyncRequest(request, this, t => OnReply(null, OperationStatus.DisconnectedError));
        }
    }

    /// <summary>
    /// What a reply (or its loss, as null) is handed to.
    /// </summary>
    internal interface IPsiReplyTarget
    {
        void OnReply(PsiReply reply, OperationStatus status);
    }

    /// <summary>
    /// A task that runs an action on its queue.
    /// </summary>
    internal sealed class PsiActionTask : BaseManualCompletionTask
    {
        private readonly Action action;

        public PsiActionTask(ITaskQueue taskQueue, Action action)
            : base(taskQueue)
        {
            this.action = action;
        }

        protected override void Run() => action();
    }
}
