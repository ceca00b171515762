namespace Torleren.Configurator.OpcUaServer
{
    internal static class Constants
    {
        /// <summary>
        /// Host name of the OPC UA endpoint: the server runs on this machine.
        /// </summary>
        public const string Host = "localhost";
    }
}
