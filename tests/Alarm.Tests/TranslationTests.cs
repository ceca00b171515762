/*
 * Checks that TranslationTableCache reads the alarm state, log state and type tables from the
 * alarm database through a ServerConnector, and then hands back the same object on a second
 * request. The database gets two rows for alarm state 1, and the assertion shows that 'Active',
 * the first inserted, is the one kept. The cache is seeded with localized strings for culture
 * 1033, which come back through LocalizedStringLookup. The connector is initialized with a session
 * from UserConnectionSessionFactory before any tables are requested.
 */
using System.Collections;
using System.Collections.Generic;
using AlarmModel;
using JaldeMex.Alarm.Server.Connection.Manager;
using JaldeMex.AlmCommon;
using Torleren.Platform.Tasks;
using Xunit;

namespace Alarm.Tests
{
    [Collection("AlarmDatabase")]
    public class TranslationTests
    {
        [Fact]
        public void TranslationTablesAreReadFromTheAlarmDatabaseOncePerCulture()
        {
            using (new AlarmDatabase(
                "INSERT INTO DTAlarmState VALUES (1, 'Active')",
                "INSERT INTO DTAlarmState VALUES (1, 'Duplicate')",
                "INSERT INTO DTAlarmLogState VALUES (2, 'Cleared')",
                "INSERT INTO DTTimeQuality VALUES (0, 'Good')",
                "INSERT INTO DTAlarmType VALUES (3, 'Multi-state')"))
            {
                var queue = TaskManager.Default.CreateQueue("TranslationTests");
                var factory = new UserConnectionSessionFactory(BlockingTaskManager.Default, TaskManager.Default, new AlarmTagCacheFactory(queue), null, null, null,
                                                               AlarmDatabase.Cluster, AlarmDatabase.Server, null, new ServerStatusMonitor(queue), null, null, 1000);
                var session = factory.CreateSession(new DBCredential(null, null), 1, AlarmDatabase.User(), new BitArray(256));
                var connector = AlarmDatabase.Connector();
                connector.Initialize(null, session).EnqueueAndWait();
                var cache = new TranslationTableCache(queue, new Dictionary<int, Dictionary<string, string>>
                {
                    { 1033, new Dictionary<string, string> { { "@CS_ONLY_Configuration", "Config" } } }
                });

                var tables = cache.GetTables(connector);
                tables.EnqueueAndWait();

                Assert.Equal("Active", tables.Prop1.AlarmStates[1]);
                Assert.Equal("Cleared", tables.Prop1.AlarmLogStates[2]);
                Assert.Equal("Multi-state", tables.Prop1.AlarmTypes[3]);
                Assert.Equal("Config", tables.Prop1.LocalizedStringLookup.GetLocalizedString("@CS_ONLY_Configuration"));
                var again = cache.GetTables(connector);
                again.EnqueueAndWait();
                // The second request yields the identical tables object, so no second set is built
                // for the same culture.
                Assert.Same(tables.Prop1, again.Prop1);
            }
        }
    }
}
