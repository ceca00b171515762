/*
 * Exercises LegacyAdaptor's handle-based API over a StandInAlarmModel holding five alarms with
 * record numbers 1 to 5, record times a minute apart from Start, and alternating states. View
 * creates a filter handle and a data view handle, refreshes the view and flushes. Flush enqueues
 * an empty task on the shared queue and waits for it; tests call it after adaptor calls whose
 * effects are read back afterwards. The tests cover cursor moves and paging, a rejected filter,
 * operator commands checked directly on the model, named filters, sampling per period, and legacy
 * field aliases.
 */
using System;
using System.Collections.Generic;
using AlarmModel;
using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.AlmCommon;
using Torleren.Platform.Tasks;
using Xunit;

namespace Alarm.Tests
{
    /// <summary>
    /// The client adaptor (024) over the stand-in alarm model. The adaptor is a process-wide
    /// singleton, so each test builds it afresh.
    /// </summary>
    [Collection("LegacyAdaptor")]
    public class ClientAdaptorTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        private readonly ITaskQueue _queue = TaskManager.Default.CreateQueue("ClientAdaptorTests");
        private readonly StandInAlarmModel _model;
        private readonly LegacyAdaptor _adaptor;

        public ClientAdaptorTests()
        {
            _model = new StandInAlarmModel(_queue);
            string[] tags = { "Pump1", "Pump2", "Pump3", "Valve1", "Pump4" };
            for (int i = 0; i < tags.Length; i++)
            {
                // i % 2 gives StateNumeric 1 to Pump1, Pump3 and Pump4 (i = 0, 2, 4) and 0 to
                // Pump2 and Valve1 (i = 1, 3).
                _model.AddAlarm("Cluster1", i + 1, tags[i]).Set(AlarmFields.RecordTime, Start.AddMinutes(i)).Set(AlarmFields.StateNumeric, (short)(i % 2 == 0 ? 1 : 0));
            }
            LegacyAdaptor.InitializeTranslationDictionary();
            LegacyAdaptor.Initialize(_model, _queue);
            _adaptor = LegacyAdaptor.Instance;
            var user = AlarmDatabase.User();
            _adaptor.LoginUser(user, true).EnqueueAndWait();
            _adaptor.SetCurrentUser(user, true);
        }

        public void Dispose()
        {
            LegacyAdaptor.ReleaseInstance();
        }

        private void Flush()
        {
            new Task(_queue, t => { }).EnqueueAndWait();
        }

        private short View(string filter, string order)
        {
            short error = 0;
            // error receives a status code, and 0 is asserted as the sign that the filter was
            // accepted.
            short filterHandle = _adaptor.CreateFilterHnd(AlarmDisplayType.ALMDISP_ALARMS, filter, null, order, null, ref error);
            Assert.Equal(0, error);
            short viewHandle = _adaptor.CreateViewHnd(-1, AlarmViewType.DATA, filterHandle);
            _adaptor.RefreshView(viewHandle);
            Flush();
            return viewHandle;
        }

        [Fact]
        public void ViewHandlePagesAndMovesThroughTheFilteredRows()
        {
            short view = View("TAG LIKE 'Pump%'", "TAG DESC");

            // Four of the five tags match Pump%, and TAG DESC orders them Pump4, Pump3, Pump2,
            // Pump1.
            Assert.Equal(4, _adaptor.GetNoRecords(view));
            Assert.True(_adaptor.MoveFirst(view));
            Assert.Equal("Pump4", _adaptor.GetCurrentRow(view).Tag);
            Assert.True(_adaptor.MoveNext(view));
            Assert.Equal("Pump3", _adaptor.GetCurrentRow(view).Tag);

            Assert.True(_adaptor.SetDisplayViewRowCount(view, 3));
            // With three rows per page, four rows make two pages: Pump4 to Pump2 on page 0 and
            // Pump1 on page 1.
            Assert.Equal(2, _adaptor.TotalPages(view));
            // PageNext returns 0 at once, but PageIndex is read only after the queue is flushed.
            Assert.Equal(0, _adaptor.PageNext(view));
            Flush();
            Assert.Equal(1, _adaptor.PageIndex(view));
            Assert.True(_adaptor.MoveFirst(view));
            Assert.Equal("Pump1", _adaptor.GetCurrentRow(view).Tag);
            // Pump1 is the only row on the last page, so MoveNext past it returns false.
            Assert.False(_adaptor.MoveNext(view));
        }

        [Fact]
        public void PageJumpsToAnyPageOfTheView()
        {
            short view = View("TAG LIKE 'Pump%'", "TAG DESC");
            Assert.True(_adaptor.SetDisplayViewRowCount(view, 3));
            Assert.Equal(2, _adaptor.TotalPages(view));

            // Pages are numbered from 0, so the last of two pages is 1.
            Assert.Equal(0, _adaptor.Page(view, 1));
            Flush();
            Assert.Equal(1, _adaptor.PageIndex(view));
            Assert.Equal(0, _adaptor.Page(view, 0));
            Flush();
            Assert.Equal(0, _adaptor.PageIndex(view));
            // Page 2 lies past the last page (index 1), and Page returns 412 instead of 0.
            Assert.Equal(412, _adaptor.Page(view, 2));
        }

        [Fact]
        public void IncompleteFilterGetsNoHandle()
        {
            short error = 0;
            // A LIKE with no pattern after it gets no handle (-1) and a nonzero error code.
            Assert.Equal(-1, _adaptor.CreateFilterHnd(AlarmDisplayType.ALMDISP_ALARMS, "TAG LIKE", null, null, null, ref error));
            Assert.Equal(274, error);
        }

        [Fact]
        public void OperatorCommandsChangeTheAlarms()
        {
            Assert.True(_adaptor.AcknowledgeTag("Cluster1", "Pump2", -1));
            Assert.True(_adaptor.DisableRecordNumber("Cluster1", 3, 0, "maintenance", -1));
            Flush();
            Flush();
            short view = View("TAG LIKE 'Pump%'", "TAG");
            // In TAG order the Pump rows are Pump1, Pump2, Pump3, Pump4, so row index 2, counted
            // from 0, is Pump3, the alarm disabled above by record number 3.
            Assert.True(_adaptor.EnableRows(view, 2, 1, 0, -1));
            Flush();
            Flush();

            // The outcome is read from the model through its own TAG-ordered view rather than
            // through the adaptor's view handle.
            var rows = _model.CreateView(_model.CreateFilter(FilterType.Alarm, null, null, "TAG", null), AlarmViewType.DATA, null);
            rows.Refresh().EnqueueAndWait();
            Assert.Equal(new[] { false, true, false, false }, ConvertAll(rows, AlarmFields.Acknowledged));
            // Pump3 was disabled by record number and enabled again as the third row of the view.
            Assert.Equal(new[] { false, false, false, false }, ConvertAll(rows, AlarmFields.Disabled));
            Assert.Equal("maintenance", rows[2].FieldValue<string>(AlarmFields.DisableComment));
        }

        /// <summary>
        /// Reads one field as bool from each row whose tag starts with Pump, in view order. Valve1
        /// and the Trend rows are left out.
        /// </summary>
        private static bool[] ConvertAll(JaldeMex.AlmCommon.IAlarmView view, AlarmFields field)
        {
            var values = new List<bool>();
            foreach (var row in view.Rows)
            {
                if (row.Tag.StartsWith("Pump"))
                {
                    values.Add(row.FieldValue<bool>(field));
                }
            }
            return values.ToArray();
        }

        [Fact]
        public void NamedFiltersAreCreatedFoundAndDestroyed()
        {
            // Names are compared without regard to case: "pumps" cannot be created after "Pumps",
            // and "PUMPS" is found.
            Assert.True(_adaptor.NamedAlarmFilterCreate("Pumps"));
            Assert.False(_adaptor.NamedAlarmFilterCreate("pumps"));
            Assert.True(_adaptor.NamedAlarmFilterExists("PUMPS"));
            Assert.NotNull(_adaptor.NamedAlarmFilterFind("Pumps"));

            Assert.True(_adaptor.NamedAlarmFilterDestroy("Pumps", -1));
            Flush();
            Flush();
            Assert.False(_adaptor.NamedAlarmFilterExists("Pumps"));
        }

        [Fact]
        public void AlarmSamplesAreTakenPerPeriod()
        {
            // The Trend1 alarms get record numbers 10 to 13, times 10:00, 10:01, 10:02 and 10:04,
            // and states 0, 1, 0, 1.
            int[] minutes = { 0, 1, 2, 4 };
            for (int i = 0; i < minutes.Length; i++)
            {
                _model.AddAlarm("Cluster1", 10 + i, "Trend1").Set(AlarmFields.RecordTime, Start.AddMinutes(minutes[i])).Set(AlarmFields.StateNumeric, (short)(i % 2));
            }
            short view = View("NAME='Trend1'", "RECORDTIME DESC");
            // The boundaries are FILETIME values in UTC, and the period is in TimeSpan ticks. Both
            // count 100-nanosecond units, so the two-minute period is 1,200,000,000.
            long start = Start.ToFileTimeUtc();
            long end = Start.AddMinutes(10).ToFileTimeUtc();
            long period = TimeSpan.FromMinutes(2).Ticks;
            Assert.Equal(0, _adaptor.SetQueryBoundaries(view, "Trend1", "Cluster1", start, end, period));
            Flush();

            var samples = new List<AlarmSample>();
            Assert.Equal(0, _adaptor.GetAlarmSamples(view, start, end, period, ref samples));

            // Changes at 10:00, 10:01, 10:02 and 10:04 in two-minute periods from 10:00: the two
            // changes up to 10:02 make one sample.
            Assert.Equal(3, samples.Count);
            Assert.Equal(new[] { false, true, false }, samples.ConvertAll(sample => sample.Value.Multiple));
            Assert.True(samples[0].Time < samples[1].Time && samples[1].Time < samples[2].Time);
        }

        [Fact]
        public void LegacyFieldNamesAreAliasesOfModelFields()
        {
            var aliases = AlarmFilter.TranslationDictionary;
            Assert.Equal(AlarmFields.Tag, aliases["NAME"].Name);
            // Because RECNO stands for ROWID and NAME for Tag, the legacy filter NAME='Valve1'
            // selects Valve1.
            Assert.Equal(AlarmFields.ROWID, aliases["RECNO"].Name);

            short view = View("NAME='Valve1'", null);
            Assert.True(_adaptor.MoveFirst(view));
            // Valve1 was added fourth (i = 3), so its record number is i + 1 = 4.
            Assert.Equal(4, _adaptor.GetCurrentRow(view).RecNo);
        }
    }
}
