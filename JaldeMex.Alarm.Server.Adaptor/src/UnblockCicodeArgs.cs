/*
 * Carries four values for unblocking a Cicode handle: the handle, short result and error codes,
 * and a halt flag. All four come from the constructor in that order and stay writable afterwards.
 */
namespace JaldeMex.Alarm.Server.Adaptor
{
    public class UnblockCicodeArgs
    {
        short m_AlarmCicodeHandle;
        short m_Result;
        short m_Error;
        bool m_Halt;

        /// <summary>
        /// Result and Error are both short, so swapping them still compiles; pass them in the
        /// declared order.
        /// </summary>
        public UnblockCicodeArgs(short cicodeHandle, short result, short error, bool halt)
        {
            m_AlarmCicodeHandle = cicodeHandle;
            m_Result = result;
            m_Error = error;
            m_Halt = halt;
        }
           
        public short CicodeHandle
        {
            get { return m_AlarmCicodeHandle; }
            set { m_AlarmCicodeHandle = value; }
        }

        public short Result
        {
            get { return m_Result; }
            set { m_Result = value; }
        }

        public short Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }

        public bool Halt
        {
            get { return m_Halt; }
            set { m_Halt = value; }
        }
    }
}
