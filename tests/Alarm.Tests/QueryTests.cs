/*
 * Checks the SQL that DataAccessQueryBuilder generates from an AlarmFilter, then runs that SQL
 * through a connector's QueryManager against the seeded test database, so both the query text and
 * the rows it returns are asserted. Run is the shared helper: it initializes a connector with an
 * operator session, executes one query into a fresh DataTable, waits for it and asserts that the
 * run succeeded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AlarmModel;
using JaldeMex.Alarm.Server.Connection.Manager;
using JaldeMex.AlmCommon;
using Torleren.Platform.Tasks;
using Xunit;

namespace Alarm.Tests
{
    /// <summary>
    /// Being in the same xUnit collection as the paged tests keeps these tests from running in
    /// parallel with them over the shared test database.
    /// </summary>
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
                // The LIKE filter matches two rows, RECORDTIME DESC puts the later one, 'Pump
                // reset' with Id 2, first, and maxRows: 1 becomes TOP(1), so that row is the only
                // one returned.
                var filter = new AlarmFilter(null, FilterType.Common, "MESSAGE LIKE 'Pump%'", "MESSAGE", "RECORDTIME DESC", AlarmDatabase.Cluster, maxRows: 1);
                string sql = new DataAccessQueryBuilder().GenerateQuery(filter, AlarmDatabase.Cluster, null);

                // The Id column is aliased RECNO, which the row assertion below reads back.
                Assert.StartsWith("SELECT TOP(1) CDBEventJournal.Id AS RECNO", sql);
                Assert.Contains("CDBEventJournal.Message LIKE 'Pump%'", sql);
                // The expected text keeps the trailing space that follows DESC in the generated
                // query.
                Assert.EndsWith("ORDER BY RECORDTIME DESC ", sql);

                var connector = AlarmDatabase.Connector();
                var table = new DataTable();
                // ExecuteQueries takes pairs of SQL and the table to fill; a single pair is passed
                // here.
                var run = connector.QueryManager.ExecuteQueries(new[] { Tuple.Create(sql, table) });
                run.EnqueueAndWait();

                Assert.True(run.Prop1);
                Assert.Equal(new object[] { 2, "Pump reset" }, new[] { table.Rows[0]["RECNO"], table.Rows[0]["MESSAGE"] });
                Assert.Equal(1, table.Rows.Count);
            }
        }

        /// <summary>Runs the query on a connector initialized for the operator, which a failed query logs with.</summary>
        private static DataTable Run(string sql)
        {
            var queue = TaskManager.Default.CreateQueue("QueryTests");
            var factory = new UserConnectionSessionFactory(BlockingTaskManager.Default, TaskManager.Default, new AlarmTagCacheFactory(queue), null, null, null,
                                                           AlarmDatabase.Cluster, AlarmDatabase.Server, null, new ServerStatusMonitor(queue), null, null, 1000);
            var connector = AlarmDatabase.Connector();
            // Initialize is awaited before the query runs, so the connector already has the
            // operator session.
            connector.Initialize(null, factory.CreateSession(new DBCredential(null, null), 1, AlarmDatabase.User(), new BitArray(256))).EnqueueAndWait();
            var table = new DataTable();
            var run = connector.QueryManager.ExecuteQueries(new[] { Tuple.Create(sql, table) });
            run.EnqueueAndWait();
            // The SQL is passed as the assertion message, so a failed run shows which query
            // failed.
            Assert.True(run.Prop1, sql);
            return table;
        }

        [Fact]
        public void QueryOrderedOnlyByClusterRunsUnordered()
        {
            using (new AlarmDatabase(
                "INSERT INTO CDBEventJournal (Id, RecordTime, Message, Category) VALUES (1, '2024-01-01 10:00:00', 'Pump tripped', 'Alarm')"))
            {
                // The cluster is filled in on the client, so the SQL has nothing to order by. The key is set by its field, as
                // the legacy aliases give the name CLUSTER to another field.
                var filter = new AlarmFilter(null, FilterType.Common, null, "MESSAGE", "RECORDTIME ASC", AlarmDatabase.Cluster);
                // Overwrites entry 0 of the sort keys, the one parsed from "RECORDTIME ASC",
                // leaving cluster as the only key, so the builder is expected to emit no ORDER BY.
                filter.OrderbyKeyList[0] = new KeyValuePair<AlarmFields, SortingDirection>(AlarmFields.Cluster, SortingDirection.Ascending);
                string sql = new DataAccessQueryBuilder().GenerateQuery(filter, AlarmDatabase.Cluster, null);

                Assert.DoesNotContain("ORDER BY", sql);
                Assert.Equal("Pump tripped", Run(sql).Rows[0]["MESSAGE"]);
            }
        }

        [Fact]
        public void JournalQueryOfTheAlarmTypeJoinsTheAlarmObjects()
        {
            using (new AlarmDatabase(
                "INSERT INTO CDBEventJournal (Id, RecordTime, Message, Category) VALUES (1, '2024-01-01 10:00:00', 'Pump tripped', 'Alarm')",
                "INSERT INTO CDBEventJournal (Id, RecordTime, Message, Category) VALUES (-255, '2024-01-01 11:00:00', 'Shift change', 'Event')",
                "INSERT INTO CIAlarmObject (Id, Name, AlarmType) VALUES (1, 'Pump1', 'Digital')"))
            {
                var filter = new AlarmFilter(null, FilterType.Common, null, "MESSAGE,ALARMTYPE", "RECORDTIME ASC", AlarmDatabase.Cluster);
                DataTable table = Run(new DataAccessQueryBuilder().GenerateQuery(filter, AlarmDatabase.Cluster, null));

                // The row with Id 1 joins alarm object 1 and reports its 'Digital' type, while the
                // row with Id -255 has no matching object and reports 'User Event'; RECORDTIME ASC
                // fixes that row order.
                Assert.Equal(new object[] { "Digital", "User Event" }, new[] { table.Rows[0]["ALARMTYPE"], table.Rows[1]["ALARMTYPE"] });
            }
        }

        [Fact]
        public void SummaryQueryOfTheTimeQualityReadsTheQualityOfTheAlarmObject()
        {
            using (new AlarmDatabase(
                "INSERT INTO CDBAlarmSummary (Id, Tag, Deleted) VALUES (1, 'PUMP1', 0)",
                "INSERT INTO CIAlarmObject (Id, Name, Quality) VALUES (1, 'Pump1', 770)",
                "INSERT INTO DTTimeQuality VALUES (3, 'Clock not synchronised')"))
            {
                var filter = new AlarmFilter(null, FilterType.RealtimeCurrentAlarmExt, null, "HIGHHIGHCOLOR", null, AlarmDatabase.Cluster);
                DataTable table = Run(new DataAccessQueryBuilder().GenerateQuery(filter, AlarmDatabase.Cluster, null));

                // The expected value is the text of the only seeded DTTimeQuality row, so the
                // HIGHHIGHCOLOR column carries the time-quality description in this query.
                Assert.Equal("Clock not synchronised", table.Rows[0]["HIGHHIGHCOLOR"]);
            }
        }
    }
}
