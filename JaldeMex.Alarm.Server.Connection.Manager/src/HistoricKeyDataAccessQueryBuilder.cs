/*
 * Builds a time window and sort direction from an alarm filter for historic key queries. The sort
 * direction comes from the first time field among the filter's order-by keys. The window comes
 * from comparisons against time fields in the parsed row filter text, each one narrowing the
 * bounds. A null filter, an unreadable date or a start after the end returns an error code.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Marks historic key query builders under their own interface while adding nothing to the base
    /// builder.
    /// </summary>
    abstract class HistoricKeyDataAccessQueryBuilder : DataAccessQueryBuilder, IHistoricKeyDataAccessQueryBuilder
    {
        private static readonly AlarmFields[] TimeFields = { AlarmFields.SYSTIME, AlarmFields.RecordTime, AlarmFields.EventTime };

        /// <summary>
        /// Captures a field name, an operator and a quoted value, optionally wrapped in {TS ...};
        /// for example EventTime &lt; 'x' gives EventTime, &lt; and x.
        /// </summary>
        private static readonly Regex TimeCondition = new Regex(@"(\w+)\s*(>=|<=|>|<|=)\s*(?:\{TS\s*)?['""]([^'""]+)['""]\}?", RegexOptions.IgnoreCase);

        /// <summary>
        /// Reads the time range from the time conditions of the parsed row filter (a missing bound stays
        /// MinValue/MaxValue) and the direction from the filter's sort on a time field (newest first by default).
        /// </summary>
        public AlarmError GetTimeRange(IAlarmFilter filter, out DateTime startTime, out DateTime endTime, out SortingDirection timeSortingDirection)
        {
            startTime = DateTime.MinValue;
            endTime = DateTime.MaxValue;
            timeSortingDirection = SortingDirection.Descending;
            if (filter == null)
            {
                return AlarmError.InvalidArgument;
            }
            if (filter.OrderbyKeyList != null)
            {
                // Only the first matching time key sets the direction.
                foreach (var order in filter.OrderbyKeyList.Where(o => TimeFields.Contains(o.Key)))
                {
                    timeSortingDirection = order.Value;
                    break;
                }
            }
            if (!string.IsNullOrWhiteSpace(filter.ParsedRowFilter))
            {
                foreach (Match match in TimeCondition.Matches(filter.ParsedRowFilter))
                {
                    AlarmFields field;
                    DateTime value;
                    // Unknown names and non-time fields are skipped rather than rejected.
                    if (!Enum.TryParse(match.Groups[1].Value, true, out field) || !TimeFields.Contains(field))
                    {
                        continue;
                    }
                    // Values are parsed with the invariant culture and read as UTC.
                    if (!DateTime.TryParse(match.Groups[3].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
                    {
                        return AlarmError.InvalidDateRange;
                    }
                    string op = match.Groups[2].Value;
                    // Bounds only narrow: the latest lower bound and the earliest upper bound win,
                    // and "=" sets both.
                    if (op != "<" && op != "<=" && value > startTime)
                    {
                        startTime = value;
                    }
                    if (op != ">" && op != ">=" && value < endTime)
                    {
                        // The end is exclusive, so "<=" and "=" add one tick to keep the value
                        // itself inside the range.
                        endTime = op == "<" ? value : value.AddTicks(1);
                    }
                }
            }
            return startTime > endTime ? AlarmError.InvalidDateRange : AlarmError.None;
        }
    }
}
