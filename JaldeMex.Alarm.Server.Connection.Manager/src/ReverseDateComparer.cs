/*
 * Orders alarm rows newest first by record time, then breaks ties by record id, comment number and
 * cluster.
 */
using System;
using System.Collections.Generic;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Stops the sorting being changed by the underlying Records Model.Select method
    /// </summary>
    internal class ReverseDateComparer : IComparer<IAlarmRow>
    {
        #region IComparer<IAlarmRow> Members

        public int Compare(IAlarmRow x, IAlarmRow y)
        {
            // Negating reverses the date order: a row at 10:05 against one at 10:00 gives Compare
            // 1, becoming -1, so the newer row comes first.
            var result = -1 * DateTime.Compare(x.RecordTime, y.RecordTime);

            if (result == 0)
            {
                // Record ids that differ only in letter case count as a tie here.
                result = String.Compare(x.RecordId, y.RecordId, StringComparison.InvariantCultureIgnoreCase);
                if (result == 0)
                {
                    // Unlike the time, comment numbers sort ascending, so comment 1 precedes
                    // comment 2.
                    if (x.CommentNo > y.CommentNo)
                    {
                        result = 1;
                    }
                    else if (x.CommentNo < y.CommentNo)
                    {
                        result = -1;
                    }
                    else
                    {
                        result = String.Compare(x.Cluster, y.Cluster, StringComparison.InvariantCultureIgnoreCase);
                    }
                }
            }

            return result;
        }

        #endregion
    }
}
