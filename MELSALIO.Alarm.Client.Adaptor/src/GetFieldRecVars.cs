/*
 * RecVars for a FieldGet request with type fixed at 0, plus the field name.
 */
namespace JaldeMex.Alarm.Client.Adaptor
{
	public class GetFieldRecVars : RecVars
	{
		public GetFieldRecVars(string field, short hTagByRecordNumberCode)
			: base(0, hTagByRecordNumberCode, RecVarContext.FieldGet)
		{
			this.Field = field;
		}

		public string Field { get; set; }
	}
}
