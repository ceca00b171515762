/*
 * Builds a set of lookup tables for each culture and caches them. The tables map alarm state,
 * logged alarm state, time quality and alarm type codes to descriptions, and a localized string
 * table is added. GetTables wraps GetTablesTasks in an iterative task on the shared task queue. A
 * cache hit returns at once; otherwise the four raw data tables are fetched from the server
 * connector, turned into dictionaries and stored. Localized strings come from the constructor's
 * dictionary, keyed by LCID, with en-US as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    public class TranslationTableCache : ITranslationTableCache
    {
        /// <summary>
        /// ConditionalWeakTable compares keys by reference and does not keep a CultureInfo alive.
        /// An entry therefore disappears once its culture object is collected, and an equal but
        /// separate CultureInfo gets its own entry.
        /// </summary>
        private readonly ConditionalWeakTable<CultureInfo, TranslationTables> _cache = new ConditionalWeakTable<CultureInfo, TranslationTables>();

        private readonly ITaskQueue _taskQueue;
        private readonly Dictionary<int, Dictionary<string, string>> _localizedStringDictionary;

        private readonly CultureInfo _defaultCultureInfo = new CultureInfo("en-US");
        /// <summary>
        /// Stays this empty case-insensitive dictionary unless the supplied dictionary has an en-US
        /// (LCID 1033) entry, which then replaces it.
        /// </summary>
        private readonly Dictionary<string, string> _defaultDictionary = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        public TranslationTableCache(ITaskQueue taskQueue, Dictionary<int, Dictionary<string, string>> localizedStringDictionary)
        {
            _taskQueue = taskQueue;
            _localizedStringDictionary = localizedStringDictionary;
            if (_localizedStringDictionary.ContainsKey(_defaultCultureInfo.LCID))
            {
                _defaultDictionary = _localizedStringDictionary[_defaultCultureInfo.LCID];
            }
        }

        public ITask<TranslationTables> GetTables(IServerConnector serverConnector)
        {
            return new IterativeTask<TranslationTables>(_taskQueue, (rt) => GetTablesTasks(rt, serverConnector));
        }

        private IEnumerator<ITask> GetTablesTasks(ITask<TranslationTables> task, IServerConnector serverConnector)
        {
            CultureInfo culture = serverConnector.Culture;

            if (_cache.TryGetValue(culture, out TranslationTables translationTable))
            {
                task.Prop1 = translationTable;
                yield break;
            }

            List<string> tableNames = new List<string>() { "DTAlarmState", "DTAlarmLogState", "DTTimeQuality", "DTAlarmType" };
            ITask<IDictionary<string, DataTable>> getTableTask = serverConnector.GetRawDataTables(tableNames);
            yield return getTableTask;

            // When the fetch yields no dictionary, Prop1 is left unset and nothing is cached.
            if (getTableTask.Prop1 != null)
            {
                // Checked again because another request for the same culture may have filled the
                // cache during the fetch, and ConditionalWeakTable.Add throws on an existing key.
                // The tables are built only if all four arrived non-null and the culture matches
                // the connector's locale. If these checks fail and there is no cached entry,
                // translationTable stays null and so does the result.
                if (!_cache.TryGetValue(culture, out translationTable)
                    && getTableTask.Prop1.Count == tableNames.Count
                    && getTableTask.Prop1.All((kvp) => (kvp.Value != null))
                    && culture.LCID == serverConnector.LocaleId)
                {
                    Dictionary<byte, string> alarmStateTypes;
                    // ToDictionary throws on a repeated key, so the rows are first reduced by the
                    // same key column.
                    alarmStateTypes = getTableTask.Prop1["DTAlarmState"]
                        .AsEnumerable()
                        .Distinct(row => row.Field<byte>("STATEBITS"))
                        .ToDictionary(row => row.Field<byte>("STATEBITS"), row => row.Field<string>("STATEDESC"));

                    Dictionary<byte, string> alarmHistoryStateTypes;
                    alarmHistoryStateTypes = getTableTask.Prop1["DTAlarmLogState"]
                        .AsEnumerable()
                        .Distinct(row => row.Field<byte>("STATEBITS"))
                        .ToDictionary(row => row.Field<byte>("STATEBITS"), row => row.Field<string>("STATEDESC"));

                    Dictionary<byte, string> alarmTimeQualityTypes;
                    alarmTimeQualityTypes = getTableTask.Prop1["DTTimeQuality"]
                        .AsEnumerable()
                        .Distinct(row => row.Field<byte>("TIMEQUALITY"))
                        .ToDictionary(row => row.Field<byte>("TIMEQUALITY"), row => row.Field<string>("TIMEQUALITYDESC"));

                    Dictionary<short, string> alarmTypeTypes;
                    alarmTypeTypes = getTableTask.Prop1["DTAlarmType"]
                        .AsEnumerable()
                        .Distinct(row => row.Field<short>("TypeBits"))
                        .ToDictionary(row => row.Field<short>("TypeBits"), row => row.Field<string>("TypeDesc"));

                    Dictionary<string, string> localizedStringTable = GetLocalizedStringTable(culture);

                    translationTable = new TranslationTables(alarmStateTypes, alarmHistoryStateTypes, alarmTimeQualityTypes, alarmTypeTypes, localizedStringTable);
                    _cache.Add(culture, translationTable);
                }

                // The raw tables are disposed whether or not they were used, because the
                // dictionaries built above hold their own byte, short and string values.
                foreach (DataTable dt in getTableTask.Prop1.Values)
                {
                    dt.Dispose();
                }
                task.Prop1 = translationTable;
            }
        }

        private Dictionary<string, string> GetLocalizedStringTable(CultureInfo cultureInfo)
        {
            if (_localizedStringDictionary.ContainsKey(cultureInfo.LCID))
            {
                return _localizedStringDictionary[cultureInfo.LCID];
            }

            // A culture whose LCID has no entry is served the en-US strings, and this is logged as
            // an error on each build.
            Logger.Write($"TranslationTableCache.GetLocalizedStringTable: Translation file for locale '{cultureInfo.Name}' is not found and defaulted to {_defaultCultureInfo.Name}.", 0, System.Diagnostics.TraceEventType.Error, "AlarmServerComms");

            return _defaultDictionary;
        }
    }
}
