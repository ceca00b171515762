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

        public AlarmCountTests()
        {
            NativeAlarmEngine.Reset();
            Module1.nAlarmSupport = 1;
            var model = new StandInAlarmModel(_queue);
            string[] tags = { "Pump1", "Valve1", "Pump2", "Pump3" };
            for (int i = 0; i < tags.Length; i++)
            {
                model.AddAlarm("Cluster1", i + 1, tags[i]);
            }
            LegacyAdaptor.InitializeTranslationDictionary();
            LegacyAdaptor.Initialize(model, _queue);
            var user = new TorlerenUser("Operator", 1, 1033, false);
            LegacyAdaptor.Instance.LoginUser(user, true).EnqueueAndWait();
            LegacyAdaptor.Instance.SetCurrentUser(user, true);
        }

        public void Dispose()
        {
            LegacyAdaptor.ReleaseInstance();
        }

        [Fact]
        public void UsrAlarmCountCountsTheAlarmsMatchingTheFilterCriteria()
        {
            IntPtr criteria = Marshal.StringToHGlobalAnsi("TAG LIKE 'Pump%'");
            try
            {
                Assert.Equal(3, Module1.UsrAlarmCount(0, (sbyte*)criteria, 5, 0));
            }
            finally
            {
                Marshal.FreeHGlobal(criteria);
            }
        }
    }
}
