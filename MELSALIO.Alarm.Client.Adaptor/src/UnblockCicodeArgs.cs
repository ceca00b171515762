/*
 * Holds the outcome reported for a Cicode handle: a result code, an error code and a halt flag.
 * Halt is marshalled as a one-byte boolean in both the constructor parameter and the property
 * accessors.
 */
using System.Runtime.InteropServices;

namespace JaldeMex.Alarm.Client.Adaptor
{
	public class UnblockCicodeArgs
	{
		public UnblockCicodeArgs(short cicodeHandle, short result, short error, [MarshalAs(UnmanagedType.U1)] bool halt)
		{
			this.CicodeHandle = cicodeHandle;
			this.Result = result;
			this.Error = error;
			this.Halt = halt;
		}

		public short CicodeHandle { get; set; }

		public short Result { get; set; }

		public short Error { get; set; }

		public bool Halt
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get;
			[param: MarshalAs(UnmanagedType.U1)]
			set;
		}
	}
}
