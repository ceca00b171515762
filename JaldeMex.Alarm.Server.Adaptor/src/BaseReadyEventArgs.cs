/*
 * Base for ready event data; holds a DataReadyType status that is fixed at construction and
 * exposed read-only.
 */
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Adaptor
{
    public class BaseReadyEventArgs
    {
        DataReadyType m_Status;

        public BaseReadyEventArgs(DataReadyType status)
        {
            m_Status = status;
        }

        public DataReadyType Status
        {
            get { return m_Status; }
        }
    }
}
