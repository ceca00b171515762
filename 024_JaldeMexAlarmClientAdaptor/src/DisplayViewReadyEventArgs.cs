using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Client.Adaptor
{
	/// <summary>
	/// Ready notification that carries the handle of the display control.
	/// </summary>
	public class DisplayViewReadyEventArgs : BaseReadyEventArgs
	{
		public short ControlHandle { get; set; }
	}
}
