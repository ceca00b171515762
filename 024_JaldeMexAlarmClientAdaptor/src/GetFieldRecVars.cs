namespace JaldeMex.Alarm.Client.Adaptor
{
	/// <summary>
	/// Record-lookup context that also names the field to read.
	/// </summary>
	public class GetFieldRecVars : RecVars
	{
		public string Field { get; set; }
	}
}
