/*
 * Holds one cluster's alarm rows, cluster name and locale id, which are fixed at construction. The
 * two byte-to-string lookup tables are assigned afterwards from inside the assembly and stay null
 * until then.
 */
using System.Collections.Generic;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal class ClusterState
    {
        internal ClusterState(string clusterName, IEnumerable<IAlarmRow> alarmStateData, int localeId)
        {
            ClusterName = clusterName;
            AlarmStateData = alarmStateData;
            LocaleId = localeId;
        }

        public string ClusterName { get; private set; }

        public IEnumerable<IAlarmRow> AlarmStateData { get; private set; }

        public int LocaleId { get; private set; }

        public IDictionary<byte, string> StateLookup { get; internal set; }

        public IDictionary<byte, string> TimestampQualityLookup { get; internal set; }
    }
}
