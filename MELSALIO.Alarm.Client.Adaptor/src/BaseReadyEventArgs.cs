/*
 * Holds a DataReadyType status, fixed at construction, that derived event-data types share.
 */
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Client.Adaptor
{
	public class BaseReadyEventArgs
	{
		public BaseReadyEventArgs(DataReadyType status)
		{
			this.Status = status;
		}

		public DataReadyType Status { get; }
	}
}
