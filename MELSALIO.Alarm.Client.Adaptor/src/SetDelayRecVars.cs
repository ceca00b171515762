/*
 * RecVars for a DelaySet request, carrying the delay as a string with its type code.
 */
namespace JaldeMex.Alarm.Client.Adaptor
{
	public class SetDelayRecVars : RecVars
	{
		public SetDelayRecVars(string delay, short type, short hTagByRecordNumberCode)
			: base(type, hTagByRecordNumberCode, RecVarContext.DelaySet)
		{
			this.Delay = delay;
		}

		public string Delay { get; set; }
	}
}
