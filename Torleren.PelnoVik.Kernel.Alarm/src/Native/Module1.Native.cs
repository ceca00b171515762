// The half of Module1 that the decompiled managed half lacks: the runtime kernel's functions and
// globals that it calls (imports and static fields; the kernel sets the globals at start-up),
// and the managed helpers of the absent slices, written from their callers.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.Alarm.Client.Model.Interfaces;
using JaldeMex.AlmCommon;

internal partial class Module1
{
    /// <summary>
    /// Every import in this class binds to this library name.
    /// </summary>
    internal const string NativeLibrary = "NativeAlarmEngine";

    // ---- kernel globals (the native half's; set by the kernel at start-up) ----
    internal static int AlarmDisableFlag;
    internal static int AlarmHardDisableFlag;
    internal static int nAlarmSupport;
    internal static int bViewOnlyClientLic;
    internal static int bDisableSyncProperty;
    internal static int AlarmDeltaTimeUpdate;
    internal static int AlarmGarbageCollectSleep = 1000;
    internal static int SysExiting;
    /// <summary>
    /// Handles that start at -1 read as "not opened". OnProcessExit, for example, closes the event
    /// queue only when EventTask is no longer -1.
    /// </summary>
    internal static short UserInstWnd = -1;
    internal static short EventTask = -1;
    internal static short EventQueue = -1;
    internal static short EventBroadcast = -1;
    internal static short EventFormat = -1;
    internal static short hAlarmUpdateTask = -1;
    internal static short hAlarmUpdateItc = -1;
    internal static short hAlarmFieldFmt = -1;
    internal static short hCategory = -1;
    internal static short RefAlmFmtMap = -1;
    internal static short AlmFormatMap = -1;
    internal static short AlmFmtSymMap = -1;
    internal const short AlarmListHead = 0;
    internal const short AlarmListActive = 1;
    internal const short AlarmListInactive = 2;
    internal const short AlarmListCleared = 3;
    internal const short AlarmListEnd = 4;
    /// <summary>
    /// Holds the alarm session object's GCHandle as a raw pointer. bme sets it and bmf reads it
    /// back, and null means no object is stored.
    /// </summary>
    internal static unsafe void* aqe;

    /// <summary>
    /// Size of ItchBuf. Callers get it from ItchBufSize so that what they write fits the
    /// allocation.
    /// </summary>
    private const int ItchBufLength = 4096;
    /// <summary>
    /// These native buffers are allocated once, when the class is initialised, and last for the
    /// whole process. The static constructor makes each one an empty string.
    /// </summary>
    internal static readonly unsafe sbyte* StrReg = (sbyte*)Marshal.AllocHGlobal(256);
    internal static readonly unsafe sbyte* ItchBuf = (sbyte*)Marshal.AllocHGlobal(ItchBufLength);
    internal static readonly unsafe sbyte* g_szStr0 = (sbyte*)Marshal.AllocHGlobal(1);
    /// <summary>
    /// The pattern prints a four-digit year, month and day joined by dashes, then hours, minutes
    /// and seconds on a 24-hour clock.
    /// </summary>
    internal static readonly unsafe sbyte* sSQLTimeFmt = (sbyte*)Marshal.StringToHGlobalAnsi("%Y-%m-%d %H:%M:%S");

    /// <summary>
    /// AllocHGlobal does not clear memory. Writing a zero into the first byte makes each buffer
    /// read as an empty string until it is filled.
    /// </summary>
    static unsafe Module1()
    {
        *StrReg = 0;
        *ItchBuf = 0;
        *g_szStr0 = 0;
    }

    internal static short ItchBufSize()
    {
        return ItchBufLength;
    }

    // ---- kernel: tasks, Cicode, errors, queues, groups ----
    [DllImport(NativeLibrary)] internal static extern short UsrErrTrap(int error, int halt);
    [DllImport(NativeLibrary)] internal static extern short UsrErrTrapByHandle(short error, short halt, short hCode);
    [DllImport(NativeLibrary)] internal static extern short CodeBlock();
    [DllImport(NativeLibrary)] internal static extern void CodeReady(short hCode);
    [DllImport(NativeLibrary)] internal static extern short CodeCurrHnd();
    [DllImport(NativeLibrary)] internal static extern unsafe void CodeResult(short hCode, short type, void* result);
    [DllImport(NativeLibrary)] internal static extern void KerKill(short hTask);
    [DllImport(NativeLibrary)] internal static extern void KerSleepEx(uint milliseconds);
    [DllImport(NativeLibrary)] internal static extern uint KerTimeCount();
    [DllImport(NativeLibrary)] internal static extern short _KerPause();
    [DllImport(NativeLibrary)] internal static extern short IsSysExiting();
    [DllImport(NativeLibrary)] internal static extern short IsSysAborting();
    [DllImport(NativeLibrary)] internal static extern unsafe void* QueRead(short hQue);
    [DllImport(NativeLibrary)] internal static extern unsafe short UsrQueWrite(short hQue, int value, sbyte* text);
    [DllImport(NativeLibrary)] internal static extern short UsrQueClose(short hQue);
    [DllImport(NativeLibrary)] internal static extern short GrpFirst(short hGroup);
    [DllImport(NativeLibrary)] internal static extern short GrpNext(short hGroup);
    [DllImport(NativeLibrary)] internal static extern short GrpValid(short hGroup);
    [DllImport(NativeLibrary)] internal static extern unsafe sbyte* ClusterGetName(short hCluster);
    /// <summary>The name of a cluster's alarm server (null past the last) and its connection settings.</summary>
    [DllImport(NativeLibrary)] internal static extern unsafe sbyte* ClusterGetAlarmServer(short hCluster, short hServer, out int priority, out int listenerInterval, out int backoffTime, out int maxBackoffTime);
    [DllImport(NativeLibrary)] internal static extern short ClientGetViewOnly();
    /// <summary>The window of the calling Cicode task.</summary>
    [DllImport(NativeLibrary)] internal static extern short WinNumber();
    [DllImport(NativeLibrary)] internal static extern short ClientIsInProcServer(short hClient);
    [DllImport(NativeLibrary)] internal static extern short ClientShouldRegisterUser(short hClient);
    [DllImport(NativeLibrary)] internal static extern unsafe void* GetUserInstance(short hWnd, short hClient);
    [DllImport(NativeLibrary)] internal static extern unsafe void* TranAddNewUserInstance(short hWnd, short hClient);
    [DllImport(NativeLibrary)] internal static extern unsafe void ChgUserInstance(short hWnd, short hClient, void* pUser);
    [DllImport(NativeLibrary)] internal static extern unsafe sbyte* FindUserFullNameFromUserName(sbyte* userName);
    [DllImport(NativeLibrary)] internal static extern unsafe short strcpy_s(sbyte* dest, uint size, sbyte* src);
    [DllImport(NativeLibrary)] internal static extern unsafe void StrLengthCopy(sbyte* dest, sbyte* src, short length);
    [DllImport(NativeLibrary)] internal static extern void ReleaseNativeHandle(long handle);
    [DllImport(NativeLibrary)] internal static extern unsafe void ContainerTidy(std.Container* container);
    [DllImport(NativeLibrary)] internal static extern unsafe short ErrUsrHwExCluster(short hDevice, short error, sbyte* sErrPage, sbyte* sErrDesc, short deviceType, short hCode, short hCluster);
    [DllImport(NativeLibrary)] internal static extern short ErrUsrHwClusterReset(short hDevice, short error, short deviceType, short hCluster);
    [DllImport(NativeLibrary)] internal static extern void cbStateChange(short hPage);
    [DllImport(NativeLibrary)] internal static extern void cbUserChange();

    // ---- formatting (the kernel's format engine) ----
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtIntToStr(int value, sbyte* buffer, short width);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtShortToStr(short value, sbyte* buffer, short width);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtUShortToStr(ushort value, sbyte* buffer, short width);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtByteToStr(int value, sbyte* buffer, short width);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtFloatToStr(float value, sbyte* buffer, short width, byte regionalFormat);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtValueToFmtStr(int format, sbyte* buffer, short width, float value);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtStrToStr(sbyte* text, sbyte* buffer, short width);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtToStr(short hFmt, sbyte* buffer, short size);
    [DllImport(NativeLibrary)] internal static extern short FmtClose(short hFmt);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtSymToFmt(short hFmt, short hSymMap, void* pRec);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtSymGetField(short hFmt, short hSymMap, void* pRec, sbyte* sField, sbyte* pStr);
    /// <summary>Begins filling a format's fields; then FmtSetField per field name.</summary>
    [DllImport(NativeLibrary)] internal static extern short FmtFieldCount(short hFmt);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtGetFieldName(short hFmt, short index, StringBuilder name, short size);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtGetFieldWidth(short hFmt, short index);
    [DllImport(NativeLibrary)] internal static extern unsafe short FmtSetField(short hFmt, short index, sbyte* text);
    [DllImport(NativeLibrary)] internal static extern unsafe sbyte* UsrTimeToFmtStr(int time, sbyte* format);
    [DllImport(NativeLibrary)] internal static extern unsafe sbyte* UsrTimeToStr(int time, short mode);

    // ---- the alarm display, category and hardware alarm parts of the native alarm client ----
    [DllImport(NativeLibrary)] internal static extern unsafe CATEGORY* FindCategory(short hCategory, short nCategory);
    [DllImport(NativeLibrary)] internal static extern unsafe short CategoryGetDspFormat(CATEGORY* pCategory);
    [DllImport(NativeLibrary)] internal static extern unsafe short CategoryGetSumFormat(CATEGORY* pCategory);
    [DllImport(NativeLibrary)] internal static extern unsafe short CategoryGetSOEFormat(CATEGORY* pCategory);
    [DllImport(NativeLibrary)] internal static extern unsafe short ble(CATEGORY* pCategory, byte bDisabled, byte state, byte bAcked, byte bSoe);
    [DllImport(NativeLibrary)] internal static extern short AlarmHasCategoryActions();
    [DllImport(NativeLibrary)] internal static extern void AlarmSetCategoryFlags(short typeNum, short category, int logState);
    [DllImport(NativeLibrary)] internal static extern unsafe short AlmSingleMsg(short handle, short nMessage, int arg1, sbyte* arg2);
    [DllImport(NativeLibrary)] internal static extern unsafe short AlmPageMsg(short handle, short nMessage, int arg1, sbyte* arg2);
    [DllImport(NativeLibrary)] internal static extern void AlmHardMsg(short nMessage);
    [DllImport(NativeLibrary)] internal static extern unsafe void AlmHardRidRequest(short nCount, RID* pRIDs);
    [DllImport(NativeLibrary)] internal static extern unsafe void AlmHardRidActivateClusters(short nCount, RID* pRIDs);
    [DllImport(NativeLibrary)] internal static extern unsafe void AlmHardRidDeactivateClusters(short nCount, RID* pRIDs);
    [DllImport(NativeLibrary)] internal static extern unsafe short AnClusterAdd(short hAn, sbyte* sCluster);
    [DllImport(NativeLibrary)] internal static extern unsafe short AnClusterRemove(short hAn, sbyte* sCluster);
    [DllImport(NativeLibrary)] internal static extern unsafe short UsrAlarmDisplayCore(short hAn, short count, short type, short flags, sbyte* sCluster, byte bNoDraw, sbyte* sFunc);
    [DllImport(NativeLibrary)] internal static extern short UsrDspArrayByAn(short hAn);
    [DllImport(NativeLibrary)] internal static extern unsafe void AlarmNotifyVarPost(short error, NOTIFYPOST* post);
    [DllImport(NativeLibrary)] internal static extern unsafe short MCDataBrowseOpen(DATA_BROWSE_OPEN* pRequest, sbyte* pCluster, byte bRegionalFormat);
    [DllImport(NativeLibrary)] internal static extern void MCDataBrowseClose(int sessionHandle, short mode);
    [DllImport(NativeLibrary)] internal static extern void AlarmServerInitializeServerProperty();
    [DllImport(NativeLibrary)] internal static extern int AlarmServerGetSyncStatus();
    [DllImport(NativeLibrary)] internal static extern int AlarmServerGetSyncProgress();
    /// <summary>The event (index 0) or tone 1 to 7 text of a native alarm record.</summary>
    [DllImport(NativeLibrary)] internal static extern unsafe short AlarmRecGetEventField(void* pAlarm, short kind, short index, void* buffer, short width);

    // ---- C++ runtime of the native half ----
    [DllImport(NativeLibrary, EntryPoint = "operator_new")] internal static extern unsafe void* @new(ulong size);
    [DllImport(NativeLibrary, EntryPoint = "operator_new")] internal static extern unsafe void* aua(ulong size);
    [DllImport(NativeLibrary, EntryPoint = "operator_delete_sized")] internal static extern unsafe void delete(void* p, ulong size);
    [DllImport(NativeLibrary, EntryPoint = "operator_delete_sized")] internal static extern void delete(ulong p, ulong size);
    [DllImport(NativeLibrary, EntryPoint = "operator_delete")] private static extern unsafe void operator_delete(void* p);

    /// <summary>std::_Xlength_error: a container size beyond its maximum.</summary>
    internal static void arr()
    {
        // A size beyond a container's maximum is reported as an OutOfMemoryException.
        throw new OutOfMemoryException("vector<T> too long");
    }

    internal static void bjx(ulong size)
    {
    }

    // The std containers' buffers: released with the native delete.
    internal static unsafe void bjz(std.dm* vector)
    {
        // The buffer came from the native allocator, so the native delete releases it. Resetting
        // the struct clears _First, _Last and _End. A second call then deletes a null pointer,
        // which C++ delete ignores.
        operator_delete((void*)vector->_First);
        *vector = default(std.dm);
    }

    internal static unsafe void bke(std.dq* vector, std.dr* allocator)
    {
        operator_delete((void*)vector->_First);
        *vector = default(std.dq);
    }

    internal static unsafe void bkp(std.dy* vector)
    {
        operator_delete((void*)vector->_First);
        *vector = default(std.dy);
    }

    // The module's gcroot of the alarm session object (aqe).
    internal static unsafe object bmf()
    {
        // Turns the stored pointer back into a GCHandle and returns its target, or null when
        // nothing is stored.
        return aqe == null ? null : GCHandle.FromIntPtr(new IntPtr(aqe)).Target;
    }

    internal static unsafe void bme(object value)
    {
        // A non-null value is kept alive by a new GCHandle, whose pointer is stored. Null clears
        // the pointer.
        aqe = value == null ? null : GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    // ---- process exit ----
    private static readonly List<EventHandler> ExitHandlers = new List<EventHandler>();

    /// <summary>The CLR's _atexit_m: runs the function when the process exits.</summary>
    internal static unsafe void _atexit_m(delegate*<void> function)
    {
        // The handler captures the function pointer. It is stored in ExitHandlers and subscribed
        // to ProcessExit, and handlers run in the order they were added.
        EventHandler handler = (s, e) => function();
        ExitHandlers.Add(handler);
        AppDomain.CurrentDomain.ProcessExit += handler;
    }

    /// <summary>Closes the event queue when the process exits.</summary>
    internal static void OnProcessExit()
    {
        // The queue is closed only when EventQueueOpen has started the event task and the adaptor
        // still exists.
        if (EventTask != -1 && LegacyAdaptor.Instance != null)
        {
            EventQueueClose();
        }
    }

    // ---- managed helpers of the absent slices ----

    /// <summary>Copies a field's text into a caller's buffer: translated to the locale first when asked, then formatted to the width (or copied as is).</summary>
    internal static unsafe short GetFieldAsFormattedString(string value, sbyte* buffer, short width, int localeId, bool translate, bool format)
    {
        // A null value becomes an empty string, so the native functions always get a terminated
        // ANSI string.
        string text = value ?? string.Empty;
        IntPtr native = Marshal.StringToHGlobalAnsi(text);
        try
        {
            // Translation takes precedence over formatting. With both flags set, only StrTranslate
            // runs and its length is returned.
            if (translate)
            {
                return StrTranslate((sbyte*)native, localeId, buffer, width);
            }
            if (format)
            {
                return FmtStrToStr((sbyte*)native, buffer, width);
            }
            StrLengthCopy(buffer, (sbyte*)native, width);
            // The result is the managed string's length capped at the width, counted in
            // characters. For example, "Pump" with width 2 returns 2.
            return (short)Math.Min(text.Length, (int)width);
        }
        finally
        {
            // The ANSI copy is freed on every return path, including the translate and format
            // returns.
            Marshal.FreeHGlobal(native);
        }
    }

    /// <summary>Translates the language tags of a text to the locale into the buffer (the kernel's language translation); the length.</summary>
    [DllImport(NativeLibrary)] internal static extern unsafe short StrTranslate(sbyte* text, int localeId, sbyte* buffer, short width);

    internal static unsafe short GetAlarmFieldEvent(void* pAlarmPtr, void* bufferPtr, short width, short index)
    {
        // Index 0 selects the event text and 1 to 7 a tone text. The kind argument is always 0
        // here.
        return AlarmRecGetEventField(pAlarmPtr, 0, index, bufferPtr, width);
    }

    internal static unsafe int AlmBrowseOpen(short type, short mode, sbyte* pFilter, sbyte* pFields, sbyte* pCluster, int rowLimit, short autoCloseMode)
    {
        // The request starts zeroed, so the type, mode and row limit are set explicitly and the
        // text fields are filled next.
        DATA_BROWSE_OPEN request = default(DATA_BROWSE_OPEN);
        request.nType = type;
        request.nMode = mode;
        request.nRowLimit = rowLimit;
        // Filter and fields are each copied with a length of 255, one less than their 256-byte
        // arrays.
        StrLengthCopy(request.sFilter, pFilter, 255);
        StrLengthCopy(request.sFields, pFields, 255);
        // A negative session means the open failed. The auto-close callback is then not registered
        // and the negative value is returned as is.
        int session = AlmBrowseOpen(&request, pCluster, 0);
        // The session is closed when the calling window sees the auto-close event (none for other modes).
        if (session >= 0 && LegacyAdaptor.Instance != null)
        {
            // Every successful open sets the same close callback. The adaptor then closes the
            // session when the calling window's auto-close event occurs.
            LegacyAdaptor.Instance.CloseAlarmBrowseSessionCallback = DataBrowseCloseSession;
            LegacyAdaptor.Instance.AlarmBrowseSessionDestroyOn(session, LegacyAdaptor.BuildObserverFunctionEvent(WinNumber(), autoCloseMode));
        }
        return session;
    }

    internal static unsafe AlarmData UnboxAlarmData(AlarmDataRoot* pData)
    {
        // The handle's target is cast to AlarmData, so a target of any other type throws
        // InvalidCastException.
        return (AlarmData)GCHandle.FromIntPtr(new IntPtr(pData->_handle)).Target;
    }

    /// <summary>Fills each field of a format from the alarm's field getters; the field count.</summary>
    internal static unsafe short FmtAlarmData(short hFmt, short hRefMap, short hFormatMap, AlarmData data, int localeId)
    {
        short count = FmtFieldCount(hFmt);
        var name = new StringBuilder(64);
        sbyte* field = stackalloc sbyte[256];
        for (short i = 0; i < count; i++)
        {
            // The StringBuilder is reused for each field. The size of 64 passed to the import
            // matches its capacity.
            FmtGetFieldName(hFmt, i, name, 64);
            // Widths are capped at 255 so the text and its terminator fit the 256-byte stack
            // buffer. For example, a field width of 300 is filled with 255.
            short width = Math.Min(FmtGetFieldWidth(hFmt, i), (short)255);
            *field = 0;
            if (data != null)
            {
                GetAlarmFieldByName(name.ToString(), data, localeId, field, width);
            }
            FmtSetField(hFmt, i, field);
        }
        return count;
    }

    internal static unsafe short AlarmDataFmtGetField(short hFmt, AlarmData data, int localeId, sbyte* sField, sbyte* pStr, byte regionalFormat)
    {
        *pStr = 0;
        // With null data the output stays empty and 0 is returned. Otherwise the field named by
        // sField is written into pStr with a width of 255.
        return data == null ? (short)0 : GetAlarmFieldByName(new string(sField), data, localeId, pStr, 255);
    }

    /// <summary>
    /// The getters found by reflection must match this signature exactly, or CreateDelegate throws.
    /// </summary>
    private unsafe delegate short AlarmFieldGetter(AlarmData data, int localeId, void* bufferPtr, short width);

    private static Dictionary<string, AlarmFieldGetter> fieldGetters;

    /// <summary>The field getter named GetAlarmField&lt;Name&gt; (Module1.UserAndFormatFunctions.cs) for a format field name, as the format engine names fields.</summary>
    private static unsafe short GetAlarmFieldByName(string name, AlarmData data, int localeId, sbyte* buffer, short width)
    {
        // The getter table is built by reflection on the first lookup and reused after that.
        if (fieldGetters == null)
        {
            var getters = new Dictionary<string, AlarmFieldGetter>(StringComparer.OrdinalIgnoreCase);
            // Only static non-public methods are scanned, so a getter declared public or as an
            // instance method is never found.
            foreach (var method in typeof(Module1).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
            {
                var parameters = method.GetParameters();
                // A method qualifies with the prefix, a short return type, four parameters and
                // AlarmData first. The other parameter types are not checked here, so a mismatch
                // surfaces as an ArgumentException from CreateDelegate.
                if (method.Name.StartsWith("GetAlarmField", StringComparison.Ordinal) && method.ReturnType == typeof(short) && parameters.Length == 4 &&
                    parameters[0].ParameterType == typeof(AlarmData))
                {
                    // The key is the name after the prefix. For example, GetAlarmFieldTag is
                    // stored as "Tag", and because lookups ignore case "TAG" also finds it. A
                    // later method with the same suffix replaces an earlier one.
                    getters[method.Name.Substring("GetAlarmField".Length)] = (AlarmFieldGetter)Delegate.CreateDelegate(typeof(AlarmFieldGetter), method);
                }
            }
            fieldGetters = getters;
        }
        AlarmFieldGetter getter;
        // An unknown field name returns 0 and leaves the buffer as the caller prepared it.
        return fieldGetters.TryGetValue(name, out getter) ? getter(data, localeId, buffer, width) : (short)0;
    }

    /// <summary>
    /// Runs an alarm count through the client adaptor and waits for its first result: the
    /// count is created (or reused), and read at once when it may come from the cache.
    /// </summary>
    internal static unsafe IAlarmCountResults AlarmCount(short type, sbyte* equipment, sbyte* filterCriteria, string fields, string orderKeys, string clusterNames,
                                                         int iKeepAliveSeconds, AlarmCountBlock.Mode cachedMode, AlarmCountError.Mode errorMode, AlarmCountType countType)
    {
        LegacyAdaptor adaptor = LegacyAdaptor.Instance;
        if (adaptor == null)
        {
            // Without an adaptor no count is created and the caller gets null.
            return null;
        }
        string equipmentName = equipment == null ? string.Empty : new string(equipment), criteria = filterCriteria == null ? string.Empty : new string(filterCriteria);
        // The calling Cicode task waits (the kernel runs the others) until the count unblocks it.
        short hCode = CodeCurrHnd();
        IAlarmCountResults results = null;
        bool unblocked = false;
        AlarmCountUnblockEventHandler handler = (code, countResults, unblockedType) =>
        {
            if (code == hCode)
            {
                results = countResults;
                unblocked = true;
            }
        };
        // The handler is attached before the count is created, so an unblock raised during
        // creation is not missed.
        adaptor.AlarmCountUnblockedEvent += handler;
        // Created and blocked in one step on the adaptor's queue, so that a count ready at once cannot unblock before the block.
        int id = -1;
        new Torleren.Platform.Tasks.Task(adaptor.TaskQueue, t =>
        {
            // The keep-alive time is passed in milliseconds, so 30 seconds becomes 30000.
            id = adaptor.AlarmCountCreate(type, equipmentName, criteria, fields, orderKeys, clusterNames, iKeepAliveSeconds * 1000, countType);
            if (id != -1)
            {
                adaptor.AlarmCountBlock(id, hCode);
            }
        }).EnqueueAndWait();
        // An id of -1 means the count was not created. The handler is detached, error 274 is
        // trapped only in DisplayErrors mode, and null is returned.
        if (id == -1)
        {
            adaptor.AlarmCountUnblockedEvent -= handler;
            if (errorMode == AlarmCountError.Mode.DisplayErrors)
            {
                UsrErrTrap(274, 0);
            }
            return null;
        }
        // The loop polls every 10 milliseconds with the kernel's sleep until the handler sets
        // unblocked. It stops early when the system begins exiting, in which case results can
        // still be null.
        while (!unblocked && IsSysExiting() == 0)
        {
            KerSleepEx(10);
        }
        adaptor.AlarmCountUnblockedEvent -= handler;
        return results;
    }

    /// <summary>A count of the alarms of the filter, for the equipment at that address (0: all equipment).</summary>
    internal static unsafe int UsrAlarmCountEquipment(short type, long equipmentAddress, sbyte* filterCriteria, int iKeepAliveSeconds, int iCachedMode)
    {
        // The address is read as a pointer to an ANSI name. An address of 0 gives null, which
        // AlarmCount treats as an empty equipment name.
        sbyte* equipment = (sbyte*)equipmentAddress;
        if (IsSysExiting() != 0 || IsSysAborting() != 0)
        {
            // During exit or abort no count is started. -1 is also returned when the count yields
            // no results.
            return -1;
        }
        // A type of 1 requests a historical count and any other value a current count. A non-zero
        // iCachedMode selects the cache mode, and errors are always displayed.
        IAlarmCountResults results = AlarmCount(4, equipment, filterCriteria, string.Empty, string.Empty, string.Empty, iKeepAliveSeconds,
                                                iCachedMode != 0 ? AlarmCountBlock.Mode.FromCache : AlarmCountBlock.Mode.RunQuery, AlarmCountError.Mode.DisplayErrors,
                                                type == 1 ? AlarmCountType.HistoricalCount : AlarmCountType.Count);
        return results == null ? -1 : results.RecordCount;
    }

    /// <summary>Fills a list view with the rows of its filter (the alarm display's list).</summary>
    [DllImport(NativeLibrary)] internal static extern void FillAlarmList(short hAn);

    /// <summary>Starts a record lookup whose result the adaptor hands back to the blocked Cicode task (vars.hRecCode).</summary>
    internal static unsafe short AlarmGetTagByRecordNumber(RecVars vars, int rec, sbyte* sCluster)
    {
        // A record handle of -1 means there is no blocked task to receive the result, so 282 is
        // returned without any lookup.
        if (vars.hRecCode == -1)
        {
            return 282;
        }
        // 0 means the adaptor started the lookup. 274 means it refused it.
        if (LegacyAdaptor.Instance.GetTagByRecordNumber(rec, new string(sCluster), vars))
        {
            return 0;
        }
        return 274;
    }

    /// <summary>A command on one alarm record, routed to the client adaptor; the blocked Cicode task is released when it completes.</summary>
    internal static unsafe short AlarmCommandRec(AlarmCommandEnum command, int rec, sbyte* sCluster, int acknowledgeMode, int arg)
    {
        short ret = 0;
        // Commands run only when alarms are neither disabled nor unsupported. Otherwise 284 is
        // returned and no error is trapped.
        if (AlarmDisableFlag == 0 && nAlarmSupport != 0)
        {
            short hCode = CodeBlock();
            // When CodeBlock returns -1, no task is blocked. 282 is then trapped and returned.
            if (hCode == -1)
            {
                ret = 282;
            }
            else
            {
                string cluster = new string(sCluster);
                bool started;
                // COMMAND_CLEAR_REC and any other value fall through to the unlatch call.
                switch (command)
                {
                    case AlarmCommandEnum.COMMAND_ACK_REC:
                        started = LegacyAdaptor.Instance.AcknowledgeRecordNumber(cluster, rec, hCode);
                        break;
                    case AlarmCommandEnum.COMMAND_ENABLE_REC:
                        started = LegacyAdaptor.Instance.EnableRecordNumber(cluster, rec, acknowledgeMode, hCode);
                        break;
                    default:
                        started = LegacyAdaptor.Instance.UnlatchRecordNumber(cluster, rec, hCode);
                        break;
                }
                // Once the command has started, the task stays blocked and 0 is returned before
                // the error trap. The adaptor's completion releases the task.
                if (started)
                {
                    return 0;
                }
                // The adaptor did not start the command, so no completion will release the task.
                // It is released here and 274 is trapped.
                CodeReady(hCode);
                ret = 274;
            }
            UsrErrTrap(ret, 0);
        }
        else
        {
            ret = 284;
        }
        return ret;
    }

    private static short CategoryOrPriorityMsg(short nMessage, List<int> list, Func<short, bool> ack, Func<short, bool> disable, Func<short, bool> enable, Func<short, bool> unlatch)
    {
        short hCode = CodeBlock();
        if (hCode == -1)
        {
            return 282;
        }
        bool started;
        // Any message other than 33, 34 or 35 runs the unlatch call, so 56 and any unknown number
        // both unlatch.
        switch (nMessage)
        {
            case 33:
                started = ack(hCode);
                break;
            case 34:
                started = disable(hCode);
                break;
            case 35:
                started = enable(hCode);
                break;
            default:
                started = unlatch(hCode);
                break;
        }
        if (started)
        {
            return 0;
        }
        // As with a record command, a command that did not start releases the blocked task at once
        // and returns 274. Unlike AlarmCommandRec, no error is trapped.
        CodeReady(hCode);
        return 274;
    }

    /// <summary>Message 33 acknowledges, 34 disables, 35 enables, 56 unlatches the alarms of the categories.</summary>
    internal static unsafe short AlarmCategoryMsg(short nMessage, string cluster, List<int> list, int arg1, sbyte* arg2)
    {
        LegacyAdaptor adaptor = LegacyAdaptor.Instance;
        // A null comment pointer becomes empty text. Disable receives arg1 and the comment, enable
        // receives arg1 only, and acknowledge and unlatch receive neither.
        string comment = arg2 == null ? string.Empty : new string(arg2);
        return CategoryOrPriorityMsg(nMessage, list, h => adaptor.AcknowledgeCategory(cluster, list, h), h => adaptor.DisableCategory(cluster, list, arg1, comment, h),
                                     h => adaptor.EnableCategory(cluster, list, arg1, h), h => adaptor.UnlatchCategory(cluster, list, h));
    }

    /// <summary>As AlarmCategoryMsg, for the alarms of the priorities.</summary>
    internal static unsafe short AlarmPriorityMsg(short nMessage, string cluster, List<int> list, int arg1, sbyte* arg2)
    {
        LegacyAdaptor adaptor = LegacyAdaptor.Instance;
        string comment = arg2 == null ? string.Empty : new string(arg2);
        // The message numbers and argument passing are the same as in AlarmCategoryMsg, with the
        // priority calls of the adaptor.
        return CategoryOrPriorityMsg(nMessage, list, h => adaptor.AcknowledgePriority(cluster, list, h), h => adaptor.DisablePriority(cluster, list, arg1, comment, h),
                                     h => adaptor.EnablePriority(cluster, list, arg1, h), h => adaptor.UnlatchPriority(cluster, list, h));
    }

    /// <summary>The next record, from rec, of the query or group in the area (the adaptor's record search).</summary>
    internal static unsafe int AlarmFindNextRecQuery(int rec, short nGrp, short nHnd, short hArea, short type, sbyte* sCluster)
    {
        if (LegacyAdaptor.Instance == null)
        {
            // With no adaptor, -1 is returned, the same value as when the search finds no next
            // record.
            return -1;
        }
        // Group handles of 0 are passed as null and are not looked up. The calling task's handle
        // goes with the search.
        var task = LegacyAdaptor.Instance.GetNextRecordNumberQuery(rec, nGrp != 0 ? GrpGetGroupList(nGrp) : null, nHnd != 0 ? GrpGetGroupList(nHnd) : null,
                                                                   hArea != 0 ? GrpGetGroupList(hArea) : null, (AlarmDisplayType)type, new string(sCluster), CodeCurrHnd());
        task.EnqueueAndWait();
        // Prop1 holds the search result after the wait, and a null result gives -1.
        return task.Prop1 == null ? -1 : task.Prop1.NextRecord;
    }

    internal static unsafe int AlarmFindNextRecByTag(int rec, sbyte* sTag, sbyte* sName, sbyte* sDesc, sbyte* sCluster)
    {
        if (LegacyAdaptor.Instance == null)
        {
            return -1;
        }
        // Each native string is copied into a managed string before the search starts, so the
        // buffers need not outlive this call.
        var task = LegacyAdaptor.Instance.GetNextRecordNumberByTag(rec, new string(sTag), new string(sName), new string(sDesc), new string(sCluster), CodeCurrHnd());
        task.EnqueueAndWait();
        return task.Prop1 == null ? -1 : task.Prop1.NextRecord;
    }

    /// <summary>Logs the client's user in with the alarm servers.</summary>
    internal static unsafe byte AlarmLoginUserEx(short hClient, sbyte* userName, sbyte* password)
    {
        if (AlarmDisableFlag != 0 || nAlarmSupport == 0 || LegacyAdaptor.Instance == null)
        {
            // Alarms disabled, unsupported or no adaptor all give 0.
            return 0;
        }
        // The user instance for window -1 is created when none exists. Its pointer is a GCHandle
        // whose target must be a TorlerenUser.
        void* pUser = GetUserInstance(-1, hClient);
        if (pUser == null)
        {
            pUser = TranAddNewUserInstance(-1, hClient);
        }
        var user = (global::Torleren.PelnoVik.User.TorlerenUser)GCHandle.FromIntPtr(new IntPtr(pUser)).Target;
        // The login is enqueued without waiting, so a return of 1 does not mean the login
        // succeeded. A value of 1 from ClientShouldRegisterUser asks the adaptor to register the
        // user.
        LegacyAdaptor.Instance.LoginUser(user, ClientShouldRegisterUser(hClient) == 1).Enqueue();
        return 1;
    }

    /// <summary>Opens the alarm event queue: the adaptor's event queue, the user queue it is written to and the event format.</summary>
    internal static unsafe void EventQueueOpen(sbyte* sFilter)
    {
        if (LegacyAdaptor.Instance == null)
        {
            return;
        }
        // The event manager's queue opens first, with a null filter treated as empty. The
        // broadcast handle, format handle and task follow in that order. OnProcessExit later
        // relies on EventTask being set.
        EventQueue = LegacyAdaptor.Instance.EventManager.Open(FilterType.FILTER_EVENT, sFilter == null ? string.Empty : new string(sFilter), null, null, null);
        EventBroadcast = EventBroadcastOpen();
        EventFormat = EventFormatOpen();
        EventTask = KerTaskStart("AlarmEventQueue");
    }

    [DllImport(NativeLibrary)] internal static extern short EventBroadcastOpen();
    [DllImport(NativeLibrary)] internal static extern short EventFormatOpen();
    [DllImport(NativeLibrary, CharSet = CharSet.Ansi)] internal static extern short KerTaskStart(string name);

    /// <summary>Reads the alarm clusters and their servers from the project's cluster configuration.</summary>
    internal static unsafe void UpdateAlarmClusterConfigurationFromFile(JaldeMex.Alarm.Server.Model.Interfaces.IAlarmModelConfiguration config)
    {
        var configuration = config as JaldeMex.Alarm.Client.Model.AlarmModelConfiguration;
        // Clusters are read by index from 0 until a null or empty name. A configuration of any
        // other type reads no clusters.
        for (short hCluster = 0; configuration != null; hCluster++)
        {
            sbyte* name = ClusterGetName(hCluster);
            if (name == null || *name == 0)
            {
                break;
            }
            var cluster = new ClusterConfiguration(new string(name));
            // Servers are read by index in the same way, so the first null or empty server name
            // ends that cluster's list.
            for (short hServer = 0; ; hServer++)
            {
                int priority, listenerInterval, backoffTime, maxBackoffTime;
                sbyte* server = ClusterGetAlarmServer(hCluster, hServer, out priority, out listenerInterval, out backoffTime, out maxBackoffTime);
                if (server == null || *server == 0)
                {
                    break;
                }
                cluster.ServerList.Add(new JaldeMex.Alarm.Server.Model.Interfaces.ServerConfiguration
                {
                    ServerName = new string(server),
                    Priority = priority,
                    ListenerInterval = listenerInterval,
                    BackoffTime = backoffTime,
                    MaxBackoffTime = maxBackoffTime
                });
            }
            // A cluster is added only after all of its servers have been read.
            configuration.AddCluster(cluster);
        }
    }

    /// <summary>
    /// Holds one cluster's name and server list while the configuration is built.
    /// </summary>
    private sealed class ClusterConfiguration : JaldeMex.Alarm.Server.Model.Interfaces.IAlarmClusterConfiguration
    {
        public ClusterConfiguration(string name)
        {
            ClusterName = name;
        }

        public string ClusterName { get; private set; }

        public List<JaldeMex.Alarm.Server.Model.Interfaces.IAlarmServerConfiguration> ServerList { get; } = new List<JaldeMex.Alarm.Server.Model.Interfaces.IAlarmServerConfiguration>();

        public IEnumerable<JaldeMex.Alarm.Server.Model.Interfaces.IAlarmServerConfiguration> Servers
        {
            get { return ServerList; }
        }

        public JaldeMex.Alarm.Server.Model.Interfaces.IAlarmServerConfiguration FindServer(string serverName)
        {
            // Server names are compared ignoring case, so "almsrv" finds "ALMSRV". Find returns
            // null when no server matches.
            return ServerList.Find(server => string.Equals(server.ServerName, serverName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
