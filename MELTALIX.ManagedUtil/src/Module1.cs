/*
 * Converts between 64-bit Windows file-time timestamps (100-nanosecond ticks since 1601 UTC) and
 * Unix seconds, calendar parts, formatted text and parsed text, and adds and subtracts such
 * timestamps; it also wraps credential permission checks and SecureString conversion. Every method
 * taking a timestamp treats zero as no value and returns a sentinel for it. Exceptions are caught,
 * logged as critical under "ManagedUtil", and turned into 0 or -1 instead of propagating. Part
 * codes 0 to 6 mean year, month, day, hour, minute, second and millisecond in TimestampAdd,
 * TimestampGetPart and TimestampDifference, and short flags count as true when nonzero.
 */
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
        // NetworkCredential serves only as a converter here: the empty user name is ignored and
        // the Password getter yields the secure contents as an ordinary managed string.
        return new NetworkCredential(string.Empty, value).Password;
    }

    internal static SecureString StringToSecureString(string value)
    {
        // The SecurePassword getter builds a new SecureString from the plain text, so the user
        // name again plays no part.
        return new NetworkCredential(string.Empty, value).SecurePassword;
    }

    internal static int CanCurrentUserReadServerCredential()
    {
        // The bool is returned as 1 or 0 so that callers get an integer flag.
        return ServerConfig.CanCurrentUserReadServerCredential() ? 1 : 0;
    }

    internal static int CanCurrentUserSetServerCredential()
    {
        return ServerConfig.CanCurrentUserSetServerCredential() ? 1 : 0;
    }

    internal static ulong TimestampCurrent()
    {
        try
        {
            // On failure 0 is returned, which callers cannot tell apart from the no-value
            // timestamp.
            return (ulong)DateTime.UtcNow.ToFileTimeUtc();
        }
        catch (Exception ex)
        {
            Logger.Write(ex, 0, TraceEventType.Critical, "ManagedUtil");
        }

        return 0uL;
    }

    internal static int TimestampToUnixTime(ulong timestamp, short bUtc)
    {
        if (timestamp == 0uL)
            return -1;

        try
        {
            var dateTime = DateTime.FromFileTimeUtc((long)timestamp);
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Only dateTime is shifted to local time, and Subtract ignores Kind, so the result
            // counts local wall-clock seconds since 1970; at UTC+2, 1970-01-01 00:00 UTC gives
            // 7200.
            if (bUtc == 0) dateTime = dateTime.ToLocalTime();

            var timeSpan = dateTime.Subtract(epoch);
            return (int)timeSpan.TotalSeconds;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, 0, TraceEventType.Critical, "ManagedUtil");
        }

        return -1;
    }

    internal static ulong UnixTimeToTimestamp(int unixTime, int millisecond, short bUtc)
    {
        try
        {
            // The sum is computed in double because unixTime * 1000 in int would overflow for any
            // time after early 1970, e.g. 1,700,000,000 s is 1.7e12 ms.
            var milliseconds = unixTime * 1000.0 + millisecond;
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var dateTime = epoch.AddMilliseconds(milliseconds);
            if (bUtc == 0)
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);

            return (ulong)dateTime.ToFileTimeUtc();
        }
        catch (Exception ex)
        {
            Logger.Write(ex, 0, TraceEventType.Critical, "ManagedUtil");
        }

        return 0uL;
    }

    internal static ulong TimestampAdd(ulong timestamp, int offset, short part)
    {
        if (timestamp == 0uL)
            return 0uL;

        try
        {
            // The arithmetic runs on the UTC value, and AddMonths and AddYears clamp the day, so
            // January 31 plus one month lands on the last day of February.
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
                    // Seconds are scaled to milliseconds in double, so large offsets do not
                    // overflow int.
                    dateTime = dateTime.AddMilliseconds(offset * 1000.0);
                    break;
                case 6:
                    dateTime = dateTime.AddMilliseconds(offset);
                    break;
                default:
                    // An unknown part returns 0 without logging anything.
                    return 0uL;
            }

            return (ulong)dateTime.ToFileTimeUtc();
        }
        catch (Exception ex)
        {
            Logger.Write(ex, 0, TraceEventType.Critical, "ManagedUtil");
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

            // The format text is read from a null-terminated byte pointer, and
            // MarshalStringToUnMan's result is passed back unchanged.
            return MarshalStringToUnMan(dateTime.ToString(new string(format)), pStrBuf, nBufSize);
        }
        catch (Exception ex)
        {
            Logger.Write(ex, 0, TraceEventType.Critical, "ManagedUtil");
        }

        return 0;
    }

    internal static int TimestampGetPart(ulong timestamp, short part, short bUTC)
    {
        if (timestamp == 0uL)
            return -1;

        var value = -1;
        try
        {
            var dateTime = DateTime.FromFileTimeUtc((long)timestamp);
            if (bUTC == 0) dateTime = dateTime.ToLocalTime();

            // Part 7 is milliseconds since midnight, so 01:00:00.500 gives 3,600,500; an unknown
            // part leaves value at -1.
            switch (part)
            {
                case 0:
                    value = dateTime.Year;
                    break;
                case 1:
                    value = dateTime.Month;
                    break;
                case 2:
                    value = dateTime.Day;
                    break;
                case 3:
                    value = dateTime.Hour;
                    break;
                case 4:
                    value = dateTime.Minute;
                    break;
                case 5:
                    value = dateTime.Second;
                    break;
                case 6:
                    value = dateTime.Millisecond;
                    break;
                case 7:
                    value = (int)dateTime.TimeOfDay.TotalMilliseconds;
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Write(ex, 0, TraceEventType.Critical, "ManagedUtil");
        }

        return value;
    }

    internal static ulong TimestampCreate(int year, int month, int day, int hour, int minute, int second,
        int millisecond, short bUTC)
    {
        ulong timestamp = 0L;
        // Casting to uint makes each test check both bounds at once, because a negative value
        // wraps to a huge number; year - 1 <= 9998 means 1 to 9999. The day is only limited to 31,
        // so February 30 passes here, makes the DateTime constructor throw, and ends in the catch.
        if ((uint)(year - 1) <= 9998u && (uint)(month - 1) <= 11u && (uint)(day - 1) <= 30u && (uint)hour <= 23u && (uint)minute <= 59u &&
            (uint)second <= 59u && (uint)millisecond <= 999u)
            try
            {
                // Local kind makes ToFileTimeUtc shift the given wall-clock time to UTC before
                // encoding it.
                var kind = bUTC != 0 ? DateTimeKind.Utc : DateTimeKind.Local;
                var dateTime = new DateTime(year, month, day, hour, minute, second, millisecond, kind);
                timestamp = (ulong)dateTime.ToFileTimeUtc();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, 0, TraceEventType.Critical, "ManagedUtil");
                // Inputs outside the ranges also leave 0, but without a log entry.
                timestamp = 0uL;
            }

        return timestamp;
    }

    internal static unsafe int TimestampDifference(ulong timestamp1, ulong timestamp2, short part, short cumulative,
        short* error)
    {
        if (timestamp1 != 0uL && timestamp2 != 0uL)
        {
            if (timestamp1 < timestamp2)
            {
                // An earlier first argument is handled by swapping the arguments and negating the
                // result. A recursive result clamped to int.MaxValue negates to -2147483647, which
                // is mapped to int.MinValue so that clamping in either direction ends at a limit.
                var difference = -TimestampDifference(timestamp2, timestamp1, part, cumulative, error);
                int result;
                if (difference != -int.MaxValue)
                    result = difference;
                else
                    result = int.MinValue;

                return result;
            }

            *error = 0;
            // Value stays 0 whenever the part is unknown or an exception occurs, so those cases
            // return 0 along with error 274.
            long value = 0;
            try
            {
                var dateTime1 = DateTime.FromFileTimeUtc((long)timestamp1);
                var dateTime2 = DateTime.FromFileTimeUtc((long)timestamp2);
                var timeSpan = dateTime1.Subtract(dateTime2);
                long years = 0;
                long months = 0;
                long days = 0;
                switch (part)
                {
                    case 0:
                    case 1:
                    case 2:
                    {
                        // This is the calendar month difference ignoring days: 2024-03-10 minus
                        // 2023-11-20 gives 3 + 12 - 11 = 4. Because 20 > 10, it then drops to 3
                        // months, with days = 10 + (30 - 20) = 20 using November's length.
                        months = dateTime1.Month + ((dateTime1.Year - dateTime2.Year) * 12 - dateTime2.Month);
                        if (months == 0L)
                        {
                            // Within one month, a span from the 1st to the month's last day counts
                            // as one whole month, e.g. 2024-02-01 to 2024-02-29 gives 1 month and
                            // 28 days.
                            if (dateTime2.Day == 1)
                            {
                                if (dateTime1.Day == DateTime.DaysInMonth(dateTime1.Year, dateTime1.Month))
                                    months = 1L;
                            }

                            days = dateTime1.Day - dateTime2.Day;
                        }
                        else if (dateTime2.Day > dateTime1.Day)
                        {
                            months -= 1L;
                            days = dateTime1.Day + (DateTime.DaysInMonth(dateTime2.Year, dateTime2.Month) - dateTime2.Day);
                        }
                        else
                        {
                            days = dateTime1.Day - dateTime2.Day;
                        }

                        // Integer division truncates, so 14 months make 1 year.
                        years = months / 12;
                        break;
                    }
                }

                switch (part)
                {
                    case 0:
                        value = years;
                        break;
                    case 1:
                        // The non-cumulative month is what remains after whole years, so 14 months
                        // give 2.
                        if (cumulative != 0)
                            value = months;
                        else
                            value = months - years * 12;
                        break;
                    case 2:
                        if (cumulative != 0)
                            value = (long)timeSpan.TotalDays;
                        else
                            value = days;
                        break;
                    case 3:
                        // The cumulative form truncates the TimeSpan total, while the other form
                        // takes the TimeSpan component, which is 0 to 23 for hours.
                        if (cumulative != 0)
                            value = (long)timeSpan.TotalHours;
                        else
                            value = timeSpan.Hours;
                        break;
                    case 4:
                        if (cumulative != 0)
                            value = (long)timeSpan.TotalMinutes;
                        else
                            value = timeSpan.Minutes;
                        break;
                    case 5:
                        if (cumulative != 0)
                            value = (long)timeSpan.TotalSeconds;
                        else
                            value = timeSpan.Seconds;
                        break;
                    case 6:
                        if (cumulative != 0)
                            value = (long)timeSpan.TotalMilliseconds;
                        else
                            value = timeSpan.Milliseconds;
                        break;
                    default:
                        *error = 274;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, 0, TraceEventType.Critical, "ManagedUtil");
                *error = 274;
            }

            // Cumulative milliseconds pass int.MaxValue after about 24.86 days, so longer spans
            // are clamped and flagged with 257.
            if (value > int.MaxValue)
            {
                value = int.MaxValue;
                *error = 257;
            }
            else if (value < int.MinValue)
            {
                value = int.MinValue;
                *error = 257;
            }

            return (int)value;
        }

        *error = 274;
        return 0;
    }

    internal static unsafe ulong StrToTimestamp(sbyte* timestampStr, short format, short bUTC, short* error)
    {
        long fileTime = 0;
        *error = 0;
        try
        {
            // Format 15 reads the text as a raw file-time integer; any other format value parses
            // it with DateTime.Parse and the current culture.
            if (format != 15)
            {
                var dateTime = DateTime.Parse(new string(timestampStr));
                // A nonzero bUTC reads a parsed time that has no zone as UTC; zero reads it as
                // local time and converts it to UTC.
                if (bUTC != 0)
                    fileTime = dateTime.ToFileTimeUtc();
                else
                    fileTime = dateTime.ToFileTime();
            }
            else
            {
                fileTime = Convert.ToInt64(new string(timestampStr));
            }
        }
        catch (Exception ex)
        {
            Logger.Write(ex, 0, TraceEventType.Critical, "ManagedUtil");
            *error = 274;
        }

        // After a failed parse, fileTime is still 0, so 0 comes back together with error 274.
        return (ulong)fileTime;
    }
}
