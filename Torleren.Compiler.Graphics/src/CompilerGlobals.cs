// The native project compiler's side that the graphics step reads: its globals (set by the
// compiler when it loads this module) and the functions it exports (library ctcmp32).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: InternalsVisibleTo("MixedMode.Tests")]

/// <summary>One slot of the include table: the project database name, then its path.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct INCLTBL
{
	public fixed sbyte name[64];
	public fixed sbyte path[260];
}

/// <summary>One entry of the master table: the master computer path of a project.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct MASTERTBL
{
	public fixed sbyte name[260];
}

internal static unsafe class CompilerGlobals
{
	internal const string NativeLibrary = "ctcmp32";

	/// <summary>Include slots; the last one is the project being compiled.</summary>
	public static short _MaxIncl;
	public static INCLTBL* _InclTable;
	public static MASTERTBL* _MasterTable;
	/// <summary>Symbol table of the master entries, keyed by project database name.</summary>
	public static int hMasterSym;
	/// <summary>Name of the project database the compiler is working on.</summary>
	public static sbyte* CmpUserDatabase;

	[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
	public static extern void LexSetPath(sbyte* path);

	/// <summary>Index of a symbol in the table <paramref name="hSym"/>; -1 when absent.</summary>
	[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
	public static extern short SymSearch(int hSym, sbyte* name);

	/// <summary>Reports a numbered compile message; nonzero when the compiler counts it as an error.</summary>
	[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	public static extern short CmpAigMessage(int code, string name, string context, string file, int id);

	/// <summary>Reports a warning text of a graphic.</summary>
	[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	public static extern void CmpAigWarning(string message, string context, string graphic);
}
