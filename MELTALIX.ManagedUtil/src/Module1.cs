using System;
using System.Diagnostics;
using System.Net;
using System.Security;
using Torleren.Platform.Logging;
using JaldeMex.SCADA.ServerConfig;

internal partial class Module1
{
    internal static string SecureStringToString(SecureString value)
    {
        // NetworkCredential converts between SecureString and plain string; the user name is
        // unused.
        var networkCredential = new NetworkCredential(string.Empty, value);
        return networkCredential.Password;
    }

    internal static SecureString StringToSecureString(string value)
    {
        return new NetworkCredential(string.Empty, value).SecurePassword;
    }

    internal static int CanCurrentUserReadServerCredential()
    {
        return ServerConfig.CanCurrentUserReadServerCredential() ? 1 : 0;
    }

    internal static int CanCurrentUserSetServerCredential()
    {
        return ServerConfig.CanCurrentUserSetServerCredential() ? 1 : 0;
    }

    /// <summary>
    /// Current UTC time as Windows file time (100 ns ticks since 1601); 0 on failure, matching the
    /// empty timestamp.
    /// </summary>
    internal static ulong TimestampCurrent()
    {
        try
        {
            var utcNow = DateTime.UtcNow;
            return (ulong)utcNow.ToFileTimeUtc();
        }
        catch (Exception objectValue)
        {
            Logger.Write(objectValue, 0, TraceEventType.Critical, "ManagedUtil");
        }

        return 0uL;
    }

    internal static int TimestampToUnixTime(ulong timestamp, short bUtc)
    {
        if (timestamp == 0uL)
            return -1;

        try
        {
            // Zero is reserved as the empty timestamp, so -1 signals both that and failure.
            var dateTime = DateTime.FromFileTimeUtc((long)timestamp);
            var d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var dateTime2 = d;
            // For local output, the local wall-clock time is measured from the 1970 UTC epoch, so
            // the result includes the zone offset.
            if (bUtc == 0) dateTime = dateTime.ToLocalTime();

            var timeSpan = dateTime.Subtract(dateTime2);
            // Truncates sub-second time; dates beyond the int range of seconds overflow on the
            // cast.
            return (int)timeSpan.TotalSeconds;
        }
        catch (Exception objectValue)
        {
            Logger.Write(objectValue, 0, TraceEventType.Critical, "ManagedUtil");
        }

        return -1;
    }

    internal static ulong UnixTimeToTimestamp(int unixTime, int millisecond, short bUtc)
    {
        try
        {
            // Computed in double so unixTime * 1000 cannot overflow int.
            var num = unixTime * 1000.0 + millisecond;
            var dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var dateTime2 = dateTime;
            var val = dateTime2.AddMilliseconds(num);
            dateTime2 = val;
            // Local mode reinterprets the epoch-based wall time as local, the inverse of
            // TimestampToUnixTime.
            if (bUtc == 0)
                dateTime2 = DateTime.SpecifyKind(val, DateTimeKind.Local);

            return (ulong)dateTime2.ToFileTimeUtc();
        }
        catch (Exception objectValue)
        {
            Logger.Write(objectValue, 0, TraceEventType.Critical, "ManagedUtil");
        }

        return 0uL;
    }

    internal static ulong TimestampAdd(ulong timestamp, int offset, short part)
    {
        // Zero stays the empty timestamp rather than becoming 1601 plus an offset.
        if (timestamp == 0uL)
            return 0uL;

        try
        {
            var dateTime = DateTime.FromFileTimeUtc((long)timestamp);
            switch (part)
            {
                case 0:
                    dateTime = dateTime.AddYears(offset);
                    break;
                case 1:
                    dateTime = dateTime.AddMonths(offset);
                    break;
                case 2:
                    dateTime = dateTime.AddDays(offset);
                    break;
                case 3:
                    dateTime = dateTime.AddHours(offset);
                    break;
                case 4:
                    dateTime = dateTime.AddMinutes(offset);
                    break;
                case 5:
                    // Seconds go through AddMilliseconds with a double so offset * 1000 cannot
                    // overflow int.
                    dateTime = dateTime.AddMilliseconds(offset * 1000.0);
                    break;
                case 6:
                    dateTime = dateTime.AddMilliseconds(offset);
                    break;
                // Unknown part returns 0, the same value as the empty timestamp.
                default:
                    return 0uL;
            }

            // Adding happens in UTC, so hours and minutes are not shifted by daylight-saving
            // changes.
            return (ulong)dateTime.ToFileTimeUtc();
        }
        catch (Exception objectValue)
        {
            Logger.Write(objectValue, 0, TraceEventType.Critical, "ManagedUtil");
        }

        return 0uL;
    }

    internal static unsafe int TimestampFormat(ulong timestamp, sbyte* format, short bUTC, sbyte* pStrBuf, int nBufSize)
    {
        if (timestamp == 0uL)
            return 0;

        try
        {
            var dateTime = DateTime.FromFileTimeUtc((long)timestamp);
            if (bUTC == 0) dateTime = dateTime.ToLocalTime();

            // The format string is converted from the caller's unmanaged byte string; the return
            // value is whatever MarshalStringToUnMan reports.
            return MarshalStringToUnMan(dateTime.ToString(new string(format)), pStrBuf, nBufSize);
        }
        catch (Exception objectValue)
        {
            Logger.Write(objectValue, 0, TraceEventType.Critical, "ManagedUtil");
        }

        return 0;
    }

    internal static int TimestampGetPart(ulong timestamp, short part, short bUTC)
    {
        if (timestamp == 0uL)
            return -1;

        // An unknown part, or an exception, returns -1.
        var num = -1;
        try
        {
            var dateTime = DateTime.FromFileTimeUtc((long)timestamp);
            if (bUTC == 0) dateTime = dateTime.ToLocalTime();

            switch (part)
            {
                case 0:
                    num = dateTime.Year;
                    break;
                case 1:
                    num = dateTime.Month;
                    break;
                case 2:
                    num = dateTime.Day;
                    break;
                case 3:
                    num = dateTime.Hour;
                    break;
                case 4:
                    num = dateTime.Minute;
                    break;
                case 5:
                    num = dateTime.Second;
                    break;
                case 6:
                    num = dateTime.Millisecond;
                    break;
                case 7:
                    var timeOfDay = dateTime.TimeOfDay;
                    // Milliseconds since midnight; at most 86,399,999, which fits in an int.
                    num = (int)timeOfDay.TotalMilliseconds;
                    break;
            }
        }
        catch (Exception objectValue)
        {
            Logger.Write(objectValue, 0, TraceEventType.Critical, "ManagedUtil");
        }

        return num;
    }

    internal static ulong TimestampCreate(int year, int month, int day, int hour, int minute, int second,
        int millisecond, short bUTC)
    {
        ulong num = 0L;
        // Unsigned compare after subtracting the lower bound checks each range in one test: year
        // 1..9999, month 1..12, day 1..31, hour 0..23, and so on. Day 31 in a short month passes
        // here and is rejected by the DateTime constructor, leaving 0.
        if ((uint)(year - 1) <= 9998u && (uint)(month - 1) <= 11u && (uint)(day - 1) <= 30u && (uint)hour <= 23u && (uint)minute <= 59u &&
            (uint)second <= 59u && (uint)millisecond <= 999u)
            try
            {
                // Local kind makes ToFileTimeUtc convert from local time, so the stored value is
                // always UTC file time.
                var kind = bUTC != 0 ? DateTimeKind.Utc : DateTimeKind.Local;
                var dateTime = new DateTime(year, month, day, hour, minute, second, millisecond, kind);
                num = (ulong)dateTime.ToFileTimeUtc();
            }
            catch (Exception objectValue)
            {
                Logger.Write(objectValue, 0, TraceEventType.Critical, "ManagedUtil");
                num = 0uL;
            }

        return num;
    }

    /// <summary>
    /// Recursion puts the later timestamp first so every path below sees a non-negative span;
    /// negating -2147483647 (the result clamped at int.MaxValue) gives int.MinValue to keep the
    /// clamped sign symmetric.
    /// </summary>
    internal static unsafe int TimestampDifference(ulong timestamp1, ulong timestamp2, short part, short cumulative,
        short* error)
    {
        if (timestamp1 != 0uL && timestamp2 != 0uL)
        {
            if (timestamp1 < timestamp2)
            {
                var num = -TimestampDifference(timestamp2, timestamp1, part, cumulative, error);
                int result;
                if (num != -2147483647)
                    result = num;
                else
                    result = int.MinValue;

                return result;
            }

            *error = 0;
            long num2 = 0;
            try
            {
                var dateTime = DateTime.FromFileTimeUtc((long)timestamp1);
                var dateTime2 = DateTime.FromFileTimeUtc((long)timestamp2);
                var timeSpan = dateTime.Subtract(dateTime2);
                long num6 = 0;
                long num3 = 0;
                long num4 = 0;
                switch (part)
                {
                    case 0:
                    case 1:
                    case 2:
                    {
                        // Whole-month count: months between the two year/month pairs, e.g.
                        // 2020-11-30 to 2021-02-05 gives (1*12 - 11) + 2 = 3 before the day
                        // adjustment.
                        var num5 = (dateTime.Year - dateTime2.Year) * 12 - dateTime2.Month;
                        num3 = dateTime.Month + num5;
                        // Same calendar month: a span from the 1st to the last day of that month
                        // counts as one month; otherwise the month count stays 0 and only days
                        // differ.
                        if (num3 == 0L)
                        {
                            long num7;
                            if (dateTime2.Day == 1)
                            {
                                if (dateTime.Day != DateTime.DaysInMonth(dateTime.Year, dateTime.Month))
                                    num7 = num3;
                                else
                                    num7 = 1L;

                                num3 = num7;
                            }

                            num4 = dateTime.Day - dateTime2.Day;
                        }
                        else if (dateTime2.Day > dateTime.Day)
                        {
                            num3 -= 1L;
                            var num8 = DateTime.DaysInMonth(dateTime2.Year, dateTime2.Month) - dateTime2.Day;
                            num4 = dateTime.Day + num8;
                        }
                        else
                        {
                            num4 = dateTime.Day - dateTime2.Day;
                        }

                        // Years are whole months divided by 12, truncated, so 23 months is 1 year.
                        num6 = num3 / 12;
                        break;
                    }
                }

                switch (part)
                {
                    case 0:
                        num2 = num6;
                        break;
                    case 1:
                        // Cumulative returns the full span in this unit; otherwise only the
                        // remainder after larger units (months within the year, hours within the
                        // day, and so on).
                        if (cumulative != 0)
                            num2 = num3;
                        else
                            num2 = num3 - num6 * 12;
                        break;
                    case 2:
                        if (cumulative != 0)
                            num2 = (long)timeSpan.TotalDays;
                        else
                            num2 = num4;
                        break;
                    case 3:
                        if (cumulative != 0)
                            num2 = (long)timeSpan.TotalHours;
                        else
                            num2 = timeSpan.Hours;
                        break;
                    case 4:
                        if (cumulative != 0)
                            num2 = (long)timeSpan.TotalMinutes;
                        else
                            num2 = timeSpan.Minutes;
                        break;
                    case 5:
                        if (cumulative != 0)
                            num2 = (long)timeSpan.TotalSeconds;
                        else
                            num2 = timeSpan.Seconds;
                        break;
                    case 6:
                        if (cumulative != 0)
                            num2 = (long)timeSpan.TotalMilliseconds;
                        else
                            num2 = timeSpan.Milliseconds;
                        break;
                    // Part outside 0..6 leaves the result 0 and flags error 274.
                    default:
                        *error = 274;
                        break;
                }
            }
            catch (Exception objectValue)
            {
                Logger.Write(objectValue, 0, TraceEventType.Critical, "ManagedUtil");
                *error = 274;
            }

            // Cumulative totals such as milliseconds over long spans can exceed int; clamp and
            // flag error 257 instead of wrapping.
            if (num2 > 2147483647L)
            {
                num2 = 2147483647L;
                *error = 257;
            }
            else if (num2 < -2147483648L)
            {
                num2 = -2147483648L;
                *error = 257;
            }

            return (int)num2;
        }

        *error = 274;
        return 0;
    }

    internal static unsafe ulong StrToTimestamp(sbyte* timestampStr, short format, short bUTC, short* error)
    {
        long num = 0;
        *error = 0;
        try
        {
            // Format 15 takes the string as a raw file-time integer; every other format value is
            // parsed as a date string in the current culture.
            if (format != 15)
            {
                var dateTime = DateTime.Parse(new string(timestampStr));
                if (bUTC != 0)
                    num = dateTime.ToFileTimeUtc();
                else
                    num = dateTime.ToFileTime();
            }
            else
            {
                num = Convert.ToInt64(new string(timestampStr));
            }
        }
        catch (Exception objectValue)
        {
            Logger.Write(objectValue, 0, TraceEventType.Critical, "ManagedUtil");
            *error = 274;
        }

        return (ulong)num;
    }
}
