/*
 * Event data pairing a control handle with the data-ready status kept in BaseReadyEventArgs.
 */
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Client.Adaptor
{
	public class DisplayViewReadyEventArgs : BaseReadyEventArgs
	{
		public DisplayViewReadyEventArgs(short controlHandle, DataReadyType status) : base(status)
		{
			this.ControlHandle = controlHandle;
		}

		public short ControlHandle { get; set; }
	}
}
