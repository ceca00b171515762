/*
 * Pairs a Cicode handle with a filter-session handle, both 16-bit values set at construction and
 * reassignable afterwards.
 */
namespace JaldeMex.Alarm.Client.Adaptor
{
	public class AddFilterSessionCompletedArgs
	{
		public AddFilterSessionCompletedArgs(short cicodeHandle, short filterSessionHandle)
		{
			this.CicodeHandle = cicodeHandle;
			this.FilterSessionHandle = filterSessionHandle;
		}

		public short CicodeHandle { get; set; }

		public short FilterSessionHandle { get; set; }
	}
}
