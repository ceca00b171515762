namespace IXRORIO.Configuration.Abstractions
{
    /// <summary>
    /// How a secured stream is protected; the values match Torleren.Platform.Transport.SecureStreamMode.
    /// </summary>
    public enum SecurityMode
    {
        None = 0,
        SslOnly = 1
    }
}
