namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using Torleren.Platform.Tasks;
    using JaldeMex.AlmCommon;

    /// <summary>
    /// Exposes various tables and their values that provide meanings to a range of DB Keys.
    /// </summary>
    public interface ITranslationTableCache
    {
        /// <summary>
        /// Asynchronously returns the translation tables for the given connector.
        /// </summary>
        ITask<TranslationTables> GetTables(IServerConnector serverConnector);
    }
}
