namespace Torleren.PSI.IxrorioClient
{
    /// <summary>
    /// The server's project-configuration service (api/v1/projectConfiguration): its name is the name of
    /// the web endpoint that the connectivity server announces for it.
    /// </summary>
    public interface IServerConfiguration
    {
    }
}
