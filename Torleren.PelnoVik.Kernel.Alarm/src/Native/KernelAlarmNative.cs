// The native half of this mixed-mode runtime alarm module as the managed half calls it: the
// native structs (plain declarations; the C++ standard library and msclr GC-root holders as the
// opaque blocks they are to managed code) and the runtime kernel's functions (imports). The
// native half is not in the repository; stubs/NativeAlarmEngine stands in for it.
using System;
using System.Runtime.InteropServices;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AlarmModules.Tests")]

namespace std
{
    [StructLayout(LayoutKind.Sequential)] internal struct Container { public IntPtr _Myproxy; }
    [StructLayout(LayoutKind.Sequential)] internal struct EmptyAllocator { public byte _Dummy; }
    [StructLayout(LayoutKind.Sequential)] internal struct SizeAllocator { public byte _Dummy; }
    internal static class StringBuffer
    {
        [StructLayout(LayoutKind.Sequential)] internal unsafe struct _Bxty { public fixed sbyte _Buf[16]; }
    }
    [StructLayout(LayoutKind.Sequential)] internal struct dg { public IntPtr _First, _Last, _End; }
    [StructLayout(LayoutKind.Sequential)] internal struct dm { public IntPtr _First, _Last, _End; }
    [StructLayout(LayoutKind.Sequential)] internal struct dp { public IntPtr _First, _Last, _End; }
    [StructLayout(LayoutKind.Sequential)] internal struct dq { public IntPtr _First, _Last, _End; }
    [StructLayout(LayoutKind.Sequential)] internal struct dr { public byte _Dummy; }
    [StructLayout(LayoutKind.Sequential)] internal struct ds { public byte _Dummy; }
    [StructLayout(LayoutKind.Sequential)] internal struct dt { public IntPtr _First, _Last, _End; }
    [StructLayout(LayoutKind.Sequential)] internal struct dy { public IntPtr _First, _Last, _End; }
    [StructLayout(LayoutKind.Sequential)] internal struct dz { public IntPtr _First, _Last, _End; }
    [StructLayout(LayoutKind.Sequential)] internal struct ed { public IntPtr _First, _Last, _End; }
    [StructLayout(LayoutKind.Sequential)] internal struct ei { public IntPtr _First, _Last, _End; }
    [StructLayout(LayoutKind.Sequential)] internal struct ej { public byte _Dummy; }
}

namespace msclr
{
    // gcroot<T> holders: one GCHandle each.
    [StructLayout(LayoutKind.Sequential)] internal struct SessionDictionaryRoot { public long _handle; }
    [StructLayout(LayoutKind.Sequential)] internal struct AlarmConfigurationRoot { public long _handle; }
    [StructLayout(LayoutKind.Sequential)] internal struct TaskRoot { public long _handle; }
    [StructLayout(LayoutKind.Sequential)] internal struct KernelTaskQueueRoot { public long _handle; }

    namespace interop.details
    {
        [StructLayout(LayoutKind.Sequential)] internal struct NativeHandle { public IntPtr _ptr; }
    }
}

namespace PlatformHost
{
}

/// <summary>An alarm category of the project (display fonts per state, SOE flags).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct CATEGORY
{
    public short nCategory;
    public fixed short Font[8];
    public fixed short SoeFont[8];
    public short nPriority;
    public short Flags;
}

/// <summary>A notify-post message of the alarm update queue.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct NOTIFYPOST
{
    public short nType;
    public short nLength;
    public fixed sbyte Data[256];
}

/// <summary>A cluster id (hardware alarm requests).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct CLID_V
{
    public short nCluster;
    public short nServer;
}

/// <summary>A record id of a hardware alarm request.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct RID
{
    public short nCluster;
    public short nServer;
}

/// <summary>A Cicode function's version id (passed by value).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct VERID
{
    public int nVersion;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct DATA_BROWSE_OPEN
{
    public fixed sbyte sFilter[256];
    public fixed sbyte sFields[256];
    public int nType;
    public int nMode;
    public int nRowLimit;
}

/// <summary>A native reference to a managed alarm record (a GCHandle).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct cy
{
    public long _handle;
}

[StructLayout(LayoutKind.Sequential)]
internal struct AlarmDataRoot
{
    public long _handle;
}

internal enum AlarmCommandEnum
{
    COMMAND_ACK_REC,
    COMMAND_ENABLE_REC,
    COMMAND_CLEAR_REC
}
