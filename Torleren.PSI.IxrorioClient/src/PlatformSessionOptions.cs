/*
 * Holds two settable session timeout values, each with a default.
 */
namespace Torleren.PSI.IxrorioClient
{
    public sealed class PlatformSessionOptions
    {
        public int AuthenticationTimeout { get; set; } = 20000;
        public int ConnectWaitTimeout { get; set; } = 10000;
    }
}
