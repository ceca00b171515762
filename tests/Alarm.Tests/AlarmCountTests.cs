/*
 * Checks that an alarm count created and blocked on the adaptor's task queue is released through
 * AlarmCountUnblockedEvent, carrying the number of filtered alarms. The constructor fills a
 * StandInAlarmModel with three tagged alarms, builds the LegacyAdaptor singleton over it and the
 * shared queue, and logs a user in. Dispose releases the singleton, so the next test in the
 * collection builds it again.
 */
using System;
using System.Threading;
using AlarmModel;
using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.Alarm.Client.Model.Interfaces;
using JaldeMex.AlmCommon;
using Torleren.Platform.Tasks;
using Xunit;

namespace Alarm.Tests
{
    /// <summary>An alarm count made through the client adaptor (024) over the stand-in alarm model.</summary>
    [Collection("LegacyAdaptor")]
    public class AlarmCountTests : IDisposable
    {
        private readonly ITaskQueue _queue = TaskManager.Default.CreateQueue("AlarmCountTests");

        public AlarmCountTests()
        {
            var model = new StandInAlarmModel(_queue);
            string[] tags = { "Pump1", "Valve1", "Pump2" };
            for (int i = 0; i < tags.Length; i++)
            {
                model.AddAlarm("Cluster1", i + 1, tags[i]);
            }
            LegacyAdaptor.InitializeTranslationDictionary();
            LegacyAdaptor.Initialize(model, _queue);
            var user = AlarmDatabase.User();
            LegacyAdaptor.Instance.LoginUser(user, true).EnqueueAndWait();
            LegacyAdaptor.Instance.SetCurrentUser(user, true);
        }

        public void Dispose()
        {
            LegacyAdaptor.ReleaseInstance();
        }

        [Fact]
        public void BlockedCodeIsUnblockedWithTheCountOfTheFilteredAlarms()
        {
            LegacyAdaptor adaptor = LegacyAdaptor.Instance;
            IAlarmCountResults results = null;
            var unblocked = new ManualResetEventSlim();
            adaptor.AlarmCountUnblockedEvent += (code, countResults, type) =>
            {
                // Results are kept only for the code 7 given to AlarmCountBlock. An unblock for
                // any other code leaves null, and the record-count assertion then fails.
                results = code == 7 ? countResults : null;
                unblocked.Set();
            };

            // Created and blocked in one step on the adaptor's queue, as the kernel thread does.
            new Task(_queue, t => adaptor.AlarmCountBlock(adaptor.AlarmCountCreate((short)AlarmDisplayType.ALMDISP_ALARMS, string.Empty, "TAG LIKE 'Pump%'",
                                                                                     null, null, null, 5000, AlarmCountType.Count), 7)).EnqueueAndWait();

            Assert.True(unblocked.Wait(5000));
            // Two of the three tags, Pump1 and Pump2, match LIKE 'Pump%'; Valve1 does not.
            Assert.Equal(2, results.RecordCount);
            Assert.Equal(DataCountState.AccurateCount, results.CountState);
        }
    }
}
