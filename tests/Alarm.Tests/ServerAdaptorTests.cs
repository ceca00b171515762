/*
 * Exercises the server LegacyAdaptor over a StandInAlarmModel. Each test seeds alarms, starts the
 * adaptor and logs a user in through StartAndLogIn, then drives adaptor calls with the returned
 * session proxy and user. ReleaseInstance runs in a finally block so the static adaptor instance
 * does not carry into the next test. The model and the adaptor share one task queue, so work the
 * adaptor posts there can be awaited by enqueuing empty tasks behind it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using AlarmModel;
using JaldeMex.Alarm.Server.Adaptor;
using JaldeMex.AlmCommon;
using Torleren.PelnoVik.PlatformTran;
using Torleren.PelnoVik.User;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using Xunit;

namespace Alarm.Tests
{
    /// <summary>
    /// The server adaptor (016) over the stand-in alarm model, for a client that reached the alarm
    /// server through a platform session.
    /// </summary>
    [Collection("LegacyAdaptor")]
    public class ServerAdaptorTests
    {
        [Fact]
        public void ClientViewHandleCallsBackWhenReadyAndMovesThroughTheFilteredRows()
        {
            ITaskQueue queue = TaskManager.Default.CreateQueue("ServerAdaptorTests");
            var model = new StandInAlarmModel(queue);
            model.AddAlarm("Cluster1", 1, "Pump1");
            model.AddAlarm("Cluster1", 2, "Valve1");
            model.AddAlarm("Cluster1", 3, "Pump2");
            try
            {
                LegacyAdaptor adaptor = StartAndLogIn(model, queue, out PlatformSessionProxy proxy, out TorlerenUser user);
                // Error starts at -1, so the assertion below shows that CreateFilterHnd wrote 0
                // into it.
                short error = -1;
                // Only tags starting with Pump pass, so two of the three seeded alarms reach the
                // view.
                short filter = adaptor.CreateFilterHnd(AlarmDisplayType.ALMDISP_ALARMS, "TAG LIKE 'Pump%'", null, "TAG", null, ref error);
                Assert.Equal(0, error);
                short view = adaptor.CreateViewHnd(-1, AlarmViewType.DATA, filter, proxy, user);
                Assert.NotEqual(-1, view);

                var ready = new ManualResetEventSlim();
                short readyView = -1;
                Assert.True(adaptor.RegisterViewCallBack(view, queue, args => { readyView = args.ViewHandle; ready.Set(); }));
                // A second registration on the same view returns false; the first callback stays
                // in place.
                Assert.False(adaptor.RegisterViewCallBack(view, queue, args => { }));
                adaptor.RefreshView(view);
                // The callback follows RefreshView; the test waits up to fifteen seconds for it
                // and then checks that it named this view.
                Assert.True(ready.Wait(TimeSpan.FromSeconds(15)));
                Assert.Equal(view, readyView);

                // The two rows come back as Pump1 then Pump2, and MoveNext after the last row
                // returns false.
                Assert.Equal(2, adaptor.GetNoRecords(view));
                Assert.True(adaptor.MoveFirst(view));
                Assert.Equal("Pump1", adaptor.GetCurrentRow(view).Tag);
                Assert.True(adaptor.MoveNext(view));
                Assert.Equal("Pump2", adaptor.GetCurrentRow(view).Tag);
                Assert.False(adaptor.MoveNext(view));
                Assert.True(adaptor.UnregisterViewCallBack(view));
                // Unregistering again returns false, as no callback is left on the view.
                Assert.False(adaptor.UnregisterViewCallBack(view));
            }
            finally
            {
                LegacyAdaptor.ReleaseInstance();
            }
        }

        [Fact]
        public void DisableByCategoryTakesACommentWithAQuote()
        {
            ITaskQueue queue = TaskManager.Default.CreateQueue("ServerAdaptorTests");
            var model = new StandInAlarmModel(queue);
            // Category 1 matches the list given to DisableCategory, and DisableComment starts
            // empty so the assertion sees only the new text.
            AlarmRecord pump = model.AddAlarm("Cluster1", 1, "Pump1").Set(AlarmFields.Category, 1).Set(AlarmFields.DisableComment, string.Empty);
            try
            {
                LegacyAdaptor adaptor = StartAndLogIn(model, queue, out PlatformSessionProxy proxy, out TorlerenUser user);

                // The comment holds a single quote, which must come through unchanged into the
                // record.
                Assert.True(adaptor.DisableCategory("Cluster1", new List<int> { 1 }, 0, "operator's check", -1, proxy, user));
                // Awaits two empty tasks on the queue the model and adaptor share, giving the
                // queued disable work the chance to run before the record is checked.
                new Task(queue, t => { }).EnqueueAndWait();
                new Task(queue, t => { }).EnqueueAndWait();
                Assert.True(pump.FieldValue<bool>(AlarmFields.Disabled));
                Assert.Equal("operator's check", pump.FieldValue<string>(AlarmFields.DisableComment));
            }
            finally
            {
                LegacyAdaptor.ReleaseInstance();
            }
        }

        /// <summary>Starts the adaptor over the model and logs the operator in from a client's platform session.</summary>
        private static LegacyAdaptor StartAndLogIn(StandInAlarmModel model, ITaskQueue queue, out PlatformSessionProxy proxy, out TorlerenUser user)
        {
            // The legacy field-name aliases, set at start as the client adaptor sets them (the model's filter parser keeps the first it sees).
            JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.InitializeTranslationDictionary();
            // The adaptor is initialized before Instance is used, and LoginUser is awaited so the
            // user is logged in before the caller issues any adaptor calls.
            LegacyAdaptor.Initialize(model, queue);
            proxy = new PlatformSessionProxy(new NullSession("client", true, queue, MessageVersion.Version1, null), queue);
            user = AlarmDatabase.User();
            LegacyAdaptor.Instance.LoginUser(proxy, user, null, 1, new BitArray(256), false, true, "127.0.0.1").EnqueueAndWait();
            return LegacyAdaptor.Instance;
        }
    }
}
