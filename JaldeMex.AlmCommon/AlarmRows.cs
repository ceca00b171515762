/*
 * Wraps an alarm record behind IAlarmRow so callers read typed fields whatever holds the values.
 * AlarmRowBase turns each field into a column alias with
 * DataAccessFilterEngineHelper.AlarmFieldToName, asks the subclass for the raw value through
 * GetValue, and converts it in FieldValue; setters go the same way through WriteValue. AlarmRow
 * reads and writes a live DataRow, ImmutableAlarmRow copies a row's values into a case-insensitive
 * dictionary when built, and CacheRowScratch starts empty and is filled by SetValue. The helper
 * also maps aliases back to fields and orders rows by a list of sort keys.
 */
namespace JaldeMex.AlmCommon
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// One alarm record; the values are read by field.
    /// </summary>
    public interface IAlarmRow
    {
        int RecNo { get; }

        string Cluster { get; }

        string Tag { get; }

        string RecordId { get; }

        string InvariantRecordId { get; }

        DateTime RecordTime { get; }

        DateTime ReceiptTime { get; }

        DateTime ActiveTime { get; }

        DateTime OffTime { get; }

        short StateNumeric { get; }

        int Priority { get; }

        int CommentNo { get; }

        string AlarmComment { get; }

        /// <summary>
        /// The only settable member of the interface; AlarmRowBase writes it back through
        /// WriteValue under the DELETED alias.
        /// </summary>
        bool Deleted { get; set; }

        bool ShowOnIndicator { get; }

        T FieldValue<T>(AlarmFields field);

        /// <summary>
        /// In AlarmRowBase a null prefilter matches every row.
        /// </summary>
        bool MatchesPreFilter(IAlarmRowPrefilter prefilter);
    }

    /// <summary>
    /// Decides whether a row passes the client-side part of a filter.
    /// </summary>
    public interface IAlarmRowPrefilter
    {
        bool Matches(IAlarmRow row);
    }

    /// <summary>
    /// The row fields read by column alias (DataAccessFilterEngineHelper.AlarmFieldToName).
    /// </summary>
    public abstract class AlarmRowBase : IAlarmRow
    {
        /// <summary>
        /// Returns the raw value stored under an alias, or null when the alias is absent;
        /// FieldValue turns both null and DBNull into default(T).
        /// </summary>
        protected abstract object GetValue(string column);

        protected abstract void WriteValue(string column, object value);

        public int RecNo { get { return FieldValue<int>(AlarmFields.Id); } }

        public string Cluster { get { return FieldValue<string>(AlarmFields.Cluster); } }

        public string Tag { get { return FieldValue<string>(AlarmFields.Tag); } }

        public string RecordId { get { return FieldValue<string>(AlarmFields.RecordId); } }

        /// <summary>
        /// Read under a fixed alias rather than through AlarmFields, and turned into text with the
        /// invariant culture whatever type the column holds.
        /// </summary>
        public string InvariantRecordId { get { return Convert.ToString(GetValue("INVARIANTRECORDID"), CultureInfo.InvariantCulture); } }

        public DateTime RecordTime { get { return FieldValue<DateTime>(AlarmFields.RecordTime); } }

        public DateTime ReceiptTime { get { return FieldValue<DateTime>(AlarmFields.ReceiptTime); } }

        public DateTime ActiveTime
        {
            get { return FieldValue<DateTime>(AlarmFields.EventTime); }
            set { WriteValue(DataAccessFilterEngineHelper.AlarmFieldToName(AlarmFields.EventTime), value); }
        }

        public DateTime AckTime
        {
            get { return FieldValue<DateTime>(AlarmFields.AckTime); }
            set { WriteValue(DataAccessFilterEngineHelper.AlarmFieldToName(AlarmFields.AckTime), value); }
        }

        public DateTime OffTime
        {
            get { return FieldValue<DateTime>(AlarmFields.ClearedTime); }
            set { WriteValue(DataAccessFilterEngineHelper.AlarmFieldToName(AlarmFields.ClearedTime), value); }
        }

        public string Comment
        {
            get { return FieldValue<string>(AlarmFields.Comment); }
            set { WriteValue(DataAccessFilterEngineHelper.AlarmFieldToName(AlarmFields.Comment), value); }
        }

        public short StateNumeric { get { return FieldValue<short>(AlarmFields.StateNumeric); } }

        public int Priority { get { return FieldValue<int>(AlarmFields.Priority); } }

        public int CommentNo { get { return FieldValue<int>(AlarmFields.CommentsID); } }

        public string AlarmComment { get { return FieldValue<string>(AlarmFields.alarmcomment); } }

        public bool Deleted
        {
            get { return FieldValue<bool>(AlarmFields.Deleted); }
            set { WriteValue(DataAccessFilterEngineHelper.AlarmFieldToName(AlarmFields.Deleted), value); }
        }

        public bool ShowOnIndicator { get { return FieldValue<bool>(AlarmFields.ShowOnActive); } }

        /// <summary>
        /// Resolves the alias, then returns default(T) for a missing, null or DBNull value (an
        /// absent Priority reads as 0, an absent Tag as null), the value itself when it already is
        /// a T, and otherwise a Convert.ChangeType conversion, e.g. a long 7 stored for Priority
        /// comes back as the int 7. A value that cannot be converted makes Convert.ChangeType
        /// throw. With T as object every non-null value is returned unchanged, which is how
        /// CompareDataRows reads its keys.
        /// </summary>
        public T FieldValue<T>(AlarmFields field)
        {
            object value = GetValue(DataAccessFilterEngineHelper.AlarmFieldToName(field));
            if (value == null || value is DBNull)
            {
                return default(T);
            }
            if (value is T)
            {
                return (T)value;
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public bool MatchesPreFilter(IAlarmRowPrefilter prefilter)
        {
            return prefilter == null || prefilter.Matches(this);
        }
    }

    /// <summary>
    /// A row over a DataRow of a query result.
    /// </summary>
    public class AlarmRow : AlarmRowBase
    {
        public AlarmRow(DataRow row)
        {
            Row = row;
        }

        public DataRow Row { get; private set; }

        protected override object GetValue(string column)
        {
            // A column missing from the table reads as null instead of throwing, so fields absent
            // from a query's projection take their default value.
            return Row.Table.Columns.Contains(column) ? Row[column] : null;
        }

        /// <summary>Writes a value, adding its column to the table when missing.</summary>
        protected override void WriteValue(string column, object value)
        {
            if (!Row.Table.Columns.Contains(column))
            {
                // The new column takes the runtime type of the first value written to it, or
                // object when that value is null.
                Row.Table.Columns.Add(column, value == null ? typeof(object) : value.GetType());
            }
            // Null is stored as DBNull.Value, which FieldValue later reads back as default(T).
            Row[column] = value ?? DBNull.Value;
        }
    }

    /// <summary>
    /// A row holding a copy of the values, unaffected by later changes to its source.
    /// </summary>
    public class ImmutableAlarmRow : AlarmRowBase
    {
        /// <summary>
        /// Changes only this row's own copy, never the DataRow it was built from.
        /// </summary>
        protected override void WriteValue(string column, object value)
        {
            _values[column] = value;
        }

        /// <summary>
        /// Keys compare without regard to case, so the upper-case aliases from AlarmFieldToName
        /// find columns whatever case their names have.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public ImmutableAlarmRow(DataRow row)
        {
            // Copies each column's value once; changes later made to the source DataRow are not
            // seen.
            foreach (DataColumn column in row.Table.Columns)
            {
                _values[column.ColumnName] = row[column];
            }
        }

        protected override object GetValue(string column)
        {
            object value;
            return _values.TryGetValue(column, out value) ? value : null;
        }
    }

    /// <summary>
    /// A row built value by value, e.g. as a key for a query.
    /// </summary>
    public class CacheRowScratch : AlarmRowBase
    {
        /// <summary>
        /// Case-insensitive like the other rows' stores, so a value set under "Tag" is found by the
        /// alias "TAG".
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        protected override void WriteValue(string column, object value)
        {
            SetValue(column, value);
        }

        /// <summary>
        /// Replaces any earlier value stored under the same alias, in any case.
        /// </summary>
        public void SetValue(string column, object value)
        {
            _values[column] = value;
        }

        protected override object GetValue(string column)
        {
            object value;
            return _values.TryGetValue(column, out value) ? value : null;
        }
    }

    /// <summary>
    /// Field names and row comparison of the data access filter engine.
    /// </summary>
    public static class DataAccessFilterEngineHelper
    {
        /// <summary>
        /// Aliases that differ from the upper-cased enum name; TryNameToAlarmField checks them
        /// before parsing.
        /// </summary>
        private static readonly Dictionary<AlarmFields, string> SpecialNames = new Dictionary<AlarmFields, string>
        {
            { AlarmFields.Id, "RECNO" }
        };

        /// <summary>
        /// The column alias of a field in query results: its name in upper case (Id is RECNO).
        /// </summary>
        public static string AlarmFieldToName(AlarmFields field)
        {
            string name;
            // For example AlarmFields.EventTime gives "EVENTTIME", AlarmFields.alarmcomment gives
            // "ALARMCOMMENT", and AlarmFields.Id gives "RECNO".
            return SpecialNames.TryGetValue(field, out name) ? name : field.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Matches the special aliases case-insensitively first, so "recno" gives Id, then parses
        /// the name as an enum member ignoring case.
        /// </summary>
        public static bool TryNameToAlarmField(string name, out AlarmFields field)
        {
            foreach (var special in SpecialNames)
            {
                if (string.Equals(special.Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    field = special.Key;
                    return true;
                }
            }
            int number;
            // Numeric strings are refused because Enum.TryParse accepts them even when no member
            // has that value; on any failure field is set to the default member.
            if (int.TryParse(name, out number) || !Enum.TryParse(name, true, out field))
            {
                field = default(AlarmFields);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares two rows by the sort keys in order; negative when x sorts before y.
        /// </summary>
        public static int CompareDataRows(IAlarmRow x, IAlarmRow y, IEnumerable<KeyValuePair<AlarmFields, SortingDirection>> orderbyKeys, IComparer<object> comparer)
        {
            // Without sort keys every pair compares equal.
            if (orderbyKeys == null)
            {
                return 0;
            }
            foreach (var key in orderbyKeys)
            {
                object a = x.FieldValue<object>(key.Key);
                object b = y.FieldValue<object>(key.Key);
                // A supplied comparer gets the raw values; otherwise strings are upper-cased so
                // they compare without regard to case, e.g. "abc" against "ABD" becomes "ABC"
                // against "ABD" and gives a negative result.
                int result = comparer != null ? comparer.Compare(a, b) : Comparer<object>.Default.Compare(a is string ? ((string)a).ToUpperInvariant() : a, b is string ? ((string)b).ToUpperInvariant() : b);
                if (result != 0)
                {
                    // The first key with unequal values decides; a descending key negates the
                    // result, so the negative result above becomes positive.
                    return key.Value == SortingDirection.Descending ? -result : result;
                }
            }
            return 0;
        }
    }
}
