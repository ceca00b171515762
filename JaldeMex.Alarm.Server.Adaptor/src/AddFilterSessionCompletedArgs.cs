/*
 * Carries the two short handles reported when adding a filter session completes: a Cicode handle
 * and the filter session handle. Both are set by the constructor and stay writable afterwards.
 */
namespace JaldeMex.Alarm.Server.Adaptor
{
    public class AddFilterSessionCompletedArgs
    {
        short m_CicodeHandle;
        short m_FilterSessionHandle;

        public AddFilterSessionCompletedArgs(short cicodeHandle, short filterSessionHandle)
        {
            m_CicodeHandle = cicodeHandle;
            m_FilterSessionHandle = filterSessionHandle;
        }

        public short CicodeHandle
        {
            get { return m_CicodeHandle; }
            set { m_CicodeHandle = value; }
        }

        public short FilterSessionHandle
        {
            get { return m_FilterSessionHandle; }
            set { m_FilterSessionHandle = value; }
        }
    }
}
