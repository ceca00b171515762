/*
 * Tests UserConnectionSession and ConnectionManager against a temporary AlarmDatabase. It covers
 * session sharing between logins, counts that follow the server's tag cache, commands addressed by
 * tag or by record id, and next-record lookup. LogIn assembles the server side around one
 * AlarmServer queue: transition manager, command processor, subscription factory, translation
 * cache and status monitor. It then configures Cluster1 with server ALM1, logs Operator in and
 * connects the session. Counts registers a CountChanged handler for each count type and appends
 * every change as a string, and Reported polls that list, because changes arrive on other threads.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using AlarmModel;
using JaldeMex.Alarm.DB.Server;
using JaldeMex.Alarm.Server.Connection.Manager;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using Torleren.PelnoVik.Alarm.Server;
using Torleren.Platform.Tasks;
using Xunit;

namespace Alarm.Tests
{
    [Collection("AlarmDatabase")]
    public class SessionTests
    {
        [Fact]
        public void UsersShareOneSessionUntilTheLastLogsOut()
        {
            var tagCaches = new AlarmTagCacheFactory(TaskManager.Default.CreateQueue("TagCaches"));
            var factory = new UserConnectionSessionFactory(BlockingTaskManager.Default, TaskManager.Default, tagCaches, null, null, null,
                                                           AlarmDatabase.Cluster, AlarmDatabase.Server, null, null, null, null, 1000);
            var manager = new ConnectionManager(TaskManager.Default.CreateQueue("SessionTests"), factory, null, 0);
            // Initialize gets no configuration here, unlike in LogIn, so this test exercises only
            // the manager's session bookkeeping.
            manager.Initialize(null).EnqueueAndWait();
            var user = AlarmDatabase.User("Operator");
            var credential = new DBCredential("Operator", "secret");

            var first = manager.LoginUser(credential, user, new BitArray(256), 1, false, null);
            first.EnqueueAndWait();
            // The second login passes a new TorlerenUser object with the same name. Sharing its
            // session shows that users are matched by something other than object identity.
            var second = manager.LoginUser(credential, AlarmDatabase.User("Operator"), new BitArray(256), 1, false, null);
            second.EnqueueAndWait();
            var other = manager.LoginUser(credential, AlarmDatabase.User("Engineer"), new BitArray(256), 1, false, null);
            other.EnqueueAndWait();

            Assert.Same(first.Prop1, second.Prop1);
            Assert.NotSame(first.Prop1, other.Prop1);

            // Logouts count down: the first still returns the shared session, the second returns
            // null, and FindUserSession no longer finds it.
            var logout = manager.LogoutUser(user, 1, false, null);
            logout.EnqueueAndWait();
            Assert.Same(first.Prop1, logout.Prop1);
            logout = manager.LogoutUser(user, 1, false, null);
            logout.EnqueueAndWait();
            Assert.Null(logout.Prop1);
            var find = manager.FindUserSession(user);
            find.EnqueueAndWait();
            Assert.Null(find.Prop1);
        }

        [DllImport("NativeAlarmEngine", EntryPoint = "NativeAlarmEngine_AddUser", CharSet = CharSet.Ansi)]
        private static extern void AddUser(string name);

        /// <summary>
        /// Hands the command processor null as its summary subscription.
        /// </summary>
        private sealed class NoSummarySubscriptions : IAlarmSummarySubscriptionFactory
        {
            public IAlarmSummarySubscription GetSubscription()
            {
                return null;
            }
        }

        /// <summary>
        /// Builds an active, unacknowledged Cluster1 cache row whose priority is recNo % 3 + 1 and
        /// whose record id is "S" + recNo. For example, recNo 4 gives priority 2 and id S4.
        /// </summary>
        private static CacheRow Alarm(int recNo, string tag)
        {
            return new CacheRow(new AlarmRecord().Set(AlarmFields.Cluster, AlarmDatabase.Cluster).Set(AlarmFields.Id, recNo).Set(AlarmFields.Tag, tag)
                                                 .Set(AlarmFields.Priority, recNo % 3 + 1).Set(AlarmFields.Active, true)
                                                 .Set(AlarmFields.Acknowledged, false).Set(AlarmFields.RecordId, "S" + recNo), null);
        }

        /// <summary>
        /// The operator's session on the alarm server as its host makes it: configured for the server, its alarms in the
        /// host's tag cache, its commands run by 023 on the native alarm engine stand-in.
        /// </summary>
        private static UserConnectionSession LogIn(AlarmTagCacheFactory tagCaches)
        {
            var queue = TaskManager.Default.CreateQueue("AlarmServer");
            AddUser("Operator");
            AlarmTransitionManager.CreateInstance(queue);
            var transitions = AlarmTransitionManager.GetInstance();
            var commands = new AlarmServerCommands(queue, transitions, new AlarmCommandProcessor(queue, transitions, new NoSummarySubscriptions()), tagCaches);
            // The same AlarmServerCommands instance fills both command parameters of the factory.
            var factory = new UserConnectionSessionFactory(BlockingTaskManager.Default, TaskManager.Default, tagCaches, new AlarmSubscriptionFactory(TaskManager.Default, queue), null,
                                                           new TranslationTableCache(queue, new Dictionary<int, Dictionary<string, string>>()), AlarmDatabase.Cluster,
                                                           AlarmDatabase.Server, null, new ServerStatusMonitor(queue), commands, commands, 1000);
            var cluster = new ClusterConfiguration { ClusterName = AlarmDatabase.Cluster };
            cluster.ServerList.Add(new ServerConfiguration { ServerName = AlarmDatabase.Server, Priority = 1, ListenerInterval = 100, MaxBackoffTime = 100 });
            var configuration = new AlarmModelConfiguration();
            configuration.ClusterList.Add(cluster);
            var manager = new ConnectionManager(queue, factory, null, 0);
            manager.Initialize(configuration).EnqueueAndWait();
            // BitArray(256, true) sets all 256 bits, unlike the all-false arrays used elsewhere in
            // these tests.
            var login = manager.LoginUser(new DBCredential("Operator", "secret"), AlarmDatabase.User(), new BitArray(256, true), 1, false, null);
            login.EnqueueAndWait();
            // The session is connected before it is returned, so counts and commands are issued
            // only on a connected session.
            var session = (UserConnectionSession)login.Prop1;
            session.Connect().EnqueueAndWait();
            return session;
        }

        /// <summary>Reports each change of the session's counts of a filter, as "type count priority".</summary>
        private static List<string> Counts(UserConnectionSession session, string rowFilter, params AlarmCountType[] types)
        {
            var filter = new AlarmFilter(null, FilterType.Current, rowFilter, null, null, AlarmDatabase.Cluster);
            var counts = new List<string>();
            foreach (var type in types)
            {
                var create = session.CreateDataCount(filter, type, null, 1);
                create.EnqueueAndWait();
                // The handler runs on another thread, so it and Reported both lock the list.
                // HighestPriority is null when there is nothing to report a priority for, which
                // leaves a trailing space, as in "Count 4 ".
                create.Prop1.CountChanged.Register(null, e => { lock (counts) counts.Add(type + " " + e.NewCount + " " + e.HighestPriority?.Priority); });
                // The handler is registered before Initialize, so the count reported during
                // initialization also reaches the list.
                create.Prop1.Initialize(filter).EnqueueAndWait();
            }
            return counts;
        }

        private static bool Reported(List<string> counts, string count)
        {
            // Returns false if the exact string has not appeared within 10,000 ms.
            return SpinWait.SpinUntil(() => { lock (counts) return counts.Contains(count); }, 10000);
        }

        [Fact]
        public void CountsFollowTheAlarmsOfTheServer()
        {
            using (new AlarmDatabase())
            {
                var tagCaches = new AlarmTagCacheFactory(TaskManager.Default.CreateQueue("TagCaches"));
                var alarms = (AlarmTagCache)tagCaches.CreateTagCache(new CultureInfo(1033));
                for (int recNo = 1; recNo <= 5; recNo++)
                {
                    alarms.Update(Alarm(recNo, "Alarm" + recNo));
                }
                var counts = Counts(LogIn(tagCaches), "PRIORITY > 1", AlarmCountType.Count, AlarmCountType.HighestPriorityUnAckUnShelvedAlarmCount);
                // Local function that shadows the static Reported, so the assertions need only the
                // expected string.
                bool Reported(string count) => SessionTests.Reported(counts, count);

                // Alarms 1 to 5 have the priorities 2, 3, 1, 2, 3, the highest of the four matching is 2; alarm 7, added live, has priority 2.
                Assert.True(Reported("Count 4 "));
                Assert.True(Reported("HighestPriorityUnAckUnShelvedAlarmCount 4 2"));
                // Alarm7 has priority 7 % 3 + 1 = 2 and matches PRIORITY > 1, so both counts rise
                // from 4 to 5 while the highest priority stays 2.
                alarms.Update(Alarm(7, "Alarm7"));
                Assert.True(Reported("Count 5 "));
                Assert.True(Reported("HighestPriorityUnAckUnShelvedAlarmCount 5 2"));
            }
        }

        /// <summary>The operator's session over the alarms Pump1 and Pump2 (priorities 2 and 3), with the count of the unacknowledged ones.</summary>
        private static UserConnectionSession LogInToPumps(out List<string> counts)
        {
            var tagCaches = new AlarmTagCacheFactory(TaskManager.Default.CreateQueue("TagCaches"));
            var alarms = (AlarmTagCache)tagCaches.CreateTagCache(new CultureInfo(1033));
            // Alarm gives these rows the record ids S1 and S2, which the summary-id commands below
            // refer to.
            alarms.Update(Alarm(1, "Pump1"));
            alarms.Update(Alarm(2, "Pump2"));
            var session = LogIn(tagCaches);
            counts = Counts(session, "ACKNOWLEDGED = 0", AlarmCountType.HighestPriorityUnAckUnShelvedAlarmCount);
            return session;
        }

        private static CommandStatus Run(UserConnectionSession session, SimpleAlarmCommand command)
        {
            // Every command runs as Operator, the user that LogIn registered with AddUser.
            command.User = "Operator";
            var run = session.ExecuteCommand(command);
            run.EnqueueAndWait();
            return run.Prop1;
        }

        [Fact]
        public void CommandOnATagTakesEffectOnItsAlarm()
        {
            using (new AlarmDatabase())
            {
                var session = LogInToPumps(out List<string> counts);

                // Pump1 acknowledged leaves the unacknowledged alarms, Pump2 shelved the count of unshelved ones.
                Assert.Equal(CommandStatus.Successful, Run(session, new SimpleAlarmCommand(AlarmCommandType.AcknowledgeTag) { Tag = "Pump1" }));
                Assert.True(Reported(counts, "HighestPriorityUnAckUnShelvedAlarmCount 1 3"));
                Assert.Equal(CommandStatus.Successful, Run(session, new SimpleAlarmCommand(AlarmCommandType.ShelveTag) { Tag = "Pump2" }));
                // Pump2 is still unacknowledged, but once it is shelved the count falls to 0 and
                // its priority part is empty.
                Assert.True(Reported(counts, "HighestPriorityUnAckUnShelvedAlarmCount 0 "));
            }
        }

        [Fact]
        public void CommandsWithoutATagRunOnTheAlarmsTheyName()
        {
            using (new AlarmDatabase())
            {
                var session = LogInToPumps(out List<string> counts);

                // The summary record S2 (Pump2, priority 3), not the tag given with it; then no record; then all of them.
                Assert.Equal(CommandStatus.Successful, Run(session, new SimpleAlarmCommand(AlarmCommandType.AcknowledgeAlarmSummaryId) { SummaryId = "S2", Tag = "Pump1" }));
                Assert.True(Reported(counts, "HighestPriorityUnAckUnShelvedAlarmCount 1 2"));
                // No cached row has record id S9 (only S1 and S2 exist), so the command fails.
                Assert.Equal(CommandStatus.Failed, Run(session, new SimpleAlarmCommand(AlarmCommandType.RemoveCommentAt) { RecordIds = new[] { "S9" } }));
                Assert.Equal(CommandStatus.Successful, Run(session, new SimpleAlarmCommand(AlarmCommandType.SecondaryAcknowledgeAll)));
                Assert.True(Reported(counts, "HighestPriorityUnAckUnShelvedAlarmCount 0 "));
            }
        }

        [Fact]
        public void NextRecordOfATagFilterMovesPastItsAlarm()
        {
            using (new AlarmDatabase())
            {
                var session = LogInToPumps(out _);
                int Next(int currentRecord)
                {
                    var next = session.GetNextRecordNumber(currentRecord, FilterType.Current, "Pump2", AlarmDatabase.Cluster, 7);
                    next.EnqueueAndWait();
                    // CurrentRecord is -1 when no further record exists, as the second assertion
                    // expects.
                    return next.Prop1.CurrentRecord;
                }

                // A bare value names a tag: Pump2 is record 2, and after it there is no further record of that tag.
                Assert.Equal(2, Next(0));
                Assert.Equal(-1, Next(2));
            }
        }
    }
}
