/*
 * Decodes a packed 16-bit alarm status word into flags and a state number. The constructor always
 * sets Good to true and Multiple to false.
 */
using System;
using System.Runtime.InteropServices;

namespace JaldeMex.Alarm.Client.Adaptor
{
	public class AlarmValue
	{
		public AlarmValue(short value)
		{
			this.Good = true;
			this.Disabled = Convert.ToBoolean(value >> 9 & 1);
			this.Multiple = false;
			// Bit 10 picks the encoding. When it is set, On is bit 11. Otherwise On is true if any
			// of the low four bits is set.
			this.On = (Convert.ToBoolean((value & 1024) != 0) ? Convert.ToBoolean(value & 2048) : Convert.ToBoolean(value & 15));
			// Ack is true only when bit 8 is clear.
			this.Ack = Convert.ToBoolean((int)(~(int)((ushort)value >> 8) & 1));
			if ((value & 1024) != 0)
			{
				this.State = (sbyte)(value & 15);
				return;
			}
			// Example: 0x0009 has bit 10 clear and low nibble 9, so State is 9 - 7 = 2. Nibbles 0
			// to 7 give State 0.
			int nibble = value & 15;
			if (nibble <= 7)
			{
				this.State = 0;
				return;
			}
			this.State = (sbyte)(nibble - 7);
		}

		public bool Good
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get;
			[param: MarshalAs(UnmanagedType.U1)]
			set;
		}

		public bool Disabled
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get;
			[param: MarshalAs(UnmanagedType.U1)]
			set;
		}

		public bool Multiple
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get;
			[param: MarshalAs(UnmanagedType.U1)]
			set;
		}

		public bool On
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get;
			[param: MarshalAs(UnmanagedType.U1)]
			set;
		}

		public bool Ack
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get;
			[param: MarshalAs(UnmanagedType.U1)]
			set;
		}

		public sbyte State { get; set; }
	}
}
