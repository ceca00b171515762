/*
 * Builds the type-specific view of an alarm row and supplies the parsing helpers those views
 * share. Create reads TypeNum as an int and chooses a digital, analog or multi-state digital
 * subclass, falling back to plain AlarmData for any other number. Each subclass adds getters that
 * pull their extra fields from the base class's Row through the static Text, Float and Number
 * helpers. These helpers read afresh on every call and map missing or unparsable values to null or
 * 0.
 */
namespace JaldeMex.AlmCommon
{
    using System;
    using System.Globalization;

    /// <summary>The alarm data of each alarm type (TYPENUM: 0/8 digital, 1/9 analog, 3 multi-state digital).</summary>
    public static class AlarmDataTypes
    {
        public static AlarmData Create(IAlarmRow row)
        {
            // TypeNum is read as an int straight from the row, whereas AlarmData.TypeNum parses
            // its text; row must not be null, which GetAlarmDataFromRow ensures before calling.
            switch (row.FieldValue<int>(AlarmFields.TypeNum))
            {
                case 0:
                case 8:
                    return new DigitalAlarmData(row);
                case 1:
                case 9:
                    return new AnalogAlarmData(row);
                case 3:
                    return new MultiStateDigitalAlarmData(row);
                // Type 2 and any unlisted number get the base wrapper, so a caller casting to a
                // subclass must test the runtime type first.
                default:
                    return new AlarmData(row);
            }
        }

        internal static string Text(IAlarmRow row, AlarmFields field)
        {
            // Same conversion as AlarmData's private Text, but static and tolerant of a null row,
            // so subclasses can pass their Row to it.
            object value = row == null ? null : row.FieldValue<object>(field);
            return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static float Float(IAlarmRow row, AlarmFields field)
        {
            float number;
            // NumberStyles.Float accepts signs, decimals and exponents, e.g. "1.5e2" gives 150;
            // null, empty or non-numeric text gives 0f, so 0 and "missing" look alike.
            return float.TryParse(Text(row, field), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : 0f;
        }

        internal static int Number(IAlarmRow row, AlarmFields field)
        {
            int number;
            // Non-integer text such as "2.0" fails to parse and yields 0.
            return int.TryParse(Text(row, field), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }
    }

    public class DigitalAlarmData : AlarmData
    {
        public DigitalAlarmData(IAlarmRow row) : base(row)
        {
        }

        /// <summary>The delay in seconds.</summary>
        public int Delay { get { return AlarmDataTypes.Number(Row, AlarmFields.Delay); } }
    }

    public class AnalogAlarmData : AlarmData
    {
        public AnalogAlarmData(IAlarmRow row) : base(row)
        {
        }

        public float Value { get { return AlarmDataTypes.Float(Row, AlarmFields.Value); } }

        public float SetPoint { get { return AlarmDataTypes.Float(Row, AlarmFields.SetPoint); } }

        /// <summary>The display format number of the value.</summary>
        public int Format { get { return AlarmDataTypes.Number(Row, AlarmFields.Format); } }

        public float High { get { return AlarmDataTypes.Float(Row, AlarmFields.High); } }

        public float HighHigh { get { return AlarmDataTypes.Float(Row, AlarmFields.HighHigh); } }

        public float Low { get { return AlarmDataTypes.Float(Row, AlarmFields.Low); } }

        public float LowLow { get { return AlarmDataTypes.Float(Row, AlarmFields.Lowlow); } }

        public float Deviation { get { return AlarmDataTypes.Float(Row, AlarmFields.Deviation); } }

        public float Rate { get { return AlarmDataTypes.Float(Row, AlarmFields.Rate); } }

        public float Deadband { get { return AlarmDataTypes.Float(Row, AlarmFields.DeadBand); } }

        public int HDelay { get { return AlarmDataTypes.Number(Row, AlarmFields.HighDelay); } }

        public int HHDelay { get { return AlarmDataTypes.Number(Row, AlarmFields.HighHighDelay); } }

        public int LDelay { get { return AlarmDataTypes.Number(Row, AlarmFields.LowDelay); } }

        public int LLDelay { get { return AlarmDataTypes.Number(Row, AlarmFields.LowLowDelay); } }

        public int DevDelay { get { return AlarmDataTypes.Number(Row, AlarmFields.DeviationDelay); } }
    }

    public class MultiStateDigitalAlarmData : AlarmData
    {
        public MultiStateDigitalAlarmData(IAlarmRow row) : base(row)
        {
        }

        public int Delay { get { return AlarmDataTypes.Number(Row, AlarmFields.Delay); } }

        public string CurrentStateDesc { get { return AlarmDataTypes.Text(Row, AlarmFields.StateDesc); } }

        public string OldStateDesc { get { return AlarmDataTypes.Text(Row, AlarmFields.LastReportedStateDesc); } }

        /// <summary>The description of input state 0 to 7.</summary>
        public string StateDesc(int state)
        {
            // The table maps a state number to its description field; it is rebuilt on each call.
            AlarmFields[] fields =
            {
                AlarmFields.StateDescriptionZero, AlarmFields.StateDescriptionOne, AlarmFields.StateDescriptionTwo, AlarmFields.StateDescriptionThree,
                AlarmFields.StateDescriptionFour, AlarmFields.StateDescriptionFive, AlarmFields.StateDescriptionSix, AlarmFields.StateDescriptionSeven
            };
            // States outside 0..7 yield null instead of throwing, e.g. StateDesc(3) reads
            // StateDescriptionThree and StateDesc(8) gives null.
            return state >= 0 && state < fields.Length ? AlarmDataTypes.Text(Row, fields[state]) : null;
        }

        public ushort SuppressionGroup { get { return (ushort)AlarmDataTypes.Number(Row, AlarmFields.SuppresionGroup); } }

        public short SuppressionLevel { get { return (short)AlarmDataTypes.Number(Row, AlarmFields.SuppresionLevel); } }
    }
}
