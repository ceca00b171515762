namespace JaldeMex.Alarm.Client.Adaptor
{
	/// <summary>
	/// Record-lookup context that carries a delay value as text.
	/// </summary>
	public class SetDelayRecVars : RecVars
	{
		public string Delay { get; set; }
	}
}
