/*
 * RecVars for a ThresholdSet request, carrying the threshold as a string with its type code.
 */
namespace JaldeMex.Alarm.Client.Adaptor
{
	public class SetThresholdRecVars : RecVars
	{
		public SetThresholdRecVars(string threshold, short type, short hTagByRecordNumberCode)
			: base(type, hTagByRecordNumberCode, RecVarContext.ThresholdSet)
		{
			this.Threshold = threshold;
		}

		public string Threshold { get; set; }
	}
}
