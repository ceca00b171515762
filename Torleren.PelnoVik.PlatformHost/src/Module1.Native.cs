// The half of Module1 that the decompiled platform host lacks: the native functions of its
// native half (user instances, hardware alarms, kernel calls), its global and its string copy.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

[assembly: InternalsVisibleTo("MixedMode.Tests")]

/// <summary>A Windows user's record as the native runtime keeps it (layout owned by the native half).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct USERINFO_VAR
{
}

internal partial class Module1
{
    /// <summary>The native half of this mixed-mode module, which also forwards the kernel calls.</summary>
    internal const string NativeLibrary = "PlatformHostNative";

    /// <summary>Handle of the native performance-counter table; negative when none is held.</summary>
    internal static short gd = -1;

    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe void* ru();
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe short rv(void* userInstance);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe sbyte* rw(void* userInstance);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe int rx(void* userInstance);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe byte ry(void* userInstance);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe byte rz(void* userInstance);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe USERINFO_VAR* sa(void* userInstance);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe void* sb(short hTran, short hClient, short hUser, sbyte* userName, int localeId, byte isClient);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe void* sc(short hTran, short hClient, short hUser, sbyte* userName, USERINFO_VAR* winUserInfo, int localeId, byte isClient);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe void* sd(short hTran, short hClient);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe short se(short hTran, void* userInstance);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe short sf(short hTran, void* userInstance);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe void sg(short hTran, short hClient, void* userInstance);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe void sh(short hTran, short hClient, void* userInstance);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern short sj(short hTran, uint index);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe byte sk(void* userInstance, byte* pUserInfo, int length);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe byte sl(void* userInstance, uint* loginId, sbyte* userName, int length);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe void sm(void* userInstance);
    /// <summary>Frees a Windows user record.</summary>
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe void xv(USERINFO_VAR* winUserInfo);
    /// <summary>Whether a management server is configured.</summary>
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern byte vq();
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern void TblDestroy(short hTbl);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern void KerSleepEx(uint milliseconds);
    /// <summary>Wakes the kernel task waiting on a task handle.</summary>
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern void CodeReady(short hTask);
    /// <summary>Raises a hardware alarm of a device (entry, process, description, argument).</summary>
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern unsafe void PlatformHostErrUsrHwEx(short device, short entry, sbyte* process, sbyte* description, int argument);
    [DllImport(NativeLibrary), SuppressUnmanagedCodeSecurity] internal static extern void PlatformHostErrUsrHwReset(short device, short entry, int argument);
    /// <summary>Hands a runtime-manager message to the kernel (type as its wire number).</summary>
    [DllImport(NativeLibrary, CharSet = CharSet.Ansi), SuppressUnmanagedCodeSecurity] internal static extern void PlatformHostRuntimeManagerMessage(int type, int intField, string stringField);

    /// <summary>
    /// Copies a string into a caller's buffer as a zero-terminated ANSI string: 1 when it fits,
    /// 0 (buffer left empty) when it does not.
    /// </summary>
    internal static unsafe int PlatformSchedulingMarshalStringToUnMan(string value, sbyte* pStrBuf, int nBufSize)
    {
        if (pStrBuf == null || nBufSize <= 0)
            return 0;

        byte[] bytes = Encoding.Default.GetBytes(value ?? string.Empty);
        if (bytes.Length >= nBufSize)
        {
            *pStrBuf = 0;
            return 0;
        }

        Marshal.Copy(bytes, 0, (System.IntPtr)pStrBuf, bytes.Length);
        pStrBuf[bytes.Length] = 0;
        return 1;
    }
}
