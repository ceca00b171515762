/*
 * Event data pairing a view handle with the data-ready status kept in the base class.
 */
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Client.Adaptor
{
	public class AlarmViewReadyEventArgs : BaseReadyEventArgs
	{
		public AlarmViewReadyEventArgs(short viewHandle, DataReadyType status) : base(status)
		{
			this.ViewHandle = viewHandle;
		}

		public short ViewHandle { get; set; }
	}
}
