/*
 * Wraps one control-block handle, taken from the constructor's hCntl argument.
 */
namespace JaldeMex.Alarm.Client.Adaptor
{
	public class ClearAlarmFilterNameArgs
	{
		public ClearAlarmFilterNameArgs(short hCntl)
		{
			this.AlarmControlBlockHandle = hCntl;
		}

		public short AlarmControlBlockHandle { get; set; }
	}
}
