namespace JaldeMex.AlmCommon.DataAccess
{
    /// <summary>
    /// The tables of the alarm database.
    /// </summary>
    public enum AlarmTable
    {
        CIAlarmObject,
        CDBAlarmSummary,
        CDBEventJournal,
        CIAnalogAlarm,
        CIMultiStateDigAlarm,
        DTAlarmLogState,
        DTAlarmState,
        DTAlarmSumState,
        DTAlarmType,
        DTTimeQuality
    }
}
