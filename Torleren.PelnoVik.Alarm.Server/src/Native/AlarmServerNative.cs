// The native half of this mixed-mode alarm server module, as the managed half calls it: the
// native structs (plain declarations of the fields the managed half reads) and the native alarm
// engine, kernel and alarm database server API functions (imports). The native half is not in the
// repository; stubs/NativeAlarmEngine stands in for it.
using System;
using System.Runtime.InteropServices;
using Torleren.PelnoVik.Alarm.Server;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AlarmModules.Tests")]

/// <summary>A tag value as the kernel hands it over (41 bytes).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct ELEMENT
{
    public byte Type;
    public double Value;
    public uint Quality;
    public fixed byte Reserved[28];
}

/// <summary>An alarm delay timer: the configured delay, the tick the pending condition began and the pending state (14 bytes).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct SYNC
{
    public int Delay;
    public long Since;
    public short Armed;
}

/// <summary>The alarm's record in the alarm database (RDB): thresholds (NaN = not set) and delays (seconds) of analog alarms.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct ALMRDB
{
    public float High;
    public float HighHigh;
    public float Low;
    public float LowLow;
    public float Deviation;
    public float DeadBand;
    public float Rate;
    public SYNC HighDelay;
    public SYNC HighHighDelay;
    public SYNC LowDelay;
    public SYNC LowLowDelay;
    public SYNC DeviationDelay;
    public fixed sbyte Format[32];
}

/// <summary>The native runtime record of one alarm.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct ALMRUNTIME
{
    public uint ObjectId;
    public int RecNo;
    public short State;
    public short Area;
    public byte Priority;
    public ushort SuppressionGroup;
    public short SuppressionLevel;
    public ALMRDB* pRDB;
    public fixed sbyte Cluster[64];
    public fixed sbyte Tag[80];
}

/// <summary>The runtime record of a multi-state digital alarm: priority of each of the 8 input states (0 = no alarm).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct ARGDIGRUNTIME
{
    public ALMRUNTIME Base;
    public fixed byte StatePriority[8];
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct CICODE64
{
    public long hCode;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct TAGREF
{
    public fixed sbyte Cluster[64];
    public fixed sbyte Tag[80];
}

/// <summary>A tag reference of an input fed by notify-var messages.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct LONETAGREF64
{
    public fixed sbyte Cluster[64];
    public fixed sbyte Tag[80];
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct NativeSubscription
{
    public long hSubs;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct AlarmInputCicodeSubscribedWrapper
{
    public NativeSubscription Base;
}

public enum _ALARM_STATE
{
    ALM_STATE_OFF = 0,
    ALM_STATE_ON = 1,
    ALM_STATE_ACK = 2,
    ALM_STATE_DISABLED = 3
}

public enum _ALARM_ACTION
{
    ALM_ACK = 0,
    ALM_ACK_COMMENT = 1,
    ALM_DISABLE = 2,
    ALM_ENABLE = 3,
    ALM_SHELVE = 4,
    ALM_UNSHELVE = 5,
    ALM_COMMENT = 6,
    ALM_ADD_EVENT = 7
}

public enum eTransitionType
{
    eState,
    eProperty,
    eAction
}

namespace NativeInterop
{
    /// <summary>The analog properties written with a transition; a Has* flag of 0 leaves the property unset.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PropertyBlock
    {
        public int HasSetpoint;
        public float Setpoint;
        public int HasValue;
        public float Value;
        public uint Quality;
        public short AcqError;
    }
}

namespace PlatformMessages
{
    /// <summary>A notify-var message of the kernel (273 bytes): cluster, tag and value text.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct ALM_NOTIFY_VAR_MSG_EX
    {
        public fixed sbyte Cluster[64];
        public fixed sbyte Tag[80];
        public fixed sbyte Value[129];
    }
}

namespace Torleren.NativeMarshal
{
    /// <summary>A managed string copied to native memory as a zero-terminated ANSI string, freed on dispose.</summary>
    public sealed unsafe class AnsiString : IDisposable
    {
        private IntPtr _p;

        public AnsiString(string value)
        {
            _p = Marshal.StringToHGlobalAnsi(value);
        }

        public sbyte* Pointer
        {
            get { return (sbyte*)_p; }
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(_p);
            _p = IntPtr.Zero;
        }
    }
}

namespace JaldeMex.Alarm.DB.Server
{
    public static unsafe class Native
    {
        public static class Memory
        {
            public static void Delete(void* p, ulong size)
            {
                Module1.delete(p, size);
            }
        }

        public static class AlarmDBPropertyDecoder
        {
            [DllImport(Module1.NativeLibrary, EntryPoint = "AlarmDBPropertyDecoder_DestroyAlarmDBServer", CallingConvention = CallingConvention.Cdecl)]
            public static extern void DestroyAlarmDBServer(void* dbServer);
        }
    }

    /// <summary>The alarm database server API (transition thread) of the native half.</summary>
    internal static unsafe class api
    {
        private const string Lib = Module1.NativeLibrary;

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void* create_TransitionThreadDBServerAPI_ptr();

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void etl_ProcessAlarmTransition(void* api, uint objectId, _ALARM_STATE state, long timestamp);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void etl_ProcessAlarmAction(void* api, uint objectId, _ALARM_ACTION action, long timestamp, long endTime, uint userObjectId, sbyte* address, sbyte* message);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void etl_SetDtlAnalogProperties(void* api, uint objectId, NativeInterop.PropertyBlock* properties);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void etl_DeleteObject(void* api, uint objectId, int flags);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint etl_GetUserObjectId(void* api, sbyte* userName);

        // Alarm summary, event journal and archive commands: 0 is success.
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_SummaryAppend(void* api, string tag, long onTime, long offTime, long ackTime, string comment, string description, string user, string address, System.Text.StringBuilder recordId, int size);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_SummarySplit(void* api, string recordId, long time, string user, string address, System.Text.StringBuilder newRecordId, int size);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_SummarySetTime(void* api, string recordId, int timeType, long time, string user, string address);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_SummarySetTimeMs(void* api, string recordId, int timeType, int milli, string user, string address);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_SummarySetComment(void* api, string recordId, string comment, string user, string address);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_SummarySetAsLogged(void* api, string recordId);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_SummaryDelete(void* api, string recordId, string user, string address);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int etl_SummaryMigrateDTData(void* api);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_AddEventComment(void* api, string recordId, string comment, string user, string address);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_UserExists(void* api, string user);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_Archive(void* api, string user, string objectName, string volumePath);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_Mount(void* api, string user, string objectName, string volumePath);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_Dismount(void* api, string user, string objectName);

        /// <summary>Fills fields with the tab-separated fields of the record before recNo; 0 when found.</summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int etl_GetPreviousAlarmRecord(void* api, string user, int recNo, long endTime, System.Text.StringBuilder fields, int size);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void free(void* p);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void* operator_new(ulong size);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void operator_delete(void* p);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void non_trivial_clear(NativeInterop.PropertyBlock* properties);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern sbyte* _strdup(string s);

        [DllImport(Lib, EntryPoint = "_strdup", CallingConvention = CallingConvention.Cdecl)]
        public static extern sbyte* _strdup(sbyte* s);
    }
}

internal static unsafe partial class Module1
{
    internal const string NativeLibrary = "NativeAlarmEngine";

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void FreeNativeBuffer(sbyte* p);

    [DllImport(NativeLibrary, EntryPoint = "operator_delete_sized", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void delete(void* p, ulong size);

    [DllImport(NativeLibrary, EntryPoint = "operator_new", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void* @new(ulong size);

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int _strnicmp(sbyte* a, sbyte* b, ulong count);

    /// <summary>Binds the managed input a native subscription calls back (a GCHandle; 0 unbinds).</summary>
    internal static void setCSharpObject(NativeSubscription* pSubs, object target)
    {
        if (pSubs->hSubs != 0)
        {
            GCHandle.FromIntPtr(new IntPtr(pSubs->hSubs)).Free();
        }
        pSubs->hSubs = target == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(target)).ToInt64();
    }

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DestroyNativeSubscription(NativeSubscription* pSubs);

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int TagRefGetValueAsElement(TAGREF* pTagRef, ELEMENT* pElement, int arrayOffset);

    /// <summary>Subscribes a tag with the kernel; the subscription handle, or -1.</summary>
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int TagRefSubscribe(TAGREF* pTagRef, int pollTime, double deadBand);

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void TagRefUnsubscribe(int hSubs);

    /// <summary>Starts the Cicode expression's subscription with the Cicode engine; 0 on success.</summary>
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int CicodeSubscribe(CICODE64* pCicode, NativeSubscription* pSubs, int pollTime);

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int CicodeGetValueAsElement(CICODE64* pCicode, ELEMENT* pElement);

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void* GetNotificationLog();

    [DllImport(NativeLibrary, EntryPoint = "WriteNotification", CallingConvention = CallingConvention.Cdecl)]
    private static extern void WriteNotification(void* log, PlatformMessages.ALM_NOTIFY_VAR_MSG_EX* pMsg);

    internal static void WriteNotification(void* log, AlarmVarNotification notification)
    {
        WriteNotification(log, notification.pNotifyMsg);
    }

    /// <summary>Runs an operator command of the alarm engine on one alarm; 0 on success.</summary>
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal static extern int AlarmEngineExecuteCommand(uint objectId, int command, string user, string address, string comment);
}
