/*
 * Carries one short alarm control block handle, taken from the constructor's hCntl argument and
 * writable afterwards.
 */
namespace JaldeMex.Alarm.Server.Adaptor
{
    public class ClearAlarmFilterNameArgs
    {
        short m_AlarmControlBlockHandle;

        public ClearAlarmFilterNameArgs(short hCntl)
        {
            m_AlarmControlBlockHandle = hCntl;
        }

        public short AlarmControlBlockHandle
        {
            get { return m_AlarmControlBlockHandle; }
            set { m_AlarmControlBlockHandle = value; }
        }
    }
}
