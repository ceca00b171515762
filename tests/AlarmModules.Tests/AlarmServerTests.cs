/*
 * Drives types from the AlarmServer assembly directly, with NativeAlarmEngine reset before each
 * test and its ReadLog text used to check what was written. Unmanaged structs come from Alloc,
 * which zeroes them and records each pointer in _native so that Dispose frees them. Runtime builds
 * an ALMRUNTIME for Cluster1 with its ALMRDB and all four limits set to NaN. TagInput sets a tag
 * value and wraps a TAGREF in an AlarmInputIOTag, and Fence waits for an empty task on the test
 * queue. The tests cover transition ordering, summary and journal commands, analog dead band,
 * digital suppression, notify routing, area filtering and the archiving schedule.
 */
extern alias AlarmServer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using AlarmServer::JaldeMex.Alarm.DB.Server;
using AlarmServer::Torleren.PelnoVik.Alarm.Server;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using Torleren.Platform.Tasks;
using Xunit;
using ALMRDB = AlarmServer::ALMRDB;
using ALMRUNTIME = AlarmServer::ALMRUNTIME;
using ARGDIGRUNTIME = AlarmServer::ARGDIGRUNTIME;
using LONETAGREF64 = AlarmServer::LONETAGREF64;
using TAGREF = AlarmServer::TAGREF;
using NotifyMsg = AlarmServer::PlatformMessages.ALM_NOTIFY_VAR_MSG_EX;

namespace AlarmModules.Tests
{
    /// <summary>The alarm server module (023) driven as the native alarm engine drives it.</summary>
    [Collection("NativeAlarmEngine")]
    public unsafe class AlarmServerTests : IDisposable
    {
        private readonly ITaskQueue _queue = TaskManager.Default.CreateQueue("AlarmServerTests");
        private readonly List<IntPtr> _native = new List<IntPtr>();

        public AlarmServerTests()
        {
            NativeAlarmEngine.Reset();
        }

        public void Dispose()
        {
            _native.ForEach(Marshal.FreeHGlobal);
        }

        private void Fence()
        {
            new Task(_queue, t => { }).EnqueueAndWait();
        }

        private T* Alloc<T>() where T : unmanaged
        {
            IntPtr p = Marshal.AllocHGlobal(sizeof(T));
            _native.Add(p);
            *(T*)p = default(T);
            return (T*)p;
        }

        private static void Copy(string text, sbyte* target)
        {
            // ASCII bytes plus a trailing NUL are copied with no length check, so the text must
            // fit the target buffer.
            byte[] bytes = Encoding.ASCII.GetBytes(text + "\0");
            Marshal.Copy(bytes, 0, (IntPtr)target, bytes.Length);
        }

        private ALMRUNTIME* Runtime(int recNo, short area, ushort group = 0, short level = 0)
        {
            ALMRUNTIME* rt = Alloc<ALMRUNTIME>();
            rt->RecNo = recNo;
            rt->ObjectId = (uint)recNo;
            rt->Area = area;
            rt->SuppressionGroup = group;
            rt->SuppressionLevel = level;
            Copy("Cluster1", rt->Cluster);
            Copy("Alarm" + recNo, rt->Tag);
            rt->pRDB = Alloc<ALMRDB>();
            // All four limits start as NaN, and each test assigns only the limits it uses.
            rt->pRDB->High = rt->pRDB->HighHigh = rt->pRDB->Low = rt->pRDB->LowLow = float.NaN;
            return rt;
        }

        private AlarmInputIOTag TagInput(string tag, double value)
        {
            NativeAlarmEngine.SetTag("Cluster1", tag, value);
            // This TAGREF comes from the module's own @new rather than Alloc, so it is not listed
            // in _native and Dispose does not free it.
            TAGREF* tagRef = (TAGREF*)AlarmServer::Module1.@new((ulong)sizeof(TAGREF));
            Copy("Cluster1", tagRef->Cluster);
            Copy(tag, tagRef->Tag);
            return new AlarmInputIOTag(tagRef, 0, 0);
        }

        /// <summary>The kernel's callback when a subscribed tag changes (handles are the stand-in's tag numbers).</summary>
        private static void SetTag(int handle, string tag, double value)
        {
            NativeAlarmEngine.SetTag("Cluster1", tag, value);
            AlarmInputIOTag.NotifySubscription(handle);
        }

        [Fact]
        public void TransitionsAreHeldUntilStartProcessingThenWrittenInOrder()
        {
            AlarmTransitionManager.CreateInstance(_queue);
            AlarmTransitionManager manager = AlarmTransitionManager.GetInstance();
            manager.SetAlarmState(1, AlarmServer::_ALARM_STATE.ALM_STATE_ON, 0, "High level", 0, 80f, 85f, 192);
            manager.SetAnalogValues(2, null, 12f);
            manager.DeleteObject(3);
            Fence();
            Assert.Equal(string.Empty, NativeAlarmEngine.ReadLog());

            manager.StartProcessing(0);
            Fence();
            manager.DeleteObject(4);
            Fence();
            // The held calls come out in call order, then the DeleteObject(4) made after
            // processing started. SetAlarmState logs a PROPS line before its STATE line, and the
            // null setpoint of SetAnalogValues logs as -0.
            Assert.Equal("PROPS 1 setpoint=80 value=85\nSTATE 1 1\nPROPS 2 setpoint=-0 value=12\nDELETE 3\nDELETE 4\n", NativeAlarmEngine.ReadLog());
        }

        private sealed class NoSummarySubscriptions : IAlarmSummarySubscriptionFactory
        {
            public IAlarmSummarySubscription GetSubscription()
            {
                return null;
            }
        }

        [Fact]
        public void SummaryAndJournalCommandsOf005RunOnTheTransitionManager()
        {
            AlarmTransitionManager.CreateInstance(_queue);
            // Processing is started first, because the previous test shows that writes are held
            // until StartProcessing.
            AlarmTransitionManager.GetInstance().StartProcessing(0);
            var processor = new AlarmCommandProcessor(TaskManager.Default.CreateQueue("Commands"), AlarmTransitionManager.GetInstance(), new NoSummarySubscriptions());

            var append = processor.ExecuteCommand(new SimpleAlarmCommand(AlarmCommandType.Append) { Tag = "Pump1", AlarmTime = DateTime.UtcNow, User = "op" });
            append.EnqueueAndWait();
            var comment = processor.ExecuteCommand(new SimpleAlarmCommand(AlarmCommandType.Comment) { RecordIds = new[] { "S1" }, Comment = "checked", User = "op" });
            comment.EnqueueAndWait();
            var journal = processor.ExecuteCommand(new SimpleAlarmCommand(AlarmCommandType.Comment) { RecordIds = new[] { "E7" }, Comment = "seen", User = "op" });
            journal.EnqueueAndWait();
            var missing = processor.ExecuteCommand(new SimpleAlarmCommand(AlarmCommandType.Delete) { RecordIds = new[] { "S9" }, User = "op" });
            missing.EnqueueAndWait();
            // op is added to the engine before archiving; guest never is, and its Archive yields
            // false in Prop2.
            NativeAlarmEngine.AddUser("op");
            var archive = AlarmTransitionManager.GetInstance().Archive("op", "Alarms", "/volumes/2024");
            archive.EnqueueAndWait();
            var refused = AlarmTransitionManager.GetInstance().Archive("guest", "Alarms", "/volumes/2024");
            refused.EnqueueAndWait();

            Assert.Equal(CommandStatus.Ok, append.Prop1);
            Assert.Equal("S1", append.Prop2);
            Assert.Equal(CommandStatus.Ok, comment.Prop1);
            Assert.Equal(CommandStatus.Ok, journal.Prop1);
            Assert.Equal(CommandStatus.Failure, missing.Prop1);
            Assert.True(archive.Prop2);
            Assert.False(refused.Prop2);
            // Judging by the log, S ids go to summary records and E ids to event records. The
            // failed S9 delete and the refused archive write nothing.
            Assert.Equal("SUMMARY APPEND S1 Pump1 by op\nSUMMARY COMMENT S1 checked by op\nEVENT COMMENT E7 seen by op\nARCHIVE Alarms /volumes/2024\n", NativeAlarmEngine.ReadLog());
        }

        [Fact]
        public void AnalogAlarmFollowsLimitsWithDeadBand()
        {
            ALMRUNTIME* rt = Runtime(10, 1);
            rt->pRDB->High = 80;
            rt->pRDB->HighHigh = 90;
            rt->pRDB->DeadBand = 2;
            // The starting value 50 is below High and adds no state to the list.
            var evaluator = new AnalogAlarmEvaluator(new AlarmEngine(_queue, 0), rt, TagInput("Level", 50), null);
            var states = new List<short>();
            evaluator.OnStateChanged += args => states.Add(args.NewState);
            evaluator.Subscribe(0, 0);

            // With High 80, HighHigh 90 and DeadBand 2: 85 enters HIGH and 92 HIGHHIGH. 89 does
            // not go below 88 and stays HIGHHIGH, 79 drops below 88 but not below 78 and so
            // becomes HIGH, and 77 returns to NORMAL.
            SetTag(0, "Level", 85);
            SetTag(0, "Level", 92);
            SetTag(0, "Level", 89);
            SetTag(0, "Level", 79);
            SetTag(0, "Level", 77);

            // 89 stays HIGHHIGH and 79 HIGH: a state is left only past its limit by the dead band.
            Assert.Equal(new short[] { AnalogAlarmEvaluator.STATE_HIGH, AnalogAlarmEvaluator.STATE_HIGHHIGH, AnalogAlarmEvaluator.STATE_HIGH, AnalogAlarmEvaluator.STATE_NORMAL }, states);
        }

        [Fact]
        public void MultiStateDigitalAlarmIsSuppressedByALowerLevelOfItsGroup()
        {
            var engine = new AlarmEngine(_queue, 0);
            MultiStateDigitalEvaluator Digital(int recNo, short level, string tag, int handle)
            {
                var rt = Alloc<ARGDIGRUNTIME>();
                // Both evaluators share suppression group 7, with TripA at level 1 and TripB at
                // level 2. The struct copy shares the ALMRDB pointer that Runtime allocated.
                rt->Base = *Runtime(recNo, 1, 7, level);
                rt->StatePriority[4] = 2;
                var evaluator = new MultiStateDigitalEvaluator(engine, rt, TagInput(tag, 0), null, null);
                evaluator.Subscribe(0, 0);
                return evaluator;
            }
            var major = Digital(20, 1, "TripA", 0);
            var minor = Digital(21, 2, "TripB", 1);

            SetTag(1, "TripB", 1);
            Assert.Equal(1, minor.State);
            SetTag(0, "TripA", 1);
            // While TripA at level 1 is active, TripB in the same group is held at 0; clearing
            // TripA brings TripB back to 1.
            Assert.Equal((1, 0), (major.State, minor.State));
            SetTag(0, "TripA", 0);
            Assert.Equal((0, 1), (major.State, minor.State));

            major.Unsubscribe(false);
            minor.Unsubscribe(false);
        }

        [Fact]
        public void NotifyVarMessagesReachTheInputOfTheirTagAndCluster()
        {
            var queue = new AlarmVarNotifyQueue();
            LONETAGREF64* tagRef = Alloc<LONETAGREF64>();
            Copy("North", tagRef->Cluster);
            Copy("Pump1", tagRef->Tag);
            var input = new AlarmInputNotified(queue, tagRef);
            int raised = 0;
            input.StateChanged += i => raised++;
            input.Subscribe(0, 0);

            NotifyMsg* Message(string cluster, string tag, string value)
            {
                var msg = (NotifyMsg*)AlarmServer::Module1.@new(273);
                Copy(cluster, msg->Cluster);
                Copy(tag, msg->Tag);
                Copy(value, msg->Value);
                return msg;
            }
            // Cluster and tag match without regard to case, so NORTH/PUMP1 reaches the North/Pump1
            // input. Pump2 has no input, and it raises nothing.
            AlarmVarNotifyQueue.Notify(0, null, Message("NORTH", "PUMP1", "42.5"));
            AlarmVarNotifyQueue.Notify(0, null, Message("North", "Pump2", "7"));

            Assert.Equal(1, raised);
            Assert.Equal(42.5, input.GetElement()->Value);
            Assert.Equal("NOTIFY Pump2.North=7\nNOTIFY PUMP1.NORTH=42.5\n", NativeAlarmEngine.ReadLog());
            input.Unsubscribe();
        }

        [Fact]
        public void SubscriptionsOnlyPassTheRowsOfTheirArea()
        {
            var engine = new AlarmEngine(_queue, 0);
            engine.AddEvaluator(new AnalogAlarmEvaluator(engine, Runtime(30, 3), TagInput("A", 0), null));
            engine.AddEvaluator(new AnalogAlarmEvaluator(engine, Runtime(31, 5), TagInput("B", 0), null));
            var cache = new UnfilteredAlarmTagCache(engine, CultureInfo.InvariantCulture);
            var factory = new AlarmSubscriptionFactory(TaskManager.Default, _queue);
            // The subscription is for area 3, so of records 30 (area 3) and 31 (area 5) only 30 is
            // passed.
            var create = factory.CreateSubscription(3, cache);
            create.EnqueueAndWait();
            var rows = new List<CacheRow>();
            var received = new ManualResetEventSlim();
            // Rows arrive from another queue, so received tells the test when to look at them.
            create.Prop1.AlarmsChanged.Register(null, args => { rows.AddRange(args.Rows); received.Set(); });

            create.Prop1.Initialize(new TranslationTables(null, null, null, null, null)).EnqueueAndWait();

            Assert.True(received.Wait(5000));
            Assert.Equal(new[] { 30 }, rows.ConvertAll(r => r.RecNo));
        }

        private sealed class CountingArchiver : IArchiver
        {
            public int Count;

            public void Archive(void* pDBServerAPI)
            {
                Count++;
            }
        }

        [Fact]
        public void ArchivingRunsOncePerPeriodWhenDue()
        {
            var archiver = new CountingArchiver();
            var scheduler = new AlarmArchivingScheduler(archiver, null);
            scheduler.Start(_queue, 2);
            // The private _dueTime and ScheduleArchiving are reached by reflection: the field is
            // read and moved, and the method runs one scheduling check per call.
            var dueField = typeof(AlarmArchivingScheduler).GetField("_dueTime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var check = typeof(AlarmArchivingScheduler).GetMethod("ScheduleArchiving", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            DateTime due = (DateTime)dueField.GetValue(scheduler);
            // Starting with period 2 puts the due time two days ahead, within the last minute.
            Assert.InRange(due, DateTime.Now.AddDays(2).AddMinutes(-1), DateTime.Now.AddDays(2));

            // The first check is not yet due and archives nothing. After due is moved an hour into
            // the past, the next check archives and pushes due more than a day ahead, so the third
            // check does nothing and Count ends at 1.
            check.Invoke(scheduler, new object[] { null });
            dueField.SetValue(scheduler, DateTime.Now.AddHours(-1));
            check.Invoke(scheduler, new object[] { null });
            check.Invoke(scheduler, new object[] { null });
            scheduler.Stop();

            Assert.Equal(1, archiver.Count);
            Assert.True((DateTime)dueField.GetValue(scheduler) > DateTime.Now.AddDays(1));
        }
    }
}
