/*
 * Holds AlarmData, a locale ID and an untyped object given at construction. All three stay
 * settable afterwards.
 */
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Client.Adaptor
{
	public class GetTagByRecordNumberCompletedArgs
	{
		public GetTagByRecordNumberCompletedArgs(AlarmData data, int localeId, object vars)
		{
			this.Data = data;
			this.LocaleId = localeId;
			this.Vars = vars;
		}

		public AlarmData Data { get; set; }

		public int LocaleId { get; set; }

		public object Vars { get; set; }
	}
}
