/*
 * Turns fields of an alarm record into text in a caller-supplied native buffer of a given width,
 * and provides record query and command entry points that forward to other alarm routines. Most
 * field getters share one shape: they read a value from AlarmData and pass it, with the buffer,
 * width and locale, to GetFieldAsFormattedString or one of the Fmt*ToStr helpers, then return that
 * helper's short result. The event-field wrappers instead take a raw alarm pointer and pick a
 * fixed group and entry for AlarmRecGetEventField. Bit tests on state words produce a state number
 * and the display-font arguments. Small helpers size native allocations and turn stored GCHandle
 * values back into managed objects.
 */
using System;
using System.Runtime.InteropServices;
using JaldeMex.AlmCommon;

internal partial class Module1
{
    /// <summary>
    /// Returns an alarm custom field.
    /// </summary>
    internal static unsafe short bdd(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Reads custom slot 7 of the record. The short that GetFieldAsFormattedString returns is
        // passed straight back. The last two flags, false then true, are the pair most getters in
        // this file use.
        return GetFieldAsFormattedString(data.Custom(7), (sbyte*)bufferPtr, width, localeId, false, true);
    }

    /// <summary>
    /// Fetch the alarm help file.
    /// </summary>
    internal static unsafe short bdn(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Help, (sbyte*)bufferPtr, width, localeId, false, true);
    }

    /// <summary>
    /// Returns the paging group.
    /// </summary>
    internal static unsafe short bdp(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.PagingGroup, (sbyte*)bufferPtr, width, localeId, false, true);
    }

    /// <summary>
    /// Reports the alarm's delta time through pDeltaTimeMs and returns whether a value was
    /// produced. The output is set to -1 first, so a false return with a valid pointer still leaves
    /// -1 there.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool bef(AlarmData data, long* pDeltaTimeMs)
    {
        // A null output pointer returns false before anything is written.
        if (pDeltaTimeMs == null)
        {
            return false;
        }

        *pDeltaTimeMs = -1;
        bool result = false;

        // An alarm with a positive OffTime uses the stored DeltaTime as it is. This branch wins
        // even when the alarm is also active.
        if (data.OffTime > 0)
        {
            result = true;
            *pDeltaTimeMs = data.DeltaTime;
        }
        else if (data.Active && (AlarmDeltaTimeUpdate != 0))
        {
            // Reached only for an active alarm when AlarmDeltaTimeUpdate is nonzero. The value is
            // KerTimeCount() minus ActiveTime, scaled by 1000, so a count of 1000 against an
            // ActiveTime of 990 yields 10000. If OffTime is zero and either condition fails, the
            // result stays false and the output stays -1.
            result = true;
            *pDeltaTimeMs = (uint)((((int) KerTimeCount()) - (int)data.ActiveTime) * 1000);
        }

        return result;
    }

    /// <summary>
    /// Fetches the chosen alarms digital state name.
    /// </summary>
    internal static unsafe short beq(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Unlike most getters here, a null record or a null State returns 0 without touching the
        // buffer.
        if ((data != null) && (data.State != null))
        {
            return GetFieldAsFormattedString(data.State, (sbyte*)bufferPtr, width, localeId, false, true);
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Fetches the chosen alarms HW or SW state.
    /// </summary>
    internal static unsafe short ber(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // SumState goes through the general field formatter like the other text fields, not
        // through a numeric formatter.
        return GetFieldAsFormattedString(data.SumState, (sbyte*)bufferPtr, width, localeId, false, true);
    }

    /// <summary>
    /// Writes nLogState as a number. The first byte is zeroed before formatting, so the buffer
    /// starts as an empty string. localeId is not used.
    /// </summary>
    internal static unsafe short bes(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        *(sbyte*)bufferPtr = 0;
        return FmtIntToStr(data.nLogState, (sbyte*)bufferPtr, width);
    }

    /// <summary>
    /// Reduces nLogState to a state number from 0 to 4 using five bits. Bit 9 alone gives 4.
    /// Otherwise bit 8 is the on flag and a second flag, by, picks the pair: by and on give 1, by
    /// alone gives 3, on alone gives 2, and neither gives 0. Example: nLogState 261 (256 + 5) has
    /// bit 10 clear and nonzero low bits, so by is true. Bit 9 is clear and bit 8 is set, so the
    /// result is 1.
    /// </summary>
    internal static unsafe short bet(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        *(sbyte*)bufferPtr = 0;
        int localStateValue;
        bool on;
        bool by;

        // When bit 10 is set, bit 11 supplies the by flag directly. Otherwise by is true exactly
        // when any of the four low bits is set.
        if ((data.nLogState & 1024) != 0)
        {
            by =0 != ((data.nLogState & 2048) >> 11);
        }
        else
        {
            on = (data.nLogState & 15) != 0;
            by = 0 != (on ? 1 : 0);
        }

        // Bit 9 overrides everything else, including the by flag worked out above.
        if (0 != ((data.nLogState & 512) >> 9))
        {
            localStateValue = 4;
        }
        else
        {
            // Any on value from the else branch above is replaced here, so only bit 8 decides the
            // final on flag.
            on = 0 != ((data.nLogState & 256) >> 8);

            if (by)
            {
                localStateValue = on ? 1 : 3;
            }
            else
            {
                localStateValue = on ? 2 : 0;
            }
        }

        return FmtIntToStr(localStateValue, (sbyte*)bufferPtr, width);
    }

    /// <summary>
    /// nQuality is cast to int and written as a number after the buffer is emptied.
    /// </summary>
    internal static unsafe short beu(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        *(sbyte*)bufferPtr = 0;
        return FmtIntToStr((int)data.nQuality, (sbyte*)bufferPtr, width);
    }

    /// <summary>
    /// Unlike nQuality, TimestampQuality goes through the general field formatter with the locale
    /// rather than through a numeric formatter.
    /// </summary>
    internal static unsafe short bev(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.TimestampQuality, (sbyte*)bufferPtr, width, localeId, false, true);
    }

    /// <summary>
    /// AcqError is written with the short formatter after the buffer is emptied.
    /// </summary>
    internal static unsafe short bew(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        *(sbyte*)bufferPtr = 0;
        return FmtShortToStr(data.AcqError, (sbyte*)bufferPtr, width);
    }

    /// <summary>
    /// Fetch the old state description for the given alarm.
    /// </summary>
    internal static unsafe short bey(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        *(sbyte*)bufferPtr = 0;

        // Only MultiStateDigitalAlarmData carries OldStateDesc. Any other alarm type keeps the
        // empty string written above and returns 0.
        if (data is MultiStateDigitalAlarmData)
        {
            return GetFieldAsFormattedString((data as MultiStateDigitalAlarmData).OldStateDesc, (sbyte*)bufferPtr, width, localeId, false, true);
        }

        return 0;
    }

    /// <summary>
    /// Returns the suppression alarm group of the given alarm, or 0 for
    /// other alarm types.
    /// </summary>
    internal static unsafe short bfa(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        *(sbyte*)bufferPtr = 0;

        // Non-multistate alarms keep the empty string and return 0. The group is written as an
        // unsigned short.
        if (data is MultiStateDigitalAlarmData)
        {
            return FmtUShortToStr((data as MultiStateDigitalAlarmData).SuppressionGroup, (sbyte*)bufferPtr, width);
        }

        return 0;
    }

    /// <summary>
    /// Fetches the suppression alarm level for the given alarm.
    /// </summary>
    internal static unsafe short bfb(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Unlike bfa, the buffer is not emptied first. For other alarm types it keeps whatever the
        // caller put there, and 0 is returned.
        if (data is MultiStateDigitalAlarmData)
        {
            return FmtByteToStr((data as MultiStateDigitalAlarmData).SuppressionLevel, (sbyte*)bufferPtr, width);
        }

        return 0;
    }

    /// <summary>
    /// Fetch the userfullname for the current alarm, if 'username' and 'userfullname'
    /// are the same then try to look up the full name of userfullname and replace it
    /// with that result.
    /// </summary>
    internal static unsafe short bfc(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // The comparison ignores case, so "Op1" and "OP1" count as equal and take the lookup path.
        if (string.Compare(data.sUserName, data.sUserFullName, true) == 0)
        {
            sbyte* temp;
            short result = GetFieldAsFormattedString(data.sUserName, (sbyte*)bufferPtr, width, localeId, false, true);
            // The lookup reads the user name already written into the buffer, so GetFieldAsFormattedString must run
            // first.
            temp = FindUserFullNameFromUserName((sbyte*)bufferPtr);

            // A returned pointer equal to the buffer means the lookup gave nothing else. In that
            // case the user name already written is kept, along with the first formatter's result.
            // Any other pointer is copied into the buffer up to width, and that copy's result is
            // returned.
            if (temp != (sbyte*)bufferPtr)
            {
                return FmtStrToStr(temp, (sbyte*)bufferPtr, width);
            }

            return result;
        }

        // When the names differ, the stored full name is formatted as it is, with no lookup.
        return GetFieldAsFormattedString(data.sUserFullName, (sbyte*)bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short bfd(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // bfd and bfe differ only in the last GetFieldAsFormattedString flag.
        return GetFieldAsFormattedString(data.sDesc, (sbyte*)bufferPtr, width, localeId, true, false);
    }

    internal static unsafe short bfe(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.sDesc, (sbyte*)bufferPtr, width, localeId, true, true);
    }

    /// <summary>
    /// The native comment uses the same flag pair as bfd: true, then false.
    /// </summary>
    internal static unsafe short bff(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.sNativeComment, (sbyte*)bufferPtr, width, localeId, true, false);
    }

    /// <summary>
    /// Returns the Disable Comment.
    /// </summary>
    internal static unsafe short bfq(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.DisableComment, (sbyte*)bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short bft(void* pAlarmPtr, void* bufferPtr, short width)
    {
        // The second argument to AlarmRecGetEventField picks one of four groups (0 to 3) and the third picks one of
        // eight entries (0 to 7). Each wrapper fixes one of the 32 pairs.
        return AlarmRecGetEventField(pAlarmPtr, 0, 0, bufferPtr, width);
    }
    internal static unsafe short bfu(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 0, 1, bufferPtr, width);
    }
    internal static unsafe short bfv(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 0, 2, bufferPtr, width);
    }
    internal static unsafe short bfw(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 0, 3, bufferPtr, width);
    }
    internal static unsafe short bfx(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 0, 4, bufferPtr, width);
    }
    internal static unsafe short bfy(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 0, 5, bufferPtr, width);
    }
    internal static unsafe short bfz(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 0, 6, bufferPtr, width);
    }
    internal static unsafe short bga(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 0, 7, bufferPtr, width);
    }
    /// <summary>
    /// Group 1 starts here: bgb through bgi pass entries 0 to 7.
    /// </summary>
    internal static unsafe short bgb(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 1, 0, bufferPtr, width);
    }
    internal static unsafe short bgc(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 1, 1, bufferPtr, width);
    }
    internal static unsafe short bgd(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 1, 2, bufferPtr, width);
    }
    internal static unsafe short bge(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 1, 3, bufferPtr, width);
    }
    internal static unsafe short bgf(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 1, 4, bufferPtr, width);
    }
    internal static unsafe short bgg(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 1, 5, bufferPtr, width);
    }
    internal static unsafe short bgh(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 1, 6, bufferPtr, width);
    }
    internal static unsafe short bgi(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 1, 7, bufferPtr, width);
    }
    /// <summary>
    /// Group 2: bgj through bgq pass entries 0 to 7.
    /// </summary>
    internal static unsafe short bgj(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 2, 0, bufferPtr, width);
    }
    internal static unsafe short bgk(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 2, 1, bufferPtr, width);
    }
    internal static unsafe short bgl(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 2, 2, bufferPtr, width);
    }
    internal static unsafe short bgm(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 2, 3, bufferPtr, width);
    }
    internal static unsafe short bgn(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 2, 4, bufferPtr, width);
    }
    internal static unsafe short bgo(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 2, 5, bufferPtr, width);
    }
    internal static unsafe short bgp(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 2, 6, bufferPtr, width);
    }
    internal static unsafe short bgq(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 2, 7, bufferPtr, width);
    }
    /// <summary>
    /// Group 3: bgr through bgy pass entries 0 to 7, which completes the 32 pairs.
    /// </summary>
    internal static unsafe short bgr(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 3, 0, bufferPtr, width);
    }
    internal static unsafe short bgs(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 3, 1, bufferPtr, width);
    }
    internal static unsafe short bgt(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 3, 2, bufferPtr, width);
    }
    internal static unsafe short bgu(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 3, 3, bufferPtr, width);
    }
    internal static unsafe short bgv(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 3, 4, bufferPtr, width);
    }
    internal static unsafe short bgw(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 3, 5, bufferPtr, width);
    }
    internal static unsafe short bgx(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 3, 6, bufferPtr, width);
    }
    internal static unsafe short bgy(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return AlarmRecGetEventField(pAlarmPtr, 3, 7, bufferPtr, width);
    }

    /// <summary>
    /// Fetches the response number of the given alarm.
    /// </summary>
    internal static unsafe short bgz(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // The response number is written as an unsigned short. localeId is not used.
        return FmtUShortToStr(data.ResponseNum, (sbyte*)bufferPtr, width);
    }
    /// <summary>
    /// Fetches the given alarms first cause.
    /// </summary>
    internal static unsafe short bha(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Cause(0), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    /// <summary>
    /// Fetches the given alarms second cause.
    /// </summary>
    internal static unsafe short bhb(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Cause(1), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    /// <summary>
    /// Fetches the given alarms third cause.
    /// </summary>
    internal static unsafe short bhc(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Cause(2), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    /// <summary>
    /// Fetches the given alarms fourth cause.
    /// </summary>
    internal static unsafe short bhd(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Cause(3), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    /// <summary>
    /// Fetches the given alarms fifth cause.
    /// </summary>
    internal static unsafe short bhe(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Cause(4), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    /// <summary>
    /// Fetches the given alarms sixth cause.
    /// </summary>
    internal static unsafe short bhf(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Cause(5), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    /// <summary>
    /// Fetches the given alarms seventh cause.
    /// </summary>
    internal static unsafe short bhg(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Cause(6), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    /// <summary>
    /// Fetches the given alarms eighth cause.
    /// </summary>
    internal static unsafe short bhh(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Cause(7), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    /// <summary>
    /// bhi through bhp read Response slots 0 to 7 with the same formatter flags as the cause
    /// getters above. Each wrapper's slot is its position in the run.
    /// </summary>
    internal static unsafe short bhi(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Response(0), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhj(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Response(1), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhk(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Response(2), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhl(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Response(3), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhm(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Response(4), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhn(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Response(5), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bho(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Response(6), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhp(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Response(7), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    /// <summary>
    /// bhq through bhx do the same for RespTime slots 0 to 7. They format through
    /// GetFieldAsFormattedString rather than a numeric formatter.
    /// </summary>
    internal static unsafe short bhq(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.RespTime(0), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhr(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.RespTime(1), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhs(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.RespTime(2), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bht(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.RespTime(3), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhu(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.RespTime(4), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhv(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.RespTime(5), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhw(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.RespTime(6), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhx(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.RespTime(7), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    /// <summary>
    /// bhy through bif cover Consequence slots 0 to 7, the last of the four eight-slot runs.
    /// </summary>
    internal static unsafe short bhy(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Consequence(0), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bhz(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Consequence(1), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bia(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Consequence(2), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bib(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Consequence(3), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bic(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Consequence(4), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bid(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Consequence(5), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bie(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Consequence(6), (sbyte*)bufferPtr, width, localeId, false, true);
    }
    internal static unsafe short bif(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Consequence(7), (sbyte*)bufferPtr, width, localeId, false, true);
    }

    /// <summary>
    /// Dereference a data handle and cast it to AlarmData.
    /// Throws an InvalidCastException if the reference does not point to Alarm Data.
    /// </summary>
    /// <param name="cyref">Alarm values wrapped with a handle.</param>
    /// <returns>The Alarm Data.</returns>
    [System.Security.SecuritySafeCritical]
    internal static unsafe AlarmData bii(cy* cyref)
    {
        // The first pointer-sized value at cyref is read as a GCHandle. Converting it back and
        // reading Target does not free the handle, so it stays allocated for its owner to release.
        return (AlarmData)((GCHandle)(*((IntPtr*)cyref))).Target;
    }

    /// <summary>
    /// The same address is passed to bke as both pointer types, with no offset between them.
    /// </summary>
    internal static unsafe void bir(std.dg* utility) => bke((std.dq*)utility, (std.dr*)utility);

    internal static unsafe void bju(std.dm* @this) => bjz(@this);

    /// <summary>
    /// Returns native storage for _Count elements of 48 bytes each. The limit is the largest count
    /// whose product with 48 fits in 64 bits: 384307168202282325 × 48 = 18446744073709551600. The
    /// check runs before the multiply.
    /// </summary>
    internal static unsafe std.dt* bka(std.ds* _Al, ulong _Count)
    {
        if (_Count > 384307168202282325ul)
        {
            arr();
        }
        ulong _Bytes = _Count * 48ul;
        // Sizes of 4096 bytes or more go to aua, zero bytes give null, and anything in between
        // goes to @new. For example, 100 elements are 4800 bytes and use aua, while 10 elements
        // are 480 bytes and use @new.
        void* result = (_Bytes >= 4096ul) ? aua(_Bytes) : ((_Bytes == 0ul) ? null : @new(_Bytes));
        return (std.dt*)result;
    }
    /// <summary>
    /// Same sizing scheme for 72-byte elements. 256204778801521550 × 72 = 18446744073709551600, the
    /// largest product that fits in 64 bits.
    /// </summary>
    internal static unsafe std.dp* bkm(std.dr* _Al, ulong _Count)
    {
        if (_Count > 256204778801521550ul)
        {
            arr();
        }
        ulong _Bytes = _Count * 72ul;
        void* result = (_Bytes >= 4096ul) ? aua(_Bytes) : ((_Bytes == 0ul) ? null : @new(_Bytes));
        return (std.dp*)result;
    }
    internal static unsafe void bkn(std.dz* utility) => bkp((std.dy*)utility);
    internal static unsafe void bkx(std.ed* _Vec)
    {
        // The first eight bytes of _Vec are read as the size. bjx is called only when that size is
        // nonzero, so an empty one makes no call.
        ulong _Size = (ulong)(*(long*)_Vec);
        if (_Size != 0)
        {
            bjx(_Size);
        }
    }

    internal static void blc() { }

    /// <summary>
    /// Derives three values from State and passes them to ble: 1 when bit 9 or bit 15 is set, the
    /// low six bits, and 1 when bit 8 is clear. bSoe passes through unchanged.
    /// </summary>
    internal static unsafe short bld(CATEGORY* pCategory, short State, byte bSoe)
    {
        // With bit 10 set, the low six bits are overwritten: 1 when bit 11 is set, 0 otherwise.
        // Example: State 3077 (0x0C05) has bits 10 and 11 set, so it becomes 0x0C01, and ble
        // receives 0, 1, 1.
        if ((State & 1024) != 0)
        {
            State = ((State & 2048) != 0) ? (short)((State & ~63) | 1) : (short)(State & ~63);
        }

        // State is a short, so bit 15 is its sign bit. Any negative State therefore gives 1 for
        // the first value.
        return ble(pCategory, (byte)(((State & 512) != 0 || (State & 32768) != 0) ? 1 : 0), (byte)(State & 63), (byte)(~(State >> 8) & 1), bSoe);
    }
    /// <summary>
    /// The display font is looked up with bSoe 0.
    /// </summary>
    internal static unsafe short AlarmGetDspFont(CATEGORY* pCategory, short State)
    {
        return bld(pCategory, State, 0);
    }
    /// <summary>
    /// Each of the three openers looks up nCategory in hCategory. They return -1 when no category
    /// is found, otherwise that category's matching format.
    /// </summary>
    internal static unsafe short FmtOpenAlarmDsp(short nCategory)
    {
        CATEGORY* pCategory = FindCategory(hCategory, nCategory);
        return (pCategory != null) ? CategoryGetDspFormat(pCategory) : (short)-1;
    }
    internal static unsafe short FmtOpenAlarmSum(short nCategory)
    {
        CATEGORY* pCategory = FindCategory(hCategory, nCategory);
        return (pCategory != null) ? CategoryGetSumFormat(pCategory) : (short)-1;
    }
    internal static unsafe short FmtOpenAlarmSOE(short nCategory)
    {
        CATEGORY* pCategory = FindCategory(hCategory, nCategory);
        return (pCategory != null) ? CategoryGetSOEFormat(pCategory) : (short)-1;
    }
    /// <summary>
    /// Sends nMessage to the categories and hard alarms listed in group hGroup. An empty group
    /// returns 0 with no call. Only messages 33, 34, 35 and 56 are passed on; any other gives 274.
    /// </summary>
    internal static unsafe short AlmQueryCatMsg(short hCluster, short hGroup, short nMessage, int arg1, sbyte* arg2)
    {
        short result = 0;
        byte hasHardAlarms = 0;
        byte hasCategories = 0;
        string name = new string(ClusterGetName(hCluster));
        int member;
        var list = new System.Collections.Generic.List<int>();
        if ((member = GrpFirst(hGroup)) == -1)
        {
            return result;
        }

        // Member 255 marks hard alarms, and every other member marks categories. Member 0 sets the
        // category mark without being added to the list, so a group holding only 0 calls
        // AlarmCategoryMsg with an empty list.
        do
        {
            if (member == 255)
            {
                hasHardAlarms = 1;
            }
            else
            {
                hasCategories = 1;
                if (member != 0)
                {
                    list.Add(member);
                }
            }

            // GrpNext's result is narrowed to short before the -1 test.
            member = (short)GrpNext(hGroup);
        }
        while (member != -1);

        // Example: members 3 and 255 with message 33 send [3] to AlarmCategoryMsg. The hard-alarm
        // message is then sent only if that call returned 0.
        if (hasCategories != 0)
        {
            switch (nMessage)
            {
                case 33:
                case 34:
                case 35:
                case 56:
                    result = AlarmCategoryMsg(nMessage, name, list, arg1, arg2);
                    break;
                default:
                    result = 274;
                    break;
            }
        }

        if (hasHardAlarms != 0)
        {
            switch (nMessage)
            {
                case 33:
                case 34:
                case 35:
                case 56:
                    {
                        // The hard-alarm message is skipped when the category call returned
                        // nonzero or AlarmHardDisableFlag is set. The return value is not changed
                        // here, so the category result stands.
                        if (result == 0 && AlarmHardDisableFlag == 0)
                        {
                            AlmHardMsg(nMessage);
                        }

                        break;
                    }
                default:
                    {
                        result = 274;
                        break;
                    }
            }
        }

        return result;
    }
    /// <summary>
    /// Sends nMessage for a list of priorities. hGroup 0 gives an empty list, and a hGroup that
    /// GrpValid accepts is expanded to its members. Any other nonzero value is taken as a single
    /// priority, so an hGroup of 5 that is not a group yields [5].
    /// </summary>
    internal static unsafe short AlmQueryPriMsg(short hCluster, short hGroup, short nMessage, int arg1, sbyte* arg2)
    {
        string name = new string(ClusterGetName(hCluster));
        var list = new System.Collections.Generic.List<int>();
        if (hGroup != 0)
        {
            if (GrpValid(hGroup) != 0)
            {
                int priority;
                if ((priority = GrpFirst(hGroup)) != -1)
                {
                    do
                    {
                        list.Add(priority);
                    }
                    while ((priority = GrpNext(hGroup)) != -1);
                }
            }
            else
            {
                list.Add(hGroup);
            }
        }

        // Unsupported messages return 274 without calling AlarmPriorityMsg, although the list has
        // already been built.
        switch (nMessage)
        {
            case 33:
            case 34:
            case 35:
            case 56:
                return AlarmPriorityMsg(nMessage, name, list, arg1, arg2);
            default:
                return 274;
        }
    }
    /// <summary>
    /// The first-record query is the next-record query started from record -1.
    /// </summary>
    internal static unsafe int UsrAlarmQueryFirstRec(short hGroup, short type, short hArea, short nQuery, sbyte* sCluster)
    {
        short nGrp;
        int nHnd;
        // A nonzero nQuery passes hGroup as a handle with group 0. A zero nQuery passes it as a
        // group with handle 0.
        if (nQuery != 0)
        {
            nGrp = 0;
            nHnd = hGroup;
        }
        else
        {
            nGrp = (short)hGroup;
            nHnd = 0;
        }

        return AlarmFindNextRecQuery(-1, nGrp, (short)nHnd, hArea, type, sCluster);
    }
    /// <summary>
    /// Uses the same argument mapping as the first-record query, but continues from rec.
    /// </summary>
    internal static unsafe int UsrAlarmQueryNextRec(int rec, short hGroup, short type, short hArea, short nQuery, sbyte* sCluster)
    {
        short nGrp;
        int nHnd;
        if (nQuery != 0)
        {
            nGrp = 0;
            nHnd = hGroup;
        }
        else
        {
            nGrp = (short)hGroup;
            nHnd = 0;
        }

        return AlarmFindNextRecQuery(rec, nGrp, (short)nHnd, hArea, type, sCluster);
    }
    /// <summary>
    /// The ack and clear commands pass 0 for both extra arguments. Enable passes acknowledgeMode as
    /// the first of them.
    /// </summary>
    internal static unsafe short UsrAlarmAckRec(int rec, sbyte* cluster)
    {
        return AlarmCommandRec(AlarmCommandEnum.COMMAND_ACK_REC, rec, cluster, 0, 0);
    }
    internal static unsafe short UsrAlarmEnableRec(int rec, sbyte* cluster, short acknowledgeMode)
    {
        return AlarmCommandRec(AlarmCommandEnum.COMMAND_ENABLE_REC, rec, cluster, acknowledgeMode, 0);
    }
    internal static unsafe short UsrAlarmClearRec(int rec, sbyte* sCluster)
    {
        return AlarmCommandRec(AlarmCommandEnum.COMMAND_CLEAR_REC, rec, sCluster, 0, 0);
    }
    internal static unsafe int UsrAlarmFindNextRec(int rec, sbyte* sTag, sbyte* sName, sbyte* sDesc, sbyte* sCluster)
    {
        return AlarmFindNextRecByTag(rec, sTag, sName, sDesc, sCluster);
    }
    /// <summary>
    /// Checks run in order: a view-only client gives 514, a view-only client licence gives 317, and
    /// only then are the alarm flags and Type tested.
    /// </summary>
    internal static unsafe short UsrAlarmSetThresholdRec(int rec, short Type, sbyte* Value, sbyte* Cluster)
    {
        short result;
        if (ClientGetViewOnly() != 0)
        {
            result = 514;
        }
        else if (bViewOnlyClientLic != 0)
        {
            result = 317;
        }
        else
        {
            // Type is compared as an unsigned short, so a negative Type such as -1 becomes 65535
            // and is rejected with 274, as are values above 6. On success the adaptor's result is
            // returned directly.
            if (AlarmDisableFlag == 0 && nAlarmSupport != 0 && (ushort)Type <= 6u)
            {
                var data = new JaldeMex.Alarm.Client.Adaptor.SetThresholdRecVars(new string(Value), Type, CodeCurrHnd());
                return AlarmGetTagByRecordNumber(data, rec, Cluster);
            }

            result = 274;
        }

        return result;
    }
    /// <summary>
    /// Always returns -1, and failures are reported only through UsrErrTrap. Unlike the threshold
    /// setter, this requires AlarmDisableFlag not to equal 1 rather than to equal 0, and it limits
    /// Type to 0 to 5.
    /// </summary>
    internal static unsafe int UsrAlarmGetDelayRec(int rec, short Type, sbyte* sCluster)
    {
        if (AlarmDisableFlag != 1 && nAlarmSupport != 0 && (ushort)Type <= 5u)
        {
            var data = new JaldeMex.Alarm.Client.Adaptor.GetDelayRecVars(Type, CodeCurrHnd());
            var result = AlarmGetTagByRecordNumber(data, rec, sCluster);
            if (result != 0)
            {
                UsrErrTrap(result, 0);
            }
        }
        else
        {
            UsrErrTrap(274, 0);
        }

        return -1;
    }
    /// <summary>
    /// Always returns 0.0, with failures going to UsrErrTrap. Type is not range-checked here.
    /// </summary>
    internal static unsafe double UsrAlarmGetThresholdRec(int rec, short Type, sbyte* sCluster)
    {
        if (AlarmDisableFlag == 0 && nAlarmSupport != 0)
        {
            var data = new JaldeMex.Alarm.Client.Adaptor.GetThresholdRecVars(Type, CodeCurrHnd());
            var result = AlarmGetTagByRecordNumber(data, rec, sCluster);
            if (result != 0)
            {
                UsrErrTrap(result, 0);
            }
        }
        else
        {
            UsrErrTrap(274, 0);
        }

        return 0.0;
    }
    /// <summary>
    /// StrReg is emptied first and returned after the call whether it succeeded or not. An error is
    /// reported only through UsrErrTrap.
    /// </summary>
    internal static unsafe sbyte* UsrAlarmGetRec(int rec, sbyte* sField, VERID ver, sbyte* sCluster)
    {
        *StrReg = 0;
        var data = new JaldeMex.Alarm.Client.Adaptor.GetFieldRecVars(new string(sField), CodeCurrHnd());
        var result = AlarmGetTagByRecordNumber(data, rec, sCluster);
        if (result != 0) UsrErrTrap(result, 0);
        return StrReg;
    }
    /// <summary>
    /// Nothing is written to Buff when hView or hAlarmFieldFmt is -1, so the caller's buffer keeps
    /// its contents.
    /// </summary>
    internal static unsafe void AlarmViewGetField(sbyte* sField, short hView, sbyte* Buff, byte regionalFormat)
    {
        if (hView != -1 && hAlarmFieldFmt != -1)
        {
            AlarmViewFmtGetField(hAlarmFieldFmt, hView, sField, Buff, regionalFormat);
        }
    }
    internal static unsafe short AlmBrowseOpen(DATA_BROWSE_OPEN* pRequest, sbyte* pCluster, byte bRegionalFormat)
    {
        return MCDataBrowseOpen(pRequest, pCluster, bRegionalFormat);
    }
    /// <summary>
    /// The 40-byte element version of the sizing helper. 0x666666666666666 is 461168601842738790,
    /// and times 40 that is 18446744073709551600, the largest product that fits.
    /// </summary>
    internal static unsafe std.ei* blv(std.ej* _Al, ulong _Count)
    {
        if (_Count > 0x666666666666666ul)
        {
            arr();
        }
        ulong _Bytes = _Count * 40ul;
        void* result = (_Bytes >= 4096ul) ? aua(_Bytes) : ((_Bytes == 0ul) ? null : @new(_Bytes));
        return (std.ei*)result;
    }
    /// <summary>
    /// True exactly when bmf() returns non-null.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe bool bmh() => bmf() != null;
    /// <summary>
    /// Rebuilds a GCHandle from the address held in aqe and returns it boxed as a ValueType. The
    /// handle itself is returned, not its target. Null comes back when aqe is null.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe ValueType bmc()
    {
        if (aqe != null)
        {
            IntPtr ptr = new IntPtr(aqe);
            return (ValueType)GCHandle.FromIntPtr(ptr);
        }

        return null;
    }
    /// <summary>
    /// aqe is cleared before bme runs, so bmc returns null afterwards unless aqe is set again.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void bmd(object value)
    {
        aqe = null;
        bme(value);
    }
}
