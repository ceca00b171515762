/*
 * Runs the kernel-facing entry points of Module1 against an in-memory alarm model reached through
 * the legacy client adaptor. The constructor resets the native engine, seeds two alarm rows,
 * installs the model as the adaptor's global instance, initializes the adaptor on a private task
 * queue and logs a user in. Dispose releases the adaptor instance, so each test's constructor
 * builds a fresh one. The adaptor does its work on that queue, so tests call Flush before reading
 * results. Results are checked as return values, as row fields, and as text read back from the
 * native format buffers or the engine's log.
 */
extern alias KernelAlarm;
using System;
using AlarmModel;
using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.AlmCommon;
using Torleren.PelnoVik.User;
using Torleren.Platform.Tasks;
using Xunit;
using Module1 = KernelAlarm::Module1;

namespace AlarmModules.Tests
{
    /// <summary>The runtime alarm module (010) called as the native kernel calls it, over the client adaptor (024) and the stand-in alarm model.</summary>
    [Collection("NativeAlarmEngine")]
    public unsafe class KernelAlarmTests : IDisposable
    {
        /// <summary>
        /// Fixed UTC time given to the pump row's EventTime, so the row's contents do not depend on
        /// the clock.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The model and the adaptor are both built on this queue, and Flush waits on it too.
        /// </summary>
        private readonly ITaskQueue _queue = TaskManager.Default.CreateQueue("KernelAlarmTests");
        private readonly StandInAlarmModel _model;
        /// <summary>
        /// Kept so tests can read the valve's fields after the adaptor changes them and pass the
        /// row to GetAlarmDataFromRow.
        /// </summary>
        private readonly AlarmRecord _valve;

        public KernelAlarmTests()
        {
            // Runs first so the log that the event test reads holds only this test's entries.
            NativeAlarmEngine.Reset();
            // Module1 state is static and outlives a single test, so it is set again in every
            // constructor.
            Module1.nAlarmSupport = 1;
            _model = new StandInAlarmModel(_queue);
            // The pump row carries TypeNum 1, value 12.5 and format 2; the page test expects that
            // value rendered as "12.50" in its 6-wide field.
            _model.AddAlarm("Cluster1", 1, "Pump1").Set(AlarmFields.TypeNum, 1).Set(AlarmFields.Priority, 3).Set(AlarmFields.Value, 12.5f).Set(AlarmFields.Format, 2)
                  .Set(AlarmFields.Description, "Pump pressure").Set(AlarmFields.EventTime, Start);
            // The legacy field RECNO is the model's ROWID (the adaptor's alias table).
            _valve = _model.AddAlarm("Cluster1", 2, "Valve1").Set(AlarmFields.ROWID, 2).Set(AlarmFields.TypeNum, 0).Set(AlarmFields.Priority, 1).Set(AlarmFields.Delay, 5).Set(AlarmFields.Description, "Valve stuck");
            LegacyAdaptor.InitializeTranslationDictionary();
            // The model is installed as the global instance before the adaptor is initialized on
            // it.
            JaldeMex.Alarm.Client.Model.AlarmModel.Instance = _model;
            LegacyAdaptor.Initialize(_model, _queue);
            var user = new TorlerenUser("Operator", 1, 1033, false);
            // The login is queued work, so it is waited on before the user is made current.
            LegacyAdaptor.Instance.LoginUser(user, true).EnqueueAndWait();
            LegacyAdaptor.Instance.SetCurrentUser(user, true);
        }

        public void Dispose()
        {
            LegacyAdaptor.ReleaseInstance();
        }

        /// <summary>
        /// Enqueues a no-op task and blocks until it runs; if the queue runs tasks in order, work
        /// queued earlier, such as a view refresh, has finished by then.
        /// </summary>
        private void Flush()
        {
            new Task(_queue, t => { }).EnqueueAndWait();
        }

        [Fact]
        public void PriorityIsTurnedIntoStateAndFormattedPriority()
        {
            // Local helper that builds a priority-5 record with the given flags, rated with the
            // Primary algorithm.
            AlarmPriority Priority(bool active, bool acknowledged, bool disabled) =>
                new AlarmPriority(new AlarmRecord().Set(AlarmFields.Priority, 5).Set(AlarmFields.Active, active).Set(AlarmFields.Acknowledged, acknowledged)
                                                   .Set(AlarmFields.Disabled, disabled), Algorithm.Primary);

            Assert.Equal((short)AlarmPriorityState.State.ActiveUnack, Module1.PriorityToState(Priority(true, false, false)));
            Assert.Equal((short)AlarmPriorityState.State.ActiveAck, Module1.PriorityToState(Priority(true, true, false)));
            Assert.Equal((short)AlarmPriorityState.State.InactiveUnack, Module1.PriorityToState(Priority(false, false, false)));
            // With all three flags set, Disabled wins over the active and acknowledged flags.
            Assert.Equal((short)AlarmPriorityState.State.Disabled, Module1.PriorityToState(Priority(true, true, true)));
            // CountByPriority packs the state into the high byte and the priority into the low
            // byte: ActiveAck << 8 | 5.
            Assert.Equal((short)(((short)AlarmPriorityState.State.ActiveAck << 8) | 5), Module1.PriorityToCommon(Priority(true, true, false), AlarmCountType.CountByPriority));
            // Priority mode gives the plain priority (5) for an active alarm and -1 for the
            // inactive, unacknowledged one.
            Assert.Equal(5, Module1.PriorityToCommon(Priority(true, false, false), AlarmCountType.Priority));
            Assert.Equal(-1, Module1.PriorityToCommon(Priority(false, false, false), AlarmCountType.Priority));
        }

        [Fact]
        public void AlarmPageFieldsAreFormattedFromTheModelRows()
        {
            // Each field is padded or cut to its width, so "Pump pressure" becomes "Pump pre" in
            // the 8-wide Desc field.
            short hFmt = NativeKernel.FmtOpen("{Tag,8}|{Priority,2}|{Value,6}|{Desc,8}|{Delay,2}");
            short view = LegacyAdaptor.Instance.CreateViewHnd(-1, AlarmViewType.DATA, CreateFilter("", "RECNO"));
            LegacyAdaptor.Instance.RefreshView(view);
            // The refresh runs on the queue, so Flush must come before MoveFirst or the view may
            // still be empty.
            Flush();
            Assert.True(LegacyAdaptor.Instance.MoveFirst(view));

            // The first call fills from the view's current row, the second from a row object; one
            // handle is reused, so each string is read right after its fill.
            Module1.AlarmViewToFmt(hFmt, view);
            string analog = NativeKernel.FmtToStr(hFmt);
            Module1.AlarmDataToFmt(hFmt, AlarmData.GetAlarmDataFromRow(_valve), 1033);
            string digital = NativeKernel.FmtToStr(hFmt);

            Assert.Equal("Pump1   |3 |12.50 |Pump pre|  ", analog);
            // The valve has no value, so that field is blank; Delay shows 5 for the valve and is
            // blank for the pump, which has no delay set.
            Assert.Equal("Valve1  |1 |      |Valve st|5 ", digital);
        }

        /// <summary>
        /// Wraps CreateFilterHnd and asserts a zero error code, so a bad filter or order fails here
        /// rather than at view creation.
        /// </summary>
        private short CreateFilter(string filter, string order)
        {
            short error = 0;
            short handle = LegacyAdaptor.Instance.CreateFilterHnd(AlarmDisplayType.ALMDISP_ALARMS, filter, null, order, null, ref error);
            Assert.Equal(0, error);
            return handle;
        }

        [Fact]
        public void EventQueueTaskWritesEachEventFormattedToTheUserQueue()
        {
            // A width of 6 renders "Valve1" exactly and pads "Pump1" with one space.
            NativeKernel.SetEventFormat("{Tag,6} {Priority,1}");
            Module1.StartEventQueue();
            Flush();
            Module1.EventQueueTask(Module1.EventTask);
            Module1.EventQueueClose();

            // The log shows the task start, one QUE line per alarm row in row order, then the kill
            // and the queue close.
            Assert.Equal("TASK AlarmEventQueue\nQUE 1 1 Pump1  3\nQUE 1 2 Valve1 1\nKILL 1\nQUECLOSE 1\n", NativeAlarmEngine.ReadLog());
        }

        [Fact]
        public void RecordCommandsAreRoutedToTheClientAdaptor()
        {
            // The Usr* entry points take sbyte*, so the cluster name is copied to unmanaged ANSI
            // memory and freed in finally.
            IntPtr cluster = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi("Cluster1");
            try
            {
                // The call returns 0 at once, but the acknowledgement lands asynchronously, so the
                // row's Acknowledged field is polled for up to 5 s.
                Assert.Equal(0, Module1.UsrAlarmAckRec(2, (sbyte*)cluster));
                Assert.True(System.Threading.SpinWait.SpinUntil(() => _valve.FieldValue<bool>(AlarmFields.Acknowledged), 5000));

                Module1.bViewOnlyClientLic = 1;
                // With the view-only licence flag set, the threshold call is expected to return
                // code 317.
                Assert.Equal(317, Module1.UsrAlarmSetThresholdRec(1, 0, (sbyte*)cluster, (sbyte*)cluster));
            }
            finally
            {
                // Resets the static flag so later tests in the same process see it cleared.
                Module1.bViewOnlyClientLic = 0;
                System.Runtime.InteropServices.Marshal.FreeHGlobal(cluster);
            }
        }
    }
}
