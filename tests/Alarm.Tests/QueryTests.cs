using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JaldeMex.Alarm.Server.Connection.Manager;
using JaldeMex.AlmCommon;
using Torleren.Platform.Tasks;
using Xunit;

namespace Alarm.Tests
{
    [Collection("AlarmDatabase")]
    public class QueryTests
    {
        [Fact]
        public void QueryBuiltFromFilterRunsAgainstTheAlarmDatabase()
        {
            using (new AlarmDatabase(
                "INSERT INTO CDBEventJournal (Id, RecordTime, Message, Category) VALUES (1, '2024-01-01 10:00:00', 'Pump tripped', 'Alarm')",
                "INSERT INTO CDBEventJournal (Id, RecordTime, Message, Category) VALUES (2, '2024-01-01 11:00:00', 'Pump reset', 'Alarm')",
                "INSERT INTO CDBEventJournal (Id, RecordTime, Message, Category) VALUES (3, '2024-01-01 12:00:00', 'Valve open', 'Alarm')",
                "INSERT INTO CIAlarmObject (Id, Name) VALUES (1, 'Pump1')"))
            {
                var filter = new AlarmFilter(null, FilterType.Common, "MESSAGE LIKE 'Pump%'", "MESSAGE", "RECORDTIME DESC", AlarmDatabase.Cluster, maxRows: 1);
                string sql = new DataAccessQueryBuilder().GenerateQuery(filter, AlarmDatabase.Cluster, null);

                Assert.StartsWith("SELECT TOP(1) CDBEventJournal.Id AS RECNO", sql);
                Assert.Contains("CDBEventJournal.Message LIKE 'Pump%'", sql);
                Assert.EndsWith("ORDER BY RECORDTIME DESC ", sql);

                var connector = AlarmDatabase.Connector();
                var table = new DataTable();
                var run = connector.QueryManager.ExecuteQueries(new[] { Tuple.Create(sql, table) });
                run.EnqueueAndWait();

                Assert.True(run.Prop1);
                Assert.Equal(new object[] { 2, "Pump reset" }, new[] { table.Rows[0]["RECNO"], table.Rows[0]["MESSAGE"] });
                Assert.Equal(1, table.Rows.Count);
            }
        }
    }
}
