namespace Torleren.PelnoVik.PlatformTran
{
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;
    using Torleren.Platform.PSI.Server;

    /// <summary>
    /// Manages the alarm servers and clients
    /// </summary>
    public class PlatformAlarmTranManager : PlatformTranManager
    {
        /// <summary>
        /// Creates the proxy server.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <returns>The session proxy.</returns>
        protected override unsafe PlatformSessionProxyServer CreateSessionProxy(ISession sender)
        {
            // Alarm sessions get an alarm-specific proxy that shares this manager's high and low
            // water mark callbacks.
            return new PlatformAlarmSessionProxyServer(sender, this, _highWaterMarkFn, _lowWaterMarkFn);
        }
    }
}
