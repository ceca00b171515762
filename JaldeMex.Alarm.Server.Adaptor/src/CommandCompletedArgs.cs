/*
 * Pairs a command handle with its CommandStatus result. The handle can be reassigned after
 * construction, but the result is read-only once the constructor sets it.
 */
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Adaptor
{
    public class CommandCompletedArgs
    {
        short m_CommandHandle;
        CommandStatus m_Result;

        public CommandCompletedArgs(short hCommandCode, CommandStatus result)
        {
            m_CommandHandle = hCommandCode;
            m_Result = result;
        }

        public short CommandHandle
        {
            get { return m_CommandHandle; }
            set { m_CommandHandle = value; }
        }

        public CommandStatus Result
        {
            get { return m_Result; }
        }
    }
}
