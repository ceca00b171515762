namespace Torleren.Platform.PSI.Client
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;

    /// <summary>
    /// Tells of a session that could not connect: when a cluster's sessions start, a session not
    /// connected after its first round of connection attempts raises its connect-failed handlers (it
    /// goes on trying).
    /// </summary>
    public static class SessionConnection
    {
        private static readonly ConditionalWeakTable<SessionProxy, List<SessionClientEventHandler>> Handlers = new ConditionalWeakTable<SessionProxy, List<SessionClientEventHandler>>();

        public static void RegisterConnectFailedEventHandler(this SessionProxy sessionProxy, SessionClientEventHandler handler)
        {
            var handlers = Handlers.GetOrCreateValue(sessionProxy);
            lock (handlers)
            {
                handlers.Add(handler);
            }
        }

        /// <summary>Checks, after the first connection attempts, that the session has connected.</summary>
        internal static void WatchFirstConnect(SessionProxy sessionProxy)
        {
            var check = new PsiActionTask(sessionProxy.TaskQueue, () =>
            {
                if (sessionProxy.State != ConnectionState.Connected && sessionProxy.State != ConnectionState.Established
                    && Handlers.TryGetValue(sessionProxy, out var handlers))
                {
                    SessionClientEventHandler[] current;
                    lock (handlers)
                    {
                        current = handlers.ToArray();
                    }

                    foreach (var handler in current)
                    {
                        handler(sessionProxy);
                    }
                }
            });
            DelayedEnqueueManager.Default.EnqueueDelayed(check, (2 * TcpipTransportSettings.Default.ClientRetryTime) + 500);
        }
    }
}
