/*
 * Carries the IDE's uploader commands as tasks on the proxy's queue. Each Request presets a
 * failure answer, waits until Connected has fired, then sends with a fresh message id so the
 * matching Ack handler can fill in the answer and complete the task. Notify sends without waiting
 * for any answer. The uploader's unsolicited progress and completion notices go straight to the
 * constructor's callbacks. The connected flag and the waiting list are shared by WhenConnected and
 * OnConnected, so requests made before Start has attached and started the session wait in the list
 * until Connected fires.
 */
using System;
using System.Collections.Generic;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;

namespace Melnovo.Scada.Cloud.Common
{
    /// <summary>The IDE's end of the cloud uploader's named pipe: each call is a task that sends one command.</summary>
    public interface ICloudUploaderProxy : IDisposable
    {
        ITask Start();

        ITask<CloudUploadResult> PrepareForUpload(string projectName);

        ITask<CloudUploadResult> StartUpload(string projectName, bool isRetry);

        ITask AbortUpload();

        ITask<bool> CheckUploadingIsPending();

        ITask Exit();
    }

    /// <summary>
    /// Sends the uploader commands over a session and passes the uploader's progress and completion notices to the
    /// callbacks. A request made before the uploader is connected waits for the connection; a request whose
    /// connection is lost completes with Fail (false).
    /// </summary>
    public sealed class CloudUploaderProxy : SessionProxy, ICloudUploaderProxy
    {
        /// <summary>
        /// Sends deferred until OnConnected runs; each entry runs once and is then dropped.
        /// </summary>
        private readonly List<Action> waitingForConnection = new List<Action>();
        private bool connected;

        public CloudUploaderProxy(ISession session, ITaskQueue taskQueue, Action uploadProgress, Action<CloudUploadResult, ErrorReasonCode> prepareCompleted, Action<CloudUploadResult> uploadCompleted)
            : base(session, taskQueue)
        {
            this.Connected += this.OnConnected;
            this.Disconnected += s => this.connected = false;
            // Ack handlers read the answer from Code (or Flag) and hand it to Answer with the
            // received task t.
            this.RegisterReceivedMessageHandler(typeof(PrepareForUploadMessageAck), (s, m, t) => Answer(t, (CloudUploadResult)((UploaderMessage)m).Code));
            this.RegisterReceivedMessageHandler(typeof(StartUploadMessageAck), (s, m, t) => Answer(t, (CloudUploadResult)((UploaderMessage)m).Code));
            this.RegisterReceivedMessageHandler(typeof(CheckUploadingIsPendingMessageAck), (s, m, t) => Answer(t, ((UploaderMessage)m).Flag));
            this.RegisterReceivedMessageHandler(typeof(UploadProgressMessage), (s, m, t) => uploadProgress());
            // Code packs the result in its low 16 bits and the reason above them; Result and
            // Reason split it.
            this.RegisterReceivedMessageHandler(typeof(PrepareCompletedMessage), (s, m, t) => prepareCompleted(((PrepareCompletedMessage)m).Result, ((PrepareCompletedMessage)m).Reason));
            this.RegisterReceivedMessageHandler(typeof(UploadCompletedMessage), (s, m, t) => uploadCompleted((CloudUploadResult)((UploaderMessage)m).Code));
        }

        public ITask Start()
        {
            return new RequestTask<bool>(this.TaskQueue, task =>
            {
                // Start completes as soon as the session start is enqueued, not when Connected
                // fires.
                this.Attach();
                this.Session.Start().Enqueue();
                task.Complete();
            });
        }

        public ITask<CloudUploadResult> PrepareForUpload(string projectName) =>
            this.Request(CloudUploadResult.Fail, new PrepareForUploadMessage { ProjectName = projectName });

        public ITask<CloudUploadResult> StartUpload(string projectName, bool isRetry) =>
            this.Request(CloudUploadResult.Fail, new StartUploadMessage { ProjectName = projectName, Flag = isRetry });

        public ITask AbortUpload() => this.Notify(new AbortUploadMessage());

        public ITask<bool> CheckUploadingIsPending() => this.Request(false, new CheckUploadingIsPendingMessage());

        public ITask Exit() => this.Notify(new UploaderExitMessage());

        public void Dispose()
        {
            this.Cleanup();
        }

        /// <summary>
        /// A task that is not a RequestTask of the same T is ignored, and that request keeps
        /// waiting.
        /// </summary>
        private static void Answer<T>(ITask task, T value)
        {
            if (task is RequestTask<T> request)
            {
                request.Prop1 = value;
                request.Complete();
            }
        }

        private ITask<T> Request<T>(T failedAnswer, UploaderMessage message)
        {
            return new RequestTask<T>(this.TaskQueue, task =>
            {
                // If the task completes without an Ack (the send callback completes it), its
                // answer stays failedAnswer, e.g. Fail for PrepareForUpload or false for
                // CheckUploadingIsPending.
                task.Prop1 = failedAnswer;
                this.WhenConnected(() =>
                {
                    // The id is taken when the message is actually sent, not when the request was
                    // made.
                    message.TaskId = this.NextMessageId();
                    this.SendAsyncRequest(message, task, t => task.Complete());
                });
            });
        }

        private ITask Notify(UploaderMessage message)
        {
            return new RequestTask<bool>(this.TaskQueue, task =>
            {
                // The task completes at once; before connection, Prop1 stays at its default false
                // until the deferred Send runs.
                this.WhenConnected(() => task.Prop1 = this.Send(message));
                task.Complete();
            });
        }

        private void WhenConnected(Action send)
        {
            if (this.connected)
            {
                send();
            }
            else
            {
                this.waitingForConnection.Add(send);
            }
        }

        private void OnConnected(SessionProxy proxy)
        {
            this.connected = true;
            // Cleared before the sends run, so each queued send runs exactly once.
            var waiting = this.waitingForConnection.ToArray();
            this.waitingForConnection.Clear();
            foreach (var send in waiting)
            {
                send();
            }
        }

        /// <summary>A task on the proxy's queue that completes when its answer is in.</summary>
        private sealed class RequestTask<T> : BaseManualCompletionTask, ITask<T>
        {
            private readonly Action<RequestTask<T>> run;

            public RequestTask(ITaskQueue taskQueue, Action<RequestTask<T>> run)
                : base(taskQueue)
            {
                this.run = run;
                // Keeps the task open after Run returns; Answer, the send callback or Notify
                // completes it.
                this.CompleteManually = true;
            }

            public T Prop1 { get; set; }

            protected override void Run() => this.run(this);
        }
    }
}
