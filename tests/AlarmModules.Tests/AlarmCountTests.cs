/*
 * Calls the kernel module's UsrAlarmCount with a raw ANSI pointer, through Module1 from the
 * KernelAlarm extern alias, against a StandInAlarmModel of Pump1, Valve1, Pump2 and Pump3 in
 * Cluster1. The constructor resets NativeAlarmEngine, sets nAlarmSupport, installs the model both
 * as AlarmModel.Instance and as the LegacyAdaptor's model, and logs Operator in. Dispose releases
 * the adaptor. The UsrAlarmCount helper copies the criteria into unmanaged memory, frees it in
 * finally even if the call throws, and passes fixed 0, 5 and 0 arguments.
 */
extern alias KernelAlarm;
using System;
using System.Runtime.InteropServices;
using AlarmModel;
using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.AlmCommon;
using Torleren.PelnoVik.User;
using Torleren.Platform.Tasks;
using Xunit;
using Module1 = KernelAlarm::Module1;

namespace AlarmModules.Tests
{
    /// <summary>The runtime alarm module's (010) alarm count, called as Cicode calls it, over the client adaptor (024) and the stand-in alarm model.</summary>
    [Collection("NativeAlarmEngine")]
    public unsafe class AlarmCountTests : IDisposable
    {
        private readonly ITaskQueue _queue = TaskManager.Default.CreateQueue("AlarmCountTests");
        private readonly StandInAlarmModel _model;

        public AlarmCountTests()
        {
            NativeAlarmEngine.Reset();
            Module1.nAlarmSupport = 1;
            _model = new StandInAlarmModel(_queue);
            string[] tags = { "Pump1", "Valve1", "Pump2", "Pump3" };
            for (int i = 0; i < tags.Length; i++)
            {
                _model.AddAlarm("Cluster1", i + 1, tags[i]);
            }
            LegacyAdaptor.InitializeTranslationDictionary();
            JaldeMex.Alarm.Client.Model.AlarmModel.Instance = _model;
            LegacyAdaptor.Initialize(_model, _queue);
            var user = new TorlerenUser("Operator", 1, 1033, false);
            LegacyAdaptor.Instance.LoginUser(user, true).EnqueueAndWait();
            LegacyAdaptor.Instance.SetCurrentUser(user, true);
        }

        public void Dispose()
        {
            LegacyAdaptor.ReleaseInstance();
        }

        private static int UsrAlarmCount(string filterCriteria)
        {
            IntPtr criteria = Marshal.StringToHGlobalAnsi(filterCriteria);
            try
            {
                return Module1.UsrAlarmCount(0, (sbyte*)criteria, 5, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(criteria);
            }
        }

        [Fact]
        public void UsrAlarmCountCountsTheAlarmsMatchingTheFilterCriteria()
        {
            // Pump1, Pump2 and Pump3 match the filter; Valve1 does not.
            Assert.Equal(3, UsrAlarmCount("TAG LIKE 'Pump%'"));
        }

        [Fact]
        public void ReloadedClusterConfigurationDecidesWhoseAlarmsAreCounted()
        {
            // The project now has an alarm server in Cluster2 only, none in Cluster1.
            _model.AddAlarm("Cluster2", 5, "Pump5");
            NativeAlarmEngine.AddAlarmServer("Cluster2", "AlarmServer2", 1, 100, 100, 100);
            Module1.UpdateAlarmClusterConfiguration().EnqueueAndWait();

            // Once the reloaded configuration names a server in Cluster2 and none in Cluster1,
            // only Pump5 is counted, not the three Cluster1 pumps.
            Assert.Equal(1, UsrAlarmCount("TAG LIKE 'Pump%'"));
        }
    }
}
