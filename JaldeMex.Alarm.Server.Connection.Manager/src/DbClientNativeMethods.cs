/*
 * Exposes three functions exported by DBClient.Dll through IDbClientNativeMethods. Each instance
 * method passes its arguments unchanged to a matching P/Invoke declaration in the nested class.
 * The marshaling attributes set the native types of the parameters.
 */
using System.Runtime.InteropServices;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
	public class DbClientNativeMethods: IDbClientNativeMethods
	{
		public void ConnectToSystem(string SystemsXmlPath, string SystemName, int ServerType, bool AdviseEnabled, out object ppUnk)
		{
			NativeMethods.ConnectToSystem(SystemsXmlPath, SystemName, ServerType, AdviseEnabled, out ppUnk);
		}
		public void InitDBClientLogFile(string Suffix)
		{
			NativeMethods.InitDBClientLogFile(Suffix);
		}
		public void SetLoggingParameters(string RegKey, string FileBase, bool Enabled, int MaxSize, int MaxFiles, int OldFiles)
		{
			NativeMethods.SetLoggingParameters(RegKey, FileBase, Enabled, MaxSize, MaxFiles, OldFiles);
		}
		private class NativeMethods
		{
			/// <summary>
			/// ppUnk comes back as a COM interface pointer wrapped in an object, and the bool is
			/// marshaled as a four-byte Win32 BOOL.
			/// </summary>
			[DllImport("DBClient.Dll")]
			internal static extern void ConnectToSystem([MarshalAs(UnmanagedType.LPWStr)] string SystemsXmlPath, [MarshalAs(UnmanagedType.LPWStr)] string SystemName, [MarshalAs(UnmanagedType.I4)] int ServerType, [MarshalAs(UnmanagedType.Bool)] bool AdviseEnabled, [MarshalAs(UnmanagedType.Interface)] out object ppUnk);
			/// <summary>
			/// The suffix is marshaled as an ANSI string (LPStr), unlike the wide-string (LPWStr)
			/// parameters of the other two functions.
			/// </summary>
			[DllImport("DBClient.Dll")]
			internal static extern void InitDBClientLogFile([MarshalAs(UnmanagedType.LPStr)] string Suffix);
			[DllImport("DBClient.Dll")]
			internal static extern void SetLoggingParameters([MarshalAs(UnmanagedType.LPWStr)] string RegKey, [MarshalAs(UnmanagedType.LPWStr)] string FileBase, [MarshalAs(UnmanagedType.Bool)] bool Enabled, [MarshalAs(UnmanagedType.I4)] int MaxSize, [MarshalAs(UnmanagedType.I4)] int MaxFiles, [MarshalAs(UnmanagedType.I4)] int OldFiles);
		}
	}
}
