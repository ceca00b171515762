/*
 * Bridges native callers to the alarm client for Module1. It mounts and dismounts N-Tuple alarm
 * files through LegacyAdaptor, using a trace id taken from CodeBlock. It folds an AlarmPriority
 * into a single short for each count mode, and GetAlarmHighestPriorityEquipment uses that after
 * running an AlarmCount sorted on "Priority". Most of the file is a family of GetAlarmField*
 * formatters with a shared shape. Each takes an AlarmData, a locale id, a caller-owned sbyte
 * buffer and its width, writes one field as text and returns a short length. The Fmt wrappers at
 * the end feed rows from views, raw records or boxed AlarmDataRoot pointers into the shared format
 * maps.
 */
using System;
using System.Runtime.InteropServices;

using Torleren.Platform.Logging;

using PlatformHost;

using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.Alarm.Client.Model.Interfaces;
using JaldeMex.AlmCommon;

/// <summary>
/// User defined function
/// </summary>
internal partial class Module1
{
    #region Public Funcitons

    #region USER_SYSTEM

    /// <summary>
    /// Mounts the specified N-Tuple alarm file and associates it with a given cluster.
    /// </summary>
    /// <param name="sPath">A FORMAT_PATH specifier for the N-Tuple file.</param>
    /// <param name="sCluster">The cluster that owns the N-Tuple file.</param>
    internal static unsafe short UsrSOEMount(sbyte* sPath, sbyte* sCluster)
    {
        // A trace id is taken before any work so the adaptor call can be tied to it; -1 means none
        // could be obtained.
        short traceId = CodeBlock();

        if (traceId == -1)
        {
            // Returns before the native strings are read, so nothing needs to be released on this
            // path.
            return 282;
        }

        // Both pointers are read as null-terminated 8-bit strings, so each must point to a
        // terminated buffer.
        string path = new string(sPath);
        string cluster = new string(sCluster);

        if (!LegacyAdaptor.Instance.Mount(path, cluster, traceId))
        {
            // On a failed mount the trace id is handed back through CodeReady before the error
            // code is returned; the success path returns 0 without calling it here.
            CodeReady(traceId);
            return 537;
        }

        return 0;
    }

    /// <summary>
    /// Dismounts the specified N-Tuple alarm file.
    /// </summary>
    /// <param name="sCluster">The cluster that owns the N-Tuple file to dismount.</param>
    internal static unsafe short UsrSOEDismount(sbyte* sCluster)
    {
        // Follows the same trace-id pattern as UsrSOEMount: -1 from CodeBlock gives 282, and a
        // failed adaptor call releases the id through CodeReady and gives 537.
        short traceId = CodeBlock();

        if (traceId == -1)
        {
            return 282;
        }

        // Only the cluster is needed, because the adaptor finds the mounted file from its owning
        // cluster.
        string cluster = new string(sCluster);

        if (!LegacyAdaptor.Instance.Dismount(cluster, traceId))
        {
            CodeReady(traceId);
            return 537;
        }

        return 0;
    }

    /// <summary>
    /// Returns the state of the alarms with the given highest priority
    /// </summary>
    /// <param name="alarmPriority">The alarm priority field</param>
    /// <returns>The state of the alarms with the given priority</returns>
    internal static short PriorityToState(AlarmPriority alarmPriority)
    {
        // Invalid is the starting value, but the branches below cover every remaining case once
        // Disabled is false. In practice it survives only when the alarm is inactive and
        // acknowledged.
        AlarmPriorityState.State state = AlarmPriorityState.State.Invalid;
        // Disabled is checked first, so a disabled alarm reports Disabled whatever its Active and
        // Acknowledged flags say.
        if (alarmPriority.Disabled)
        {
            state = AlarmPriorityState.State.Disabled;
        }
        else if (alarmPriority.Active && alarmPriority.Acknowledged)
        {
            state = AlarmPriorityState.State.ActiveAck;
        }
        else if (alarmPriority.Active && !alarmPriority.Acknowledged)
        {
            state = AlarmPriorityState.State.ActiveUnack;
        }
        else if (!alarmPriority.Active)
        {
            // An inactive alarm is only reportable while still unacknowledged. Inactive and
            // acknowledged maps back to Invalid.
            state = alarmPriority.Acknowledged ? AlarmPriorityState.State.Invalid : AlarmPriorityState.State.InactiveUnack;
        }

        return (short)state;
    }

    /// <summary>
    /// Converts the priority field to a FmtPriority value
    /// </summary>
    /// <param name="alarmPriority">The alarm priority</param>
    /// <returns>The FmtPriority value for the given priority field</returns>
    internal static short PriorityToFmtPriority(AlarmPriority alarmPriority)
    {
        // Packs the state into the high byte and the ordinal priority into the low byte. For
        // example, a state that casts to byte 2 and priority 5 give (2 << 8) | 5 = 0x0205 = 517.
        // Each part is cast to byte first, so only its low 8 bits survive.
        return (short)(((byte)PriorityToState(alarmPriority) << 8) | (byte)alarmPriority.Priority);
    }

    /// <summary>
    /// Converts a priority value into a common priority value
    /// depending upon the list type.
    /// </summary>
    /// <param name="alarmPriority">An AlarmPriority</param>
    /// <param name="alarmCountType">The alarm count type</param>
    /// <returns>A 'common' priority value</returns>
    internal static short PriorityToCommon(AlarmPriority? alarmPriority, AlarmCountType alarmCountType)
    {
        // -1 is the result for a missing priority, a priority flagged Off, or a count type not
        // handled by the switch below.
        short commonPriority = -1;
        if (alarmPriority.HasValue && !alarmPriority.Value.Off)
        {
            // Live and historical variants of each count type share a branch, so the two families
            // differ only in where the counts come from, not in how the priority is encoded.
            switch (alarmCountType)
            {
                // Standard ordinal priority
                case AlarmCountType.Priority:
                case AlarmCountType.HistoricalPriority:
                    // Ordinal modes return the raw priority number with no state information.
                    commonPriority = alarmPriority.Value.Priority;
                    break;

                case AlarmCountType.Count:
                case AlarmCountType.HistoricalCount:
                    // Count modes return only the state from PriorityToState, so two alarms with
                    // different priorities but the same state give the same value.
                    commonPriority = PriorityToState(alarmPriority.Value);
                    break;
                case AlarmCountType.CountByPriority:
                case AlarmCountType.HistoricalCountByPriority:
                    // Count-by-priority modes return the packed state/priority word, so callers
                    // can split it back with a shift by 8 and a mask of 0xFF.
                    commonPriority = PriorityToFmtPriority(alarmPriority.Value);
                    break;
                // Standard priority algorithm
                case AlarmCountType.PriorityAlgorithm:
                    // The priority-algorithm mode returns the algorithm result carried on the
                    // priority, cast to short.
                    commonPriority = (short)alarmPriority.Value.PriorityAlgorithm;
                    break;
            }
        }

        return commonPriority;
    }

    #endregion

    #region USER_SYSTEM

    /// <summary>
    /// Determines the highest priority alarm matching an optional filter.
    /// This is achieved by performing a count which sorts the alarms into
    /// descending priority, then performing a detailed query which returns only the
    /// highest priority alarm row.
    /// </summary>
    /// <param name="mode">The list mode to use.</param>
    /// <param name="equipment">The equipment to filter on.</param>
    /// <param name="filterCriteria">A SQL filter criteria.</param>
    /// <param name="iKeepAliveSeconds">The list keepalive time in seconds.</param>
    /// <param name="iCachedMode">Specifies whether to use the cache.</param>
    /// <param name="bEnableError">Whether to display a message box if the work cannot be performed.</param>
    /// <returns>
    /// Highest priority if the function was successful, otherwise -1 if an error occurs or no alarms are found.
    /// </returns>
    internal static unsafe short GetAlarmHighestPriorityEquipment(short mode, sbyte* equipment, sbyte* filterCriteria, int iKeepAliveSeconds, int iCachedMode, [MarshalAs(UnmanagedType.U1)] bool bEnableError)
    {
        // Returns -1 without querying while the system is exiting or aborting, the same value used
        // for errors and for no alarms.
        if (IsSysExiting() != 0 || IsSysAborting() != 0)
        {
            return -1;
        }

        AlarmCountType alarmCountType;
        sbyte* tempEquipment = equipment;
        sbyte* tempFilterCriteria = filterCriteria;
        // Maps the numeric mode to a count type. Modes 0 to 2 are live counts, 4 to 6 are their
        // historical counterparts, and 3 is the priority algorithm.
        switch (mode)
        {
            case 0:
                alarmCountType = AlarmCountType.Priority;
                break;

            case 1:
                alarmCountType = AlarmCountType.Count;
                break;

            case 2:
                alarmCountType = AlarmCountType.CountByPriority;
                break;

            case 3:
                // For the priority-algorithm mode the equipment and filter pointers are replaced
                // with null, so whatever the caller passed is ignored and the count is not
                // filtered by them.
                tempEquipment = null;
                tempFilterCriteria = null;
                alarmCountType = AlarmCountType.PriorityAlgorithm;
                break;

            case 4:
                alarmCountType = AlarmCountType.HistoricalPriority;
                break;

            case 5:
                alarmCountType = AlarmCountType.HistoricalCount;
                break;

            case 6:
                alarmCountType = AlarmCountType.HistoricalCountByPriority;
                break;

            default:
                // An unknown mode, such as 7 or -1, is reported through UsrErrTrap before
                // returning -1, so the error is raised even when bEnableError is false.
                UsrErrTrap(274, 0);
                return -1;
        }

        // bEnableError controls only how AlarmCount reports its own errors; the invalid-mode trap
        // above does not depend on it.
        AlarmCountError.Mode errorMode = bEnableError ? AlarmCountError.Mode.DisplayErrors : AlarmCountError.Mode.Disabled;
        // Any non-zero iCachedMode reads from the cache; only 0 forces the query to run.
        AlarmCountBlock.Mode cachedMode = iCachedMode != 0 ? AlarmCountBlock.Mode.FromCache : AlarmCountBlock.Mode.RunQuery;
        // The count is sorted on the "Priority" column, so HighestPriority on the result carries
        // the top priority that PriorityToCommon then encodes for the chosen count type.
        IAlarmCountResults alarmCountResults = AlarmCount(
            4,
            tempEquipment,
            tempFilterCriteria,
            "Priority",
            string.Empty,
            string.Empty,
            iKeepAliveSeconds,
            cachedMode,
            errorMode,
            alarmCountType);

        // A null result and a result with no highest priority both come out as -1, so callers
        // cannot tell "no alarms" from a failed count by the return value.
        return alarmCountResults != null ? PriorityToCommon(alarmCountResults.HighestPriority, alarmCountType) : (short) -1;
    }

    /// <summary>
    /// Displays an alarm list view using a SQL filter criteria.
    /// </summary>
    /// <param name="hAn">The handle to the list view.</param>
    internal static short UsrAlarmListDisplay(short hAn)
    {
        // The list is filled before UsrDspArrayByAn is called on the same handle, and 0 is
        // returned whatever either call does.
        FillAlarmList(hAn);
        UsrDspArrayByAn(hAn);
        return 0;
    }

    /// <summary>
    /// Fills the specified list view using the given SQL Filter criteria.
    /// </summary>
    /// <param name="hAn">The handle to the list view.</param>
    internal static short UsrAlarmListFill(short hAn)
    {
        // Same fill as UsrAlarmListDisplay but without the display step, for callers that only
        // need the data refreshed.
        FillAlarmList(hAn);
        return 0;
    }

    /// <summary>
    /// Releases the memory referenced by the given pointer.
    /// </summary>
    /// <param name="t">Location of the pointer to free. The stored pointer may be null</param>
    internal static unsafe void FreeHistoricalAlarms(void* t)
    {
        // t is the address of a 64-bit slot holding a pointer. The slot is read as a long and
        // reinterpreted as ulong, so the caller must pass a pointer to that slot, not the data
        // pointer itself.
        ulong data = (ulong) (*(long*) t);
        // A zero slot means nothing was allocated, so delete is skipped.
        if (data != 0)
        {
            delete(data, 41ul);
        }
    }

    /// <summary>
    /// Formats the specified threshold value to a string.
    /// </summary>
    /// <param name="value">The threshold</param>
    /// <param name="buffer">The buffer to store the formatted value.</param>
    /// <param name="width">The width of the buffer.</param>
    /// <param name="regionalFormat">If true, the region dependant format is used.</param>
    /// <returns>The number of characters written.</returns>
    internal static unsafe short FmtAlarmThresholdToStr(float value, sbyte* buffer, short width, byte regionalFormat)
    {
        // Return an empty string if value is the undefined value for an alarm threshold
        if (value == 3.4e+38f || value == -3.4e+38f)
        {
            *buffer = 0;
            // The buffer gets only a terminator and 0 is returned. The caller's buffer must
            // therefore hold at least one byte even when width is 0.
            return 0;
        }

        // Every other value, including ones merely close to ±3.4e+38f, is formatted normally; the
        // sentinel test is an exact float comparison.
        return FmtFloatToStr(value, buffer, width, regionalFormat);
    }

    #endregion

    #endregion

    #region Format Functions

    internal static unsafe short GetAlarmFieldDesc(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Description is formatted with both trailing flags true; compare
        // GetAlarmFieldDescLocalised, which differs only in the last flag.
        return GetFieldAsFormattedString(data.sDesc, (sbyte*) bufferPtr, width, localeId, true, true);
    }

    internal static unsafe short GetAlarmFieldDescLocalised(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Same field and fourth flag as GetAlarmFieldDesc, but passes false as the last flag to
        // GetFieldAsFormattedString.
        return GetFieldAsFormattedString(data.sDesc, (sbyte*) bufferPtr, width, localeId, true, false);
    }

    internal static unsafe short GetAlarmFieldMessage(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Message and Source use false for the fourth flag and true for the last, the pattern
        // shared by most plain text fields below.
        return GetFieldAsFormattedString(data.Message, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldMessageSource(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Source, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldMsgEvt(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        *(sbyte*) bufferPtr = 0;

        // Only multi-state digital alarms carry a current state description. The buffer is cleared
        // first, so other alarm kinds end up with an empty string and length 0.
        MultiStateDigitalAlarmData multiStateAlarmData = data as MultiStateDigitalAlarmData;
        if (multiStateAlarmData != null)
        {
            return GetFieldAsFormattedString(multiStateAlarmData.CurrentStateDesc, (sbyte*) bufferPtr, width, localeId, false, true);
        }

        return 0;
    }

    internal static unsafe short GetAlarmFieldMsgOn(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        MultiStateDigitalAlarmData multiStateAlarmData = data as MultiStateDigitalAlarmData;
        // StateDesc index 0 supplies the On text. Non-multi-state alarms return 0 without writing
        // to the buffer, unlike GetAlarmFieldMsgEvt, which clears it first.
        return multiStateAlarmData != null ? GetFieldAsFormattedString(multiStateAlarmData.StateDesc(0), (sbyte*) bufferPtr, width, localeId, true, true) : (short) 0;
    }

    internal static unsafe short GetAlarmFieldMsgOff(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        MultiStateDigitalAlarmData multiStateAlarmData = data as MultiStateDigitalAlarmData;
        // StateDesc index 1 supplies the Off text; the same no-write behaviour applies to
        // non-multi-state alarms.
        return multiStateAlarmData != null ? GetFieldAsFormattedString(multiStateAlarmData.StateDesc(1), (sbyte*) bufferPtr, width, localeId, true, true) : (short) 0;
    }

    internal static unsafe short GetAlarmFieldMsg3(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        MultiStateDigitalAlarmData multiStateAlarmData = data as MultiStateDigitalAlarmData;
        // MsgN uses StateDesc(N - 1), so Msg3 reads index 2. The same offset holds through Msg8 at
        // index 7.
        return multiStateAlarmData != null ? GetFieldAsFormattedString(multiStateAlarmData.StateDesc(2), (sbyte*) bufferPtr, width, localeId, true, true) : (short) 0;
    }

    internal static unsafe short GetAlarmFieldMsg4(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        MultiStateDigitalAlarmData multiStateAlarmData = data as MultiStateDigitalAlarmData;
        // Index 3, following the MsgN to StateDesc(N - 1) rule.
        return multiStateAlarmData != null ? GetFieldAsFormattedString(multiStateAlarmData.StateDesc(3), (sbyte*) bufferPtr, width, localeId, true, true) : (short) 0;
    }

    internal static unsafe short GetAlarmFieldMsg5(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        MultiStateDigitalAlarmData multiStateAlarmData = data as MultiStateDigitalAlarmData;
        return multiStateAlarmData != null ? GetFieldAsFormattedString(multiStateAlarmData.StateDesc(4), (sbyte*) bufferPtr, width, localeId, true, true) : (short) 0;
    }

    internal static unsafe short GetAlarmFieldMsg6(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        MultiStateDigitalAlarmData multiStateAlarmData = data as MultiStateDigitalAlarmData;
        return multiStateAlarmData != null ? GetFieldAsFormattedString(multiStateAlarmData.StateDesc(5), (sbyte*) bufferPtr, width, localeId, true, true) : (short) 0;
    }

    internal static unsafe short GetAlarmFieldMsg7(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        MultiStateDigitalAlarmData multiStateAlarmData = data as MultiStateDigitalAlarmData;
        // Index 6, following the MsgN to StateDesc(N - 1) rule.
        return multiStateAlarmData != null ? GetFieldAsFormattedString(multiStateAlarmData.StateDesc(6), (sbyte*) bufferPtr, width, localeId, true, true) : (short) 0;
    }

    internal static unsafe short GetAlarmFieldMsg8(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        MultiStateDigitalAlarmData multiStateAlarmData = data as MultiStateDigitalAlarmData;
        // Index 7, the last state text reachable through these formatters.
        return multiStateAlarmData != null ? GetFieldAsFormattedString(multiStateAlarmData.StateDesc(7), (sbyte*) bufferPtr, width, localeId, true, true) : (short) 0;
    }

    internal static unsafe short GetAlarmFieldClass(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Class text comes from the Type property, and SumClass below comes from SumType.
        return GetFieldAsFormattedString(data.Type, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldSumClass(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.SumType, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldValue(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        // Value and SetPt exist only on analog alarms. Other kinds get the cleared buffer and
        // length 0.
        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            // The alarm's own Format value selects the number format, so the text follows the
            // configured format of that analog alarm.
            len = FmtValueToFmtStr((int) analogAlarmData.Format, (sbyte*) bufferPtr, width, analogAlarmData.Value);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldSetPt(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            // Uses the same Format as GetAlarmFieldValue, so value and set point are rendered
            // alike.
            len = FmtValueToFmtStr((int) analogAlarmData.Format, (sbyte*) bufferPtr, width, analogAlarmData.SetPoint);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldEvent(void* pAlarmPtr, void* bufferPtr, short width)
    {
        // Event and Tone1 to Tone7 all forward to the four-argument GetAlarmFieldEvent, differing
        // only in the index: 0 for Event and N for ToneN.
        return GetAlarmFieldEvent(pAlarmPtr, bufferPtr, width, 0);
    }

    internal static unsafe short GetAlarmFieldTone1(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return GetAlarmFieldEvent(pAlarmPtr, bufferPtr, width, 1);
    }

    internal static unsafe short GetAlarmFieldTone2(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return GetAlarmFieldEvent(pAlarmPtr, bufferPtr, width, 2);
    }

    internal static unsafe short GetAlarmFieldTone3(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return GetAlarmFieldEvent(pAlarmPtr, bufferPtr, width, 3);
    }

    internal static unsafe short GetAlarmFieldTone4(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return GetAlarmFieldEvent(pAlarmPtr, bufferPtr, width, 4);
    }

    internal static unsafe short GetAlarmFieldTone5(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return GetAlarmFieldEvent(pAlarmPtr, bufferPtr, width, 5);
    }

    internal static unsafe short GetAlarmFieldTone6(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return GetAlarmFieldEvent(pAlarmPtr, bufferPtr, width, 6);
    }

    internal static unsafe short GetAlarmFieldTone7(void* pAlarmPtr, void* bufferPtr, short width)
    {
        return GetAlarmFieldEvent(pAlarmPtr, bufferPtr, width, 7);
    }

    internal static unsafe short GetAlarmFieldComment(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Comment uses true for the fourth flag, while AlarmComment below uses false and reads the
        // separate AlmComment property.
        return GetFieldAsFormattedString(data.Comment, (sbyte*) bufferPtr, width, localeId, true, true);
    }

    internal static unsafe short GetAlarmFieldAlarmComment(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.AlmComment, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldLastLogState(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // A null row or a null LogState gives 0 without writing to the buffer; otherwise the log
        // state is formatted like other plain text fields.
        return data == null || data.LogState == null ? (short) 0 : GetFieldAsFormattedString(data.LogState, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldAckUsername(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.sUserName, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldAckUserDesc(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.sUserDesc, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldAckUserLocation(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.sUserLocation, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldTimeDate(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        sbyte* tmp;
        // A Time of 0 or less is treated as unset and copied as g_szStr0 instead of a formatted
        // date.
        if (data.Time > 0)
        {
            // The time is cast to int and formatted with the shared SQL time format held in
            // sSQLTimeFmt.
            tmp = UsrTimeToFmtStr((int) data.Time, sSQLTimeFmt);
        }
        else
        {
            tmp = g_szStr0;
        }
        // The result is copied with StrLengthCopy limited to width.
        StrLengthCopy((sbyte*) bufferPtr, tmp, width);
        // The return value is width itself, not the number of characters copied, unlike the other
        // formatters, which return a length.
        return width;
    }

    internal static unsafe short GetAlarmFieldActive(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        sbyte* tmp;
        *(sbyte*) bufferPtr = 0;

        // The buffer is cleared first, then overwritten by the copy below; an ActiveTime of 0 or
        // less copies g_szStr0.
        if (data.ActiveTime > 0)
        {
            tmp = UsrTimeToFmtStr((int) data.ActiveTime, sSQLTimeFmt);
        }
        else
        {
            tmp = g_szStr0;
        }
        StrLengthCopy((sbyte*) bufferPtr, tmp, width);
        // Like GetAlarmFieldTimeDate, returns width regardless of how much text was copied.
        return width;
    }

    internal static unsafe short GetAlarmFieldInactive(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        sbyte* tmp;
        *(sbyte*) bufferPtr = 0;

        // Same pattern as GetAlarmFieldActive, applied to OffTime.
        if (data.OffTime > 0)
        {
            tmp = UsrTimeToFmtStr((int) data.OffTime, sSQLTimeFmt);
        }
        else
        {
            tmp = g_szStr0;
        }
        StrLengthCopy((sbyte*) bufferPtr, tmp, width);
        return width;
    }

    internal static unsafe short GetAlarmFieldTimeTime(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        sbyte* tmp;
        if (data.Time > 0)
        {
            // Time of day uses UsrTimeToStr with mode 9 instead of the SQL format used by
            // GetAlarmFieldTimeDate.
            tmp = UsrTimeToStr((int) data.Time, 9);
        }
        else
        {
            tmp = g_szStr0;
        }
        StrLengthCopy((sbyte*) bufferPtr, tmp, width);
        return width;
    }

    internal static unsafe short GetAlarmFieldRecTimeTime(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        sbyte* tmp;
        if (data.RecTime > 0)
        {
            // Same as GetAlarmFieldTimeTime but for RecTime; a RecTime of 0 or less gives
            // g_szStr0, and width is returned.
            tmp = UsrTimeToStr((int) data.RecTime, 9);
        }
        else
        {
            tmp = g_szStr0;
        }
        StrLengthCopy((sbyte*) bufferPtr, tmp, width);
        return width;
    }

    internal static unsafe short GetAlarmFieldPriority(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // A null row gives 0 without writing; otherwise the byte priority is written as a number.
        return data == null ? (short) 0 : FmtByteToStr(data.Priority, (sbyte*) bufferPtr, width);
    }

    internal static unsafe short AlmToFmt(short hFmt, void* pRec)
    {
        // Raw-record path: formats pRec through the symbol map AlmFmtSymMap.
        return FmtSymToFmt(hFmt, AlmFmtSymMap, pRec);
    }

    internal static short AlarmDataToFmt(short hFmt, AlarmData data, int localeId)
    {
        // AlarmData path: formats through both RefAlmFmtMap and AlmFormatMap with the given
        // locale.
        return FmtAlarmData(hFmt, RefAlmFmtMap, AlmFormatMap, data, localeId);
    }

    internal static short AlarmViewToFmt(short hFmt, short viewHandle)
    {
        // Takes the view's current row and the user's locale from the adaptor, then formats
        // exactly as AlarmDataToFmt does.
        AlarmData data = LegacyAdaptor.Instance.GetCurrentRow(viewHandle);
        int localeId = LegacyAdaptor.Instance.GetUserLocaleId();
        return FmtAlarmData(hFmt, RefAlmFmtMap, AlmFormatMap, data, localeId);
    }

    internal static unsafe short AlmFmtGetField(short hFmt, void* pRec, sbyte* sField, sbyte* pStr)
    {
        // Gets a single named field from a raw record through AlmFmtSymMap.
        return FmtSymGetField(hFmt, AlmFmtSymMap, pRec, sField, pStr);
    }

    internal static unsafe short AlarmViewFmtGetField(short hFmt, short viewHandle, sbyte* sField, sbyte* pStr, byte regionalFormat)
    {
        // Resolves the view's current row and the user's locale, then delegates the single-field
        // lookup to AlarmDataFmtGetField with the caller's regional flag.
        AlarmData data = LegacyAdaptor.Instance.GetCurrentRow(viewHandle);
        int localeId = LegacyAdaptor.Instance.GetUserLocaleId();
        return AlarmDataFmtGetField(hFmt, data, localeId, sField, pStr, regionalFormat);
    }

    internal static unsafe short AlarmDataFmtSymToFmtWrap(short hFmt, short hFormatMap, void* pData)
    {
        // pData is read as an AlarmDataRoot pointer and unboxed. A fresh AlarmData is then built
        // from its Row before formatting with the user's locale.
        AlarmData data = UnboxAlarmData((AlarmDataRoot*) pData);
        return FmtAlarmData(hFmt, RefAlmFmtMap, AlmFormatMap, AlarmData.GetAlarmDataFromRow(data.Row), LegacyAdaptor.Instance.GetUserLocaleId());
    }

    internal static unsafe short GetAlarmFieldTag(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Tag, TagEx and the other plain text fields below share the false/true flag pair.
        return GetFieldAsFormattedString(data.Tag, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldTagEx(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.TagEx, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldName(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Name passes true for the fourth flag; GetAlarmFieldNameFull differs only in passing
        // false as the last flag.
        return GetFieldAsFormattedString(data.Name, (sbyte*) bufferPtr, width, localeId, true, true);
    }

    internal static unsafe short GetAlarmFieldNameFull(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Name, (sbyte*) bufferPtr, width, localeId, true, false);
    }

    internal static unsafe short GetAlarmFieldEquipment(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Equipment, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldItem(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Item, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldCluster(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Cluster, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldAlarmType(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.AlarmType, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldTypeNum(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // TypeNum is written as a signed short.
        return FmtShortToStr(data.TypeNum, (sbyte*) bufferPtr, width);
    }

    internal static unsafe short GetAlarmFieldCategory(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Category is cast to ushort before formatting, so it is written as unsigned; a null row
        // gives 0 without writing.
        return data != null ? FmtUShortToStr((ushort) data.Category, (sbyte*) bufferPtr, width) : (short) 0;
    }

    internal static unsafe short GetAlarmFieldClassification(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Classification, (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldArea(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Area and, below, Access (from Priv) are byte values; a null row gives 0 without writing.
        return data != null ? FmtByteToStr(data.Area, (sbyte*) bufferPtr, width) : (short) 0;
    }

    internal static unsafe short GetAlarmFieldAccess(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return data != null ? FmtByteToStr(data.Priv, (sbyte*) bufferPtr, width) : (short) 0;
    }

    internal static unsafe short GetAlarmFieldDelay(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        DigitalAlarmData digitalAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        // Delay applies only to DigitalAlarmData. Other kinds get the cleared buffer and length 0.
        digitalAlarmData = data as DigitalAlarmData;
        if (digitalAlarmData != null)
        {
            len = FmtIntToStr(digitalAlarmData.Delay, (sbyte*) bufferPtr, width);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldHHDelay(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        // The HH, H, L, LL and Dev delays exist only on analog alarms and are written as plain
        // integers.
        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            len = FmtIntToStr(analogAlarmData.HHDelay, (sbyte*) bufferPtr, width);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldHDelay(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            len = FmtIntToStr(analogAlarmData.HDelay, (sbyte*) bufferPtr, width);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldLDelay(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            len = FmtIntToStr(analogAlarmData.LDelay, (sbyte*) bufferPtr, width);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldLLDelay(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            len = FmtIntToStr(analogAlarmData.LLDelay, (sbyte*) bufferPtr, width);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldDevDelay(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            len = FmtIntToStr(analogAlarmData.DevDelay, (sbyte*) bufferPtr, width);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldHH(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            // GetAlarmFieldHH reads High. Going through FmtAlarmThresholdToStr turns the undefined
            // threshold sentinel into an empty string.
            float value = analogAlarmData.High;
            len = FmtAlarmThresholdToStr(value, (sbyte*) bufferPtr, width, regionalFormat);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldHHH(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            // GetAlarmFieldHHH reads HighHigh, using the same sentinel handling as
            // GetAlarmFieldHH.
            float value = analogAlarmData.HighHigh;
            len = FmtAlarmThresholdToStr(value, (sbyte*) bufferPtr, width, regionalFormat);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldLO(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            // GetAlarmFieldLO reads Low, using the same sentinel handling.
            float value = analogAlarmData.Low;
            len = FmtAlarmThresholdToStr(value, (sbyte*) bufferPtr, width, regionalFormat);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldLLO(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            // GetAlarmFieldLLO reads LowLow, using the same sentinel handling.
            float value = analogAlarmData.LowLow;
            len = FmtAlarmThresholdToStr(value, (sbyte*) bufferPtr, width, regionalFormat);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldRate(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            float value = analogAlarmData.Rate;
            // Rate goes straight to FmtFloatToStr without the sentinel check, so a ±3.4e+38f value
            // would be printed rather than blanked.
            len = FmtFloatToStr(value, (sbyte*) bufferPtr, width, regionalFormat);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldRatech(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            // GetAlarmFieldRatech reads Deviation and formats it directly, without the threshold
            // sentinel check.
            float value = analogAlarmData.Deviation;
            len = FmtFloatToStr(value, (sbyte*) bufferPtr, width, regionalFormat);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldDead(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            // Deadband is also formatted directly with the caller's regional flag.
            float value = analogAlarmData.Deadband;
            len = FmtFloatToStr(value, (sbyte*) bufferPtr, width, regionalFormat);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldFormat(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        AnalogAlarmData analogAlarmData;
        short len = 0;

        *(sbyte*) bufferPtr = 0;

        analogAlarmData = data as AnalogAlarmData;
        if (analogAlarmData != null)
        {
            // Writes the numeric Format code itself, the same value GetAlarmFieldValue uses to
            // choose its number format.
            len = FmtIntToStr((int) analogAlarmData.Format, (sbyte*) bufferPtr, width);
        }

        return len;
    }

    internal static unsafe short GetAlarmFieldCustom1(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // CustomN reads Custom(N - 1), so Custom1 is index 0 and Custom7 is index 6.
        return GetFieldAsFormattedString(data.Custom(0), (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldCustom2(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Custom(1), (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldCustom3(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Custom(2), (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldCustom4(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Custom(3), (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldCustom5(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Custom(4), (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldCustom6(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        return GetFieldAsFormattedString(data.Custom(5), (sbyte*) bufferPtr, width, localeId, false, true);
    }

    internal static unsafe short GetAlarmFieldCustom7(AlarmData data, int localeId, void* bufferPtr, short width)
    {
        // Index 6, the last custom field exposed here.
        return GetFieldAsFormattedString(data.Custom(6), (sbyte*) bufferPtr, width, localeId, false, true);
    }
    #endregion
}
