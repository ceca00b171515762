namespace JaldeMex.Alarm.Client.Adaptor
{
	/// <summary>
	/// Record-lookup context that carries a threshold value as text.
	/// </summary>
	public class SetThresholdRecVars : RecVars
	{
		public string Threshold { get; set; }
	}
}
