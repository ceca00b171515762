using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Historic data access for sequence-of-event records; all querying and caching comes from the
    /// base class, only the index field differs.
    /// </summary>
    internal class SoeDataAccess : HistoricDataAccess
    {
        internal SoeDataAccess(ITaskQueue taskQueue, IServerConnector connector, IAlarmFilter filter, int defaultLocaleId, IDataAccessQueryBuilder queryBuilder, int handle)
            : base(taskQueue, connector, filter, defaultLocaleId, queryBuilder, handle)
        {
        }

        // Evaluates if the alarm field is Start time, because Historic data filter is done on Start time 
        protected override bool IsIndexField(AlarmFields fieldName)
        {
            // Only STARTTIME counts as an index field here, unlike the summary access which also
            // accepts FIRSTINSTANCE.
            return fieldName == AlarmFields.STARTTIME;
        }
    }
}
