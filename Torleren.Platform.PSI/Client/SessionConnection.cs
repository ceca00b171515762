namespace Torleren.Platform.PSI.Client
{
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;

    /// <summary>
    /// Tells of a session that could not connect: when a cluster's sessions start, a session not
    /// connected after its first round of connection attempts raises its ConnectFailed event (it goes
    /// on trying).
    /// </summary>
    public static class SessionConnection
    {
        /// <summary>Checks, after the first connection attempts, that the session has connected.</summary>
        internal static void WatchFirstConnect(SessionProxy sessionProxy)
        {
            var check = new PsiActionTask(sessionProxy.TaskQueue, () =>
            {
                if (sessionProxy.State != ConnectionState.Connected && sessionProxy.State != ConnectionState.Established)
                {
                    sessionProxy.OnConnectFailed();
                }
            });
            DelayedEnqueueManager.Default.EnqueueDelayed(check, (2 * TcpipTransportSettings.Default.ClientRetryTime) + 500);
        }
    }
}
