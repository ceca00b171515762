/*
 * Readiness event data for an alarm view: the status kept by the base class plus a view handle,
 * which stays 0 when the status-only constructor is used.
 */
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Adaptor
{
    public class AlarmViewReadyEventArgs : BaseReadyEventArgs
    {
        short m_ViewHandle;

        public AlarmViewReadyEventArgs(DataReadyType status) : base(status)
        {
        }

        public AlarmViewReadyEventArgs(short viewHandle, DataReadyType status) : base(status)
        {
            m_ViewHandle = viewHandle;
        }

        public short ViewHandle
        {
            get { return m_ViewHandle; }
            set { m_ViewHandle = value; }
        }
    }
}
