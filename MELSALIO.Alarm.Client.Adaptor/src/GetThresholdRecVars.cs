namespace JaldeMex.Alarm.Client.Adaptor
{
	/// <summary>
	/// Record-lookup context that reads a threshold (called by the runtime alarm module, part 010).
	/// </summary>
	public class GetThresholdRecVars : RecVars
	{
		public GetThresholdRecVars(short type, short hTagByRecordNumberCode)
			: base(type, hTagByRecordNumberCode, RecVarContext.ThresholdGet)
		{
		}
	}
}
