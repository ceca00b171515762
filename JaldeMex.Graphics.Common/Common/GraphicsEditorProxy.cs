/*
 * Turns each editor command into a task on the proxy's queue that sends one message over the
 * session. A request gets a fresh message id only when it is actually sent and starts out holding
 * a fallback answer. Its task is completed by the matching acknowledgement handler registered in
 * the constructor, or by the send callback. A notification expects no answer and completes as soon
 * as it is sent or held back. Actions issued before the Connected event wait in
 * waitingForConnection and are run in call order once it fires. Start attaches to the session and
 * starts it.
 */
using System;
using System.Collections.Generic;
using JaldeMex.Graphics.Common.Messages;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;

namespace JaldeMex.Graphics.Common
{
    /// <summary>The IDE's end of the graphics editor's named pipe: each call is a task that sends one command.</summary>
    public interface IGraphicsEditorProxy : IDisposable
    {
        ITask Start();

        ITask<OpenEditorResult> OpenEditor(string projectName, string graphicName);

        ITask<bool> IsEditorOpen(string project, string graphicName);

        ITask CloseEditors(string project, string[] graphicNames);

        ITask CloseEditors(string project, string folderName);

        ITask CloseEditors(string project);

        ITask<bool> SaveAll(string[] projects);

        ITask NotifyProjectRemoved(string project);

        ITask<string[]> GetDirtyEditors(string[] projects);

        ITask AllowNewEditors();

        ITask NotifyDbfImport(bool start);

        ITask NotifyActiveProjectChanged(string projectName);

        ITask Exit();
    }

    /// <summary>
    /// Sends the editor commands over a session to the editor's pipe. A request made before the editor is
    /// connected waits for the connection; a request whose connection is lost completes with the default answer.
    /// Commands with an acknowledgement complete when it arrives.
    /// </summary>
    public sealed class GraphicsEditorProxy : SessionProxy, IGraphicsEditorProxy
    {
        /// <summary>
        /// Sends held while not connected, in call order; OnConnected runs and empties them.
        /// </summary>
        private readonly List<Action> waitingForConnection = new List<Action>();
        /// <summary>
        /// Set by Connected and cleared by Disconnected; WhenConnected uses it to choose between
        /// sending now and holding the action back.
        /// </summary>
        private bool connected;

        public GraphicsEditorProxy(ISession session, ITaskQueue taskQueue)
            : base(session, taskQueue)
        {
            this.Connected += this.OnConnected;
            this.Disconnected += s => this.connected = false;
            // Each handler turns one acknowledgement type into the answer of the request task
            // passed in as t. The close and project-removed acknowledgements carry no data, so
            // those requests answer true.
            this.RegisterReceivedMessageHandler(typeof(OpenMessageAck), (s, m, t) => Answer(t, ((OpenMessageAck)m).Result));
            this.RegisterReceivedMessageHandler(typeof(IsEditorOpenMessageAck), (s, m, t) => Answer(t, ((IsEditorOpenMessageAck)m).IsOpen));
            this.RegisterReceivedMessageHandler(typeof(CloseEditorsMessageAck), (s, m, t) => Answer(t, true));
            this.RegisterReceivedMessageHandler(typeof(SaveAllMessageAck), (s, m, t) => Answer(t, ((SaveAllMessageAck)m).Success));
            this.RegisterReceivedMessageHandler(typeof(GetDirtyEditorsMessageAck), (s, m, t) => Answer(t, ((GetDirtyEditorsMessageAck)m).DirtyEditors));
            this.RegisterReceivedMessageHandler(typeof(ProjectRemovedMessageAck), (s, m, t) => Answer(t, true));
        }

        /// <summary>
        /// Completes as soon as the session start is enqueued, without waiting for the connection;
        /// requests made afterwards still wait in WhenConnected.
        /// </summary>
        public ITask Start()
        {
            return new RequestTask<bool>(this.TaskQueue, task =>
            {
                this.Attach();
                this.Session.Start().Enqueue();
                task.Complete();
            });
        }

        /// <summary>
        /// If the task completes without an OpenMessageAck, the caller sees InternalError, the
        /// fallback passed here.
        /// </summary>
        public ITask<OpenEditorResult> OpenEditor(string projectName, string graphicName) =>
            this.Request(OpenEditorResult.InternalError, id => new OpenMessage(projectName, graphicName, id));

        public ITask<bool> IsEditorOpen(string project, string graphicName) => this.Request(false, id => new IsEditorOpenMessage(project, graphicName, id));

        /// <summary>
        /// The three overloads differ only in which of folderName and graphicNames they leave null.
        /// The answer stays false unless the acknowledgement arrives, which sets it to true.
        /// </summary>
        public ITask CloseEditors(string project, string[] graphicNames) => this.Request(false, id => new CloseEditorsMessage(project, null, graphicNames, id));

        public ITask CloseEditors(string project, string folderName) => this.Request(false, id => new CloseEditorsMessage(project, folderName, null, id));

        public ITask CloseEditors(string project) => this.Request(false, id => new CloseEditorsMessage(project, null, null, id));

        public ITask<bool> SaveAll(string[] projects) => this.Request(false, id => new SaveAllMessage(projects, id));

        public ITask NotifyProjectRemoved(string project) => this.Request(false, id => new ProjectRemovedMessage(project, id));

        /// <summary>
        /// The fallback is an empty array rather than null, so a caller can enumerate the answer
        /// even when no acknowledgement comes.
        /// </summary>
        public ITask<string[]> GetDirtyEditors(string[] projects) => this.Request(new string[0], id => new GetDirtyEditorsMessage(projects, id));

        /// <summary>
        /// Notifications carry no task id and expect no acknowledgement.
        /// </summary>
        public ITask AllowNewEditors() => this.Notify(new AllowNewEditorsMessage());

        public ITask NotifyDbfImport(bool start) => this.Notify(new DbfImportMessage(start));

        public ITask NotifyActiveProjectChanged(string projectName) => this.Notify(new ActiveProjectChangedMessage(projectName));

        public ITask Exit() => this.Notify(new ExitMessage());

        public void Dispose()
        {
            this.Cleanup();
        }

        /// <summary>
        /// Ignores a task whose answer type is not T. OpenMessageAck, for example, completes only a
        /// RequestTask&lt;OpenEditorResult&gt;, so each handler's value type must match the
        /// fallback type used in Request.
        /// </summary>
        private static void Answer<T>(ITask task, T value)
        {
            if (task is RequestTask<T> request)
            {
                request.Prop1 = value;
                request.Complete();
            }
        }

        /// <summary>
        /// NextMessageId is called only inside the held action, so the id is taken at the moment of
        /// sending. The send callback completes the task with whatever Prop1 then holds:
        /// failedAnswer, unless Answer replaced it.
        /// </summary>
        private ITask<T> Request<T>(T failedAnswer, Func<int, IMessage> createMessage)
        {
            return new RequestTask<T>(this.TaskQueue, task =>
            {
                // Preset so that a completion without an acknowledgement yields the fallback
                // answer.
                task.Prop1 = failedAnswer;
                this.WhenConnected(() => this.SendAsyncRequest(createMessage(this.NextMessageId()), task, t => task.Complete()));
            });
        }

        /// <summary>
        /// The task completes right after the message is sent or held back. When it is held back,
        /// Prop1 gets the result of Send only once a later connection runs the action.
        /// </summary>
        private ITask Notify(IMessage message)
        {
            return new RequestTask<bool>(this.TaskQueue, task =>
            {
                this.WhenConnected(() => task.Prop1 = this.Send(message));
                task.Complete();
            });
        }

        /// <summary>
        /// Runs send at once when connected; otherwise appends it for OnConnected, which keeps the
        /// order of the calls.
        /// </summary>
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
            // Copying and clearing before the loop leaves the list empty while the sends run. Any
            // action added during the loop is then kept for a later connection, instead of being
            // cleared unsent or disturbing the enumeration.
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
                // The task is completed by an explicit Complete call: from Answer, from the send
                // callback, or directly in Start and Notify. It is not completed when Run returns.
                this.CompleteManually = true;
            }

            /// <summary>
            /// The answer: it holds the fallback until an acknowledgement replaces it.
            /// </summary>
            public T Prop1 { get; set; }

            protected override void Run() => this.run(this);
        }
    }
}
