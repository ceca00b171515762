/*
 * Abstract base for request variable sets, each holding a type code, a record-code handle and a
 * RecVarContext that subclasses fix.
 */
using System;

namespace JaldeMex.Alarm.Client.Adaptor
{
	public abstract class RecVars
	{
		public RecVars(short type, short hTagByRecordNumberCode, RecVarContext context)
		{
			this.Type = type;
			this.hRecCode = hTagByRecordNumberCode;
			this.Context = context;
		}

		public short Type { get; set; }

		public short hRecCode { get; set; }

		public RecVarContext Context { get; set; }
	}
}
