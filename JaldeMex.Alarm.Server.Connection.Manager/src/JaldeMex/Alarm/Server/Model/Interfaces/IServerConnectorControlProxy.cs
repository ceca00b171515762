namespace JaldeMex.Alarm.Server.Model.Interfaces
{
    using Torleren.Platform.Tasks;
    using JaldeMex.AlmCommon;

    /// <summary>
    /// Interface containing servers connector methods.
    /// </summary>
    public interface IServerConnectorControlProxy : IServerConnectorProxy, IServerConnectorStatus, 
                                                    IReleasable
    {
        /// <summary>Gets connection services object.</summary>
        IConnectionServices Connection { get; }

        /// <summary>Gets localization services.</summary>
        ILocalizable LocalizationServices { get; }

        /// <summary>Asynchronously initializes a JaldeMex.Alarm.Server service connection with value from example collection.</summary>
        /// <param name="configuration">Configuration parameters.</param>
        /// <param name="session">The user session.</param>
        /// <returns>An asynchronous task.</returns>
        ITask Initialize(IAlarmModelConfiguration configuration, IUserConnectionSession session);

        /// <summary>Asynchronously updates the JaldeMex.Alarm.Server service connection with value from example collection.</summary>
        /// <param name="configuration">Configuration parameters.</param>
        /// <returns>An asynchronous task.</returns>
        ITask UpdateConfiguration(IAlarmModelConfiguration configuration);

        /// <summary>
        /// Creates a second proxy over the same connector whose events are delivered on
        /// newProxyTaskQueue; when the flag is true the new proxy also forwards connection faults.
        /// </summary>
        IServerConnectorControlProxy GetProxy(ITaskQueue newProxyTaskQueue, bool reqireConnectionFaultNotify);
    }
}
