/*
 * Plain record of one alarm sample: its decoded AlarmValue, a numeric time and a comment.
 */
namespace JaldeMex.Alarm.Client.Adaptor
{
	public class AlarmSample
	{
		public AlarmValue Value { get; set; }

		public long Time { get; set; }

		public string Comment { get; set; }
	}
}
