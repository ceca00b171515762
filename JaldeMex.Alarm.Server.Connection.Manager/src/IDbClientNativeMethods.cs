namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Interface that defines the functions required to interface with the native DB client.
    /// </summary>
    public interface IDbClientNativeMethods
    {
        /// <summary>
        /// Initializes the DB client log file.
        /// </summary>
        /// <param name="Suffix">The suffix.</param>
        void InitDBClientLogFile(string Suffix);

        /// <summary>
        /// Sets the logging parameters.
        /// </summary>
        /// <param name="RegKey">The reg key.</param>
        /// <param name="FileBase">The file base.</param>
        /// <param name="Enabled">if set to <c>true</c> [enabled].</param>
        /// <param name="MaxSize">Size of the max.</param>
        /// <param name="MaxFiles">The max files.</param>
        /// <param name="OldFiles">The old files.</param>
        void SetLoggingParameters(
            string RegKey, 
            string FileBase, 
            bool Enabled, 
            int MaxSize, 
            int MaxFiles, 
            int OldFiles);

        /// <summary>
        /// Connects to the system.
        /// </summary>
        /// <param name="SystemsXmlPath">The systems XML path.</param>
        /// <param name="SystemName">Name of the system.</param>
        /// <param name="ServerType">Type of the server.</param>
        /// <param name="AdviseEnabled">if set to <c>true</c> [advise enabled].</param>
        /// <param name="ppUnk">The pp unk.</param>
        void ConnectToSystem(string SystemsXmlPath, string SystemName, int ServerType, bool AdviseEnabled, out object ppUnk);
    }
}
