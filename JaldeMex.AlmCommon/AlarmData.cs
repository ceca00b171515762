/*
 * Wraps one alarm row and exposes its fields as the typed values of the legacy alarm functions.
 * Each getter reads the row on demand: Text turns the stored value into an invariant-culture
 * string, numbers are parsed from that string, and times are counted in seconds from the 1970 UTC
 * epoch. A null row is allowed, and every getter then yields null, 0 or false. GetAlarmDataFromRow
 * is the entry point; it hands the row to AlarmDataTypes.Create so that the type-specific subclass
 * is built.
 */
namespace JaldeMex.AlmCommon
{
    using System;
    using System.Globalization;

    /// <summary>
    /// An alarm row in the field set of the legacy alarm functions: texts, numbers, and times as
    /// seconds since 1970 (UTC, 0 when not set).
    /// </summary>
    public class AlarmData
    {
        /// <summary>
        /// Times at or before this instant map to 0, so the epoch also serves as the "not set"
        /// marker for every time getter.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Row may be null; the constructor does not reject it, and each getter guards against it
        /// instead.
        /// </summary>
        public AlarmData(IAlarmRow row)
        {
            Row = row;
        }

        /// <summary>
        /// Returns null for a null row rather than an empty wrapper; otherwise the row's TypeNum
        /// picks the subclass in AlarmDataTypes.Create.
        /// </summary>
        public static AlarmData GetAlarmDataFromRow(IAlarmRow row)
        {
            return row == null ? null : AlarmDataTypes.Create(row);
        }

        /// <summary>The row the data is read from; null for an empty row.</summary>
        public IAlarmRow Row { get; private set; }

        private string Text(AlarmFields field)
        {
            if (Row == null)
            {
                return null;
            }
            object value = Row.FieldValue<object>(field);
            // Null and DBNull both come back as null; other values are formatted with the
            // invariant culture, so a float 1.5 reads "1.5" whatever the machine's locale.
            return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private int Number(AlarmFields field)
        {
            int number;
            // Integers are parsed from Text's string form, so a missing value or non-integer text
            // such as "3.5" or "abc" gives 0 rather than an exception.
            return int.TryParse(Text(field), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        private uint Seconds(AlarmFields field)
        {
            // With no row the default DateTime (year 1) is used; it falls under the epoch check
            // below and yields 0.
            DateTime time = Row == null ? default(DateTime) : Row.FieldValue<DateTime>(field);
            // ToUniversalTime treats a Local or Unspecified value as local time before
            // subtracting, and the fraction is cut off, e.g. 1970-01-01 00:01:30.7 UTC gives 90.
            return time <= Epoch ? 0u : (uint)(time.ToUniversalTime() - Epoch).TotalSeconds;
        }

        public string Cluster { get { return Row == null ? null : Row.Cluster; } }

        public string InvariantRecordId { get { return Row == null ? null : Row.InvariantRecordId; } }

        public int RecNo { get { return Row == null ? 0 : Row.RecNo; } }

        public string Tag { get { return Text(AlarmFields.Tag); } }

        public string TagEx { get { return Text(AlarmFields.AlarmLabel); } }

        public string Name { get { return Text(AlarmFields.AlarmName); } }

        public string sDesc { get { return Text(AlarmFields.Description); } }

        public string Message { get { return Text(AlarmFields.Message); } }

        public string Help { get { return Text(AlarmFields.Help); } }

        public string Comment { get { return Text(AlarmFields.Comment); } }

        public string AlmComment { get { return Text(AlarmFields.alarmcomment); } }

        public string sNativeComment { get { return Text(AlarmFields.RecordComment); } }

        public string DisableComment { get { return Text(AlarmFields.DisableComment); } }

        public string Equipment { get { return Text(AlarmFields.EquipmentPath); } }

        public string Item { get { return Text(AlarmFields.UnitOfWork); } }

        public string Source { get { return Text(AlarmFields.AlarmSource); } }

        public string Classification { get { return Text(AlarmFields.Classification); } }

        public string AlarmType { get { return Text(AlarmFields.AlarmType); } }

        public string Type { get { return Text(AlarmFields.Type); } }

        public short TypeNum { get { return (short)Number(AlarmFields.TypeNum); } }

        public string State { get { return Text(AlarmFields.StateDesc); } }

        public string LogState { get { return Text(AlarmFields.LogState); } }

        public int nLogState { get { return Row == null ? 0 : Row.StateNumeric; } }

        public string SumState { get { return Text(AlarmFields.SummaryState); } }

        public string SumType { get { return Text(AlarmFields.AlarmTypeCode); } }

        public int nQuality { get { return Number(AlarmFields.DataQuality); } }

        public string TimestampQuality { get { return Text(AlarmFields.TimestampQuality); } }

        public string PagingGroup { get { return Text(AlarmFields.PagingGroup); } }

        public int Priority { get { return Number(AlarmFields.Priority); } }

        public int Area { get { return Number(AlarmFields.AlarmArea); } }

        public int Category { get { return Number(AlarmFields.AlarmCategory); } }

        public int Priv { get { return Number(AlarmFields.Priv); } }

        public short AcqError { get { return (short)Number(AlarmFields.AcqError); } }

        public ushort ResponseNum { get { return (ushort)Number(AlarmFields.AdditionalStateNum); } }

        public int DeltaTime { get { return Number(AlarmFields.DeltaTime); } }

        /// <summary>
        /// Read as a bool straight from the row rather than through Text; false with no row.
        /// </summary>
        public bool Active { get { return Row != null && Row.FieldValue<bool>(AlarmFields.Active); } }

        public bool Deleted { get { return Row != null && Row.Deleted; } }

        public string sUserName { get { return Text(AlarmFields.User); } }

        public string sUserFullName { get { return Text(AlarmFields.UserFullName); } }

        public string sUserDesc { get { return Text(AlarmFields.UserDescription); } }

        public string sUserLocation { get { return Text(AlarmFields.ClientNode); } }

        public uint Time { get { return Seconds(AlarmFields.EventTime); } }

        public uint ActiveTime { get { return Seconds(AlarmFields.EventTime); } }

        public uint OffTime { get { return Seconds(AlarmFields.ClearedTime); } }

        public uint RecTime { get { return Seconds(AlarmFields.RecordTime); } }

        public string Cause(int index)
        {
            return Text(AlarmFields.CustomField1 + index);
        }

        public string Consequence(int index)
        {
            return Text(AlarmFields.CustomField1 + index);
        }

        public string Custom(int index)
        {
            // The field is found by enum offset from CustomField1, e.g. index 2 is the member two
            // places after it; the index is not range-checked.
            return Text(AlarmFields.CustomField1 + index);
        }

        public string Response(int index)
        {
            // Index 0 reads StateDescriptionZero and index n reads the member n places after it,
            // with no range check.
            return Text(AlarmFields.StateDescriptionZero + index);
        }

        public string RespTime(int index)
        {
            return Text(AlarmFields.StateDescriptionZero + index);
        }
    }
}
