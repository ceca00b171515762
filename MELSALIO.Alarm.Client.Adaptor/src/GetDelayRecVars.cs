namespace JaldeMex.Alarm.Client.Adaptor
{
	/// <summary>
	/// Record-lookup context that reads a delay (called by the runtime alarm module, part 010).
	/// </summary>
	public class GetDelayRecVars : RecVars
	{
		public GetDelayRecVars(short type, short hTagByRecordNumberCode)
			: base(type, hTagByRecordNumberCode, RecVarContext.DelayGet)
		{
		}
	}
}
