// The half of Module1 and the native struct that the decompiled managed half lacks.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

// The C++/CLI runtime support (CrtImplementationDetails.*) and msclr helpers of this module are also the ones 023 and 026 use.
[assembly: InternalsVisibleTo("Torleren.Compiler.Graphics")]
[assembly: InternalsVisibleTo("Torleren.PelnoVik.Alarm.Server")]
[assembly: InternalsVisibleTo("MixedMode.Tests")]

/// <summary>The native element record passed to ElementTranPostDelegate (layout owned by the native half).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ELEMENT
{
}

internal partial class Module1
{
    /// <summary>The native half of this mixed-mode module.</summary>
    internal const string NativeLibrary = "ManagedUtilNative";

    /// <summary>Frees a block the native half allocated.</summary>
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void FreeBlock(sbyte* block);

    /// <summary>
    /// Copies a string into a caller's buffer as a zero-terminated ANSI string: 1 when it fits,
    /// 0 (buffer left empty) when it does not.
    /// </summary>
    internal static unsafe int MarshalStringToUnMan(string value, sbyte* pStrBuf, int nBufSize)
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
