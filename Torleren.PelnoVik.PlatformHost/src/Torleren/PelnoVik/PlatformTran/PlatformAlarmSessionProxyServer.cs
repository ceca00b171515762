namespace Torleren.PelnoVik.PlatformTran
{
    using Torleren.Platform.Transport;

    /// <summary>
    /// The server end of an alarm session: a platform server session that carries its manager's
    /// native high and low water-mark callbacks for the alarm server's send queue.
    /// </summary>
    public class PlatformAlarmSessionProxyServer : PlatformSessionProxyServer
    {
        public unsafe PlatformAlarmSessionProxyServer(ISession session, PlatformTranManager manager, void* highWaterMarkFn, void* lowWaterMarkFn)
            : base(session, manager)
        {
            HighWaterMarkFn = highWaterMarkFn;
            LowWaterMarkFn = lowWaterMarkFn;
        }

        public unsafe void* HighWaterMarkFn { get; private set; }

        public unsafe void* LowWaterMarkFn { get; private set; }
    }
}
