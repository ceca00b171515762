/*
 * Runs paged and cached alarm data accesses end to end against the test alarm database. Each test
 * seeds tables inside an AlarmDatabase scope, initializes a ServerConnector with a user session,
 * creates a data access and pushes every resulting task through Run before reading its results, so
 * the steps happen strictly in order. ConnectWithSummarySubscriptions builds connectors for the
 * tests that need a particular summary subscription factory. The nested factories stand in for the
 * summary subscription and the refresh filter source, so a test can raise syncs itself through the
 * NonMainSynced event and observe how the data access reacts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlarmModel;
using JaldeMex.Alarm.Server.Connection.Manager;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using Torleren.Platform.Tasks;
using Xunit;

namespace Alarm.Tests
{
    /// <summary>Paged SOE and summary queries of part 005 over the stand-in alarm database.</summary>
    [Collection("AlarmDatabase")]
    public class PagedQueryTests
    {
        /// <summary>
        /// Blocks the test until the task completes, failing it with the task's text if that takes
        /// more than ten seconds.
        /// </summary>
        private static void Run(ITask task)
        {
            using (var done = new ManualResetEventSlim())
            {
                // The completion callback is registered before Enqueue, so a task that finishes at
                // once still sets the event and the wait cannot miss it.
                task.Completed.Register(null, t => done.Set(), true);
                task.Enqueue();
                Assert.True(done.Wait(10000), task + " did not complete");
            }
        }

        /// <summary>A connector whose summary views register with the given subscriptions, initialized with a session of the test user.</summary>
        private static ServerConnector ConnectWithSummarySubscriptions(IAlarmSummarySubscriptionFactory summarySubscriptions)
        {
            // Every argument except summarySubscriptions is fixed, so the tests that use this
            // helper differ only in the summary subscription factory the connector's summary views
            // register with.
            var connector = new ServerConnector(AlarmDatabase.Cluster, AlarmDatabase.Server, "Operator", BlockingTaskManager.Default, TaskManager.Default,
                                                new ClientSubscription(TaskManager.Default.CreateQueue("ClientSubscription"), null, null, new BitArray(256)),
                                                summarySubscriptions, null, null, new ServerStatusMonitor(TaskManager.Default.CreateQueue("ServerStatus")),
                                                AlarmDatabase.User(), null, null, 1000);
            var queue = TaskManager.Default.CreateQueue("PagedQueryTests");
            var factory = new UserConnectionSessionFactory(BlockingTaskManager.Default, TaskManager.Default, new AlarmTagCacheFactory(queue), null, null, null,
                                                           AlarmDatabase.Cluster, AlarmDatabase.Server, null, new ServerStatusMonitor(queue), null, null, 1000);
            // Run waits for Initialize to complete, so the connector is ready for data access
            // calls when it is returned.
            Run(connector.Initialize(null, factory.CreateSession(new DBCredential(null, null), 1, AlarmDatabase.User(), new BitArray(256))));
            return connector;
        }

        [Fact]
        public void SoeResultsArePagedFromTheAlarmDatabase()
        {
            using (new AlarmDatabase(
                "INSERT INTO CDBEventJournal (Id, RecordTime, StartTime, Message, Category) VALUES (1, '2024-01-01 10:10:00', '2024-01-01 10:10:00', 'Pump tripped', 'Alarm')",
                "INSERT INTO CDBEventJournal (Id, RecordTime, StartTime, Message, Category) VALUES (2, '2024-01-01 10:20:00', '2024-01-01 10:20:00', 'Pump reset', 'Alarm')",
                "INSERT INTO CDBEventJournal (Id, RecordTime, StartTime, Message, Category) VALUES (3, '2024-01-01 10:30:00', '2024-01-01 10:30:00', 'Valve open', 'Alarm')"))
            {
                var queue = TaskManager.Default.CreateQueue("PagedQueryTests");
                var factory = new UserConnectionSessionFactory(BlockingTaskManager.Default, TaskManager.Default, new AlarmTagCacheFactory(queue), null, null, null,
                                                               AlarmDatabase.Cluster, AlarmDatabase.Server, null, new ServerStatusMonitor(queue), null, null, 1000);
                var session = factory.CreateSession(new DBCredential(null, null), 1, AlarmDatabase.User(), new BitArray(256));
                var connector = AlarmDatabase.Connector();
                Run(connector.Initialize(null, session));

                // The create task must complete before its Prop1 is used; every later call in this
                // test goes through that object.
                var create = connector.CreatePagedDataAccess(FilterType.Soe, CacheUpdateMode.None, CacheInsertPositions.Back, 1);
                Run(create);
                // STARTTIME is the SOE index field, so pages past the first batch are read on from the cache or the database.
                var filter = new AlarmFilter(null, FilterType.Soe, null, "MESSAGE", "STARTTIME ASC", AlarmDatabase.Cluster);
                // The second argument acts as the page size here: three rows with a size of 2
                // split into page 0 with two rows and page 1 with one, as the two page assertions
                // below show.
                var init = create.Prop1.Initialize(filter, 2);
                Run(init);
                // The expected 3 is the number of journal rows inserted above.
                Assert.Equal(3, init.Prop1);

                // Page 0 under STARTTIME ASC holds the two earliest rows, in time order.
                var page = create.Prop1.Change(0, 1);
                Run(page);
                // Prop2 of the page task reports which filter type answered, so a page read
                // through the wrong kind of access would fail here.
                Assert.Equal(FilterType.Soe, page.Prop2);
                Assert.Equal(new[] { "Pump tripped", "Pump reset" }, page.Prop1.Select(r => r.FieldValue<string>(AlarmFields.Message)).ToArray());
                // Page 1 holds only the third row, the one left over after the first page of two.
                page = create.Prop1.Change(1, 1);
                Run(page);
                Assert.Equal(new[] { "Valve open" }, page.Prop1.Select(r => r.FieldValue<string>(AlarmFields.Message)).ToArray());
            }
        }

        /// <summary>The alarm server's summary subscriptions; a paged summary view with updates disabled takes none.</summary>
        private sealed class NoSummarySubscriptions : IAlarmSummarySubscriptionFactory
        {
            public IAlarmSummarySubscription GetSubscription()
            {
                // Returning null gives the data access no subscription at all, which the summary
                // test below combines with CacheUpdateMode.Disabled.
                return null;
            }
        }

        [Fact]
        public void SummaryResultsArePagedFromTheAlarmDatabase()
        {
            using (new AlarmDatabase(
                "INSERT INTO CDBAlarmSummaryFile (STARTTIME, RECORDCOUNT) VALUES ('2024-01-01 10:00:00', 3)",
                "INSERT INTO CDBAlarmSummary (Id, RecordTime, CustomStringField3) VALUES (1, '2024-01-01 10:10:00', 'Pump tripped')",
                "INSERT INTO CDBAlarmSummary (Id, RecordTime, CustomStringField3) VALUES (2, '2024-01-01 10:20:00', 'Pump reset')",
                "INSERT INTO CDBAlarmSummary (Id, RecordTime, CustomStringField3) VALUES (3, '2024-01-01 10:30:00', 'Valve open')"))
            {
                var connector = ConnectWithSummarySubscriptions(new NoSummarySubscriptions());
                var create = connector.CreatePagedDataAccess(FilterType.Summary, CacheUpdateMode.Disabled, CacheInsertPositions.Back, 1);
                Run(create);
                // The rows store their text in CustomStringField3, yet the assertion reads
                // AlarmFields.RecordComment, so the test also checks that RECORDCOMMENT is read
                // from that column.
                var filter = new AlarmFilter(null, FilterType.Summary, null, "RECORDCOMMENT", "RECORDTIME ASC", AlarmDatabase.Cluster);
                var init = create.Prop1.Initialize(filter, 2);
                Run(init);
                Assert.Equal(3, init.Prop1);

                // With three rows and a page size of 2, page 1 holds only the third row, 'Valve
                // open'.
                var page = create.Prop1.Change(1, 1);
                Run(page);
                Assert.Equal(FilterType.Summary, page.Prop2);
                Assert.Equal(new[] { "Valve open" }, page.Prop1.Select(r => r.FieldValue<string>(AlarmFields.RecordComment)).ToArray());
            }
        }

        /// <summary>The alarm server's summary subscription; the archive view's summary data access registers with it.</summary>
        private sealed class SummarySubscriptions : IAlarmSummarySubscriptionFactory, IAlarmSummarySubscription
        {
            /// <summary>
            /// Both events are concrete TaskEvent instances, so tests can cast them back and raise
            /// them with EnqueueCallbackTasks.
            /// </summary>
            public IRegisterTaskCallback<AlarmSummaryChangedEventArgs> AlarmsChanged { get; } = new TaskEvent<AlarmSummaryChangedEventArgs>();
            public IRegisterTaskCallback<object> NonMainSynced { get; } = new TaskEvent<object>();

            /// <summary>
            /// Hands out the factory object itself, so the subscription the connector registers
            /// with is the same object the test holds and raises events on.
            /// </summary>
            public IAlarmSummarySubscription GetSubscription()
            {
                return this;
            }
        }

        [Fact]
        public void ArchiveResultsArePagedFromTheAlarmSummary()
        {
            using (new AlarmDatabase(
                "INSERT INTO CDBAlarmSummaryFile (STARTTIME, RECORDCOUNT) VALUES ('2024-01-01 10:00:00', 2)",
                "INSERT INTO CDBAlarmSummary (Id, RecordTime, CustomStringField3) VALUES (1, '2024-01-01 10:10:00', 'Pump tripped')",
                "INSERT INTO CDBAlarmSummary (Id, RecordTime, CustomStringField3) VALUES (2, '2024-01-01 10:20:00', 'Pump reset')",
                "INSERT INTO CDBEventJournal (Id, RecordTime, StartTime, Message, Category) VALUES (1, '2024-01-01 10:10:00', '2024-01-01 10:10:00', 'Journal entry', 'Alarm')"))
            {
                var connector = ConnectWithSummarySubscriptions(new SummarySubscriptions());
                var create = connector.CreatePagedDataAccess(FilterType.SummaryArchive, CacheUpdateMode.None, CacheInsertPositions.Back, 1);
                Run(create);
                // The archive snapshot is read through a summary data access, so its rows come from the summary table, not the journal.
                var init = create.Prop1.Initialize(new AlarmFilter(null, FilterType.SummaryArchive, null, "RECORDCOMMENT", "RECORDTIME ASC", AlarmDatabase.Cluster), 1);
                Run(init);
                // The count of 2 covers the summary rows only; the seeded journal row is not
                // counted.
                Assert.Equal(2, init.Prop1);

                // With a page size of 1, page 1 is the second row in RECORDTIME order, 'Pump
                // reset'.
                var page = create.Prop1.Change(1, 1);
                Run(page);
                Assert.Equal(FilterType.SummaryArchive, page.Prop2);
                Assert.Equal(new[] { "Pump reset" }, page.Prop1.Select(r => r.FieldValue<string>(AlarmFields.RecordComment)).ToArray());
            }
        }

        /// <summary>A refresh filter factory whose first fetch raises another sync before it answers.</summary>
        private sealed class SyncDuringFetch : IRefreshCacheFilterFactory
        {
            /// <summary>
            /// Must be set before the first fetch, since that fetch raises this subscription's
            /// NonMainSynced event.
            /// </summary>
            internal SummarySubscriptions Subscriptions;
            internal readonly ManualResetEventSlim SecondFetch = new ManualResetEventSlim();
            private readonly ITaskQueue _queue = TaskManager.Default.CreateQueue("RefreshFilter");
            /// <summary>
            /// Counts GetRefreshFilter calls; it decides which of the two answers below a call
            /// gets.
            /// </summary>
            private int _fetches;

            public ITask<IAlarmFilter> GetRefreshFilter(IEnumerable<IAlarmRow> data)
            {
                // The first call returns a task that raises another sync when it runs and sets no
                // filter; every later call signals SecondFetch and returns a task that does
                // nothing.
                if (++_fetches == 1)
                {
                    return new Task<IAlarmFilter>(_queue, t => ((TaskEvent<object>)Subscriptions.NonMainSynced).EnqueueCallbackTasks(null));
                }
                SecondFetch.Set();
                return new Task<IAlarmFilter>(_queue, t => { });
            }
        }

        [Fact]
        public void SyncRaisedWhileTheRefreshFilterIsFetchedIsHandled()
        {
            using (new AlarmDatabase("INSERT INTO CDBAlarmSummary (Id, RecordTime, CustomStringField3) VALUES (1, '2024-01-01 10:10:00', 'Pump tripped')"))
            {
                var subscriptions = new SummarySubscriptions();
                var connector = ConnectWithSummarySubscriptions(subscriptions);
                // The factory is given the same subscription object the connector registered with,
                // so the sync it raises reaches this data access.
                var refreshFilters = new SyncDuringFetch { Subscriptions = subscriptions };
                var create = connector.CreateDataAccess(new AlarmFilter(null, FilterType.Summary, null, "RECORDCOMMENT", "RECORDTIME ASC", AlarmDatabase.Cluster),
                                                        refreshFilters, CacheUpdateMode.MatchQuery, CacheInsertPositions.Back);
                Run(create);
                Run(create.Prop1.Refresh());

                // The sync raised during the first fetch must get a fetch of its own, so its changes reach the cache.
                ((TaskEvent<object>)subscriptions.NonMainSynced).EnqueueCallbackTasks(null);
                // SecondFetch is set only by a second GetRefreshFilter call, so this wait succeeds
                // only if the nested sync led to a fetch of its own; it gives up after five
                // seconds.
                Assert.True(refreshFilters.SecondFetch.Wait(5000));
            }
        }

        /// <summary>A refresh filter factory that answers with the summary filter.</summary>
        private sealed class SummaryRefreshFilter : IRefreshCacheFilterFactory
        {
            private readonly ITaskQueue _queue = TaskManager.Default.CreateQueue("RefreshFilter");

            public ITask<IAlarmFilter> GetRefreshFilter(IEnumerable<IAlarmRow> data)
            {
                // Each call returns a new task whose result is a fresh summary filter equal to the
                // one the data access was created with.
                return new Task<IAlarmFilter>(_queue, t => t.Prop1 = new AlarmFilter(null, FilterType.Summary, null, "RECORDCOMMENT", "RECORDTIME ASC", AlarmDatabase.Cluster));
            }
        }

        [Fact]
        public void SyncWithARefreshFilterIssuesDataReady()
        {
            // No rows are seeded; the test only checks that a sync produces a DataReady event.
            using (new AlarmDatabase())
            {
                var subscriptions = new SummarySubscriptions();
                var connector = ConnectWithSummarySubscriptions(subscriptions);
                var create = connector.CreateDataAccess(new AlarmFilter(null, FilterType.Summary, null, "RECORDCOMMENT", "RECORDTIME ASC", AlarmDatabase.Cluster),
                                                        new SummaryRefreshFilter(), CacheUpdateMode.InCache, CacheInsertPositions.Back);
                Run(create);
                Run(create.Prop1.Refresh());

                // The rows the sync merged into the cache are reported to the listeners.
                using (var synced = new ManualResetEventSlim())
                {
                    // Only a non-refresh DataReady of the Alarm type sets the event, and the
                    // handler is registered after Refresh has completed, so the refresh's own
                    // notification cannot satisfy the wait.
                    create.Prop1.DataReady.Register(null, a => { if (!a.IsRefresh && a.ReadyType == DataReadyType.Alarm) synced.Set(); });
                    ((TaskEvent<object>)subscriptions.NonMainSynced).EnqueueCallbackTasks(null);
                    Assert.True(synced.Wait(5000));
                }
            }
        }

        [Fact]
        public void RangeRequestAfterReleaseCompletesWithNoRows()
        {
            using (new AlarmDatabase())
            {
                var queue = TaskManager.Default.CreateQueue("PagedQueryTests");
                var factory = new UserConnectionSessionFactory(BlockingTaskManager.Default, TaskManager.Default, new AlarmTagCacheFactory(queue), null, null, null,
                                                               AlarmDatabase.Cluster, AlarmDatabase.Server, null, new ServerStatusMonitor(queue), null, null, 1000);
                var connector = AlarmDatabase.Connector();
                Run(connector.Initialize(null, factory.CreateSession(new DBCredential(null, null), 1, AlarmDatabase.User(), new BitArray(256))));
                var create = connector.CreateDataAccess(new AlarmFilter(null, FilterType.Soe, null, "MESSAGE", "STARTTIME ASC", AlarmDatabase.Cluster), null, CacheUpdateMode.None, CacheInsertPositions.Back);
                Run(create);
                // Release completes before the range request is made, so GetPartOfTable runs
                // against an already released data access.
                Run(create.Prop1.Release());

                var part = create.Prop1.GetPartOfTable(0, 1);
                Run(part);
                // The request still completes within Run's limit, and its Prop1 holds no rows.
                Assert.Empty(part.Prop1);
            }
        }
    }
}
