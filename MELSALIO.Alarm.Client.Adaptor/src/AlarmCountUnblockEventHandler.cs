namespace JaldeMex.Alarm.Client.Adaptor
{
    using JaldeMex.Alarm.Client.Model.Interfaces;
    using JaldeMex.AlmCommon;

    /// <summary>
    /// Event unblock callback handler
    /// </summary>
    /// <param name="hCode">HashCode</param>
    /// <param name="results">AlarmCount Results of the query</param>
    /// <param name="type">Alarm Count Request type</param>
    public delegate void AlarmCountUnblockEventHandler(
        short hCode,
        IAlarmCountResults results,
        AlarmCountType type);
}
