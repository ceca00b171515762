/*
 * Accepts sessions from an ISessionListener and wraps each in a SessionProxy that routes its
 * messages to the shared CommandDispatcher. It tracks the proxies that report a connection. Start
 * and Stop return IterativeTask objects that run these iterator methods on the task queue. Stop
 * tears down each tracked proxy before stopping the listener.
 */
using System.Collections.Generic;
using System.Linq;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;

namespace JaldeMex.Graphics.Editor
{
    internal sealed class CommandMessageListener : ICommandListener
    {
        private readonly ITaskQueue taskQueue;
        private readonly CommandDispatcher dispatcher;
        private readonly ISessionListener sessionListener;
        private readonly ICollection<SessionProxy> clientSessions = new List<SessionProxy>();

        public CommandMessageListener(ISessionListener sessionListener, ITaskQueue taskQueue, CommandDispatcher dispatcher)
        {
            this.sessionListener = sessionListener;
            this.taskQueue = taskQueue;
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// A copy, so Stop can loop while OnClientDisconnected removes entries from clientSessions.
        /// </summary>
        private IEnumerable<SessionProxy> ConnectedClients => clientSessions.ToList();

        public ITask Start() => new IterativeTask(taskQueue, Start);

        public ITask Stop() => new IterativeTask(taskQueue, Stop);

        private IEnumerator<ITask> Start(ITask parentTask)
        {
            // Subscribed before the listener starts, so sessions added as soon as it is listening
            // still reach OnSessionAdded.
            sessionListener.SessionAdded += OnSessionAdded;
            yield return sessionListener.Start();
        }

        private IEnumerator<ITask> Stop(ITask parentTask)
        {
            foreach (var client in ConnectedClients)
            {
                OnClientDisconnected(client);
            }

            yield return sessionListener.Stop();
        }

        private void OnSessionAdded(ISession sender)
        {
            var sessionProxy = new SessionProxy(sender, taskQueue);

            sessionProxy.RegisterMessageDispatcher(dispatcher, dispatcher.MessageDispatcher);

            sessionProxy.Connected += OnClientConnected;
            sessionProxy.Disconnected += OnClientDisconnected;
            sessionProxy.Attach();
        }

        /// <summary>
        /// Only proxies that raise Connected are tracked, so Stop reaches only those.
        /// </summary>
        private void OnClientConnected(SessionProxy sender)
        {
            clientSessions.Add(sender);
        }

        /// <summary>
        /// Called from the Disconnected event and from Stop, it undoes OnSessionAdded so the proxy
        /// no longer reaches the dispatcher or this listener. Removing a proxy that was never added
        /// does nothing.
        /// </summary>
        private void OnClientDisconnected(SessionProxy sender)
        {
            clientSessions.Remove(sender);
            sender.Detach();
            sender.UnRegisterMessageDispatcher(dispatcher.MessageDispatcher);

            sender.Connected -= OnClientConnected;
            sender.Disconnected -= OnClientDisconnected;
        }
    }
}
