/*
 * Readiness event data for a display view: the base status plus a control handle, which is 0 until
 * it is assigned.
 */
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Adaptor
{
    public class DisplayViewReadyEventArgs : BaseReadyEventArgs
    { 
        short m_ControlHandle;

        public DisplayViewReadyEventArgs(DataReadyType status) : base(status)
        {
        }

        public short ControlHandle
        {
            get { return m_ControlHandle; }
            set { m_ControlHandle = value; }
        }
    }
}
