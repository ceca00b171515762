/*
 * Pairs a command handle with its CommandStatus result. The result is read-only, while the handle
 * stays settable.
 */
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Client.Adaptor
{
	public class CommandCompletedArgs
	{
		public CommandCompletedArgs(short hCommandCode, CommandStatus result)
		{
			this.CommandHandle = hCommandCode;
			this.Result = result;
		}

		public short CommandHandle { get; set; }

		public CommandStatus Result { get; }
	}
}
