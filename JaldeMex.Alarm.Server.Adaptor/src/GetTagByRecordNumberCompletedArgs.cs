/*
 * Bundles the result of a get-tag-by-record-number call: the AlarmData, a locale id and an untyped
 * Vars object. All three are set by the constructor and stay writable afterwards, and Vars must be
 * cast before its members can be used.
 */
using JaldeMex.AlmCommon;


namespace JaldeMex.Alarm.Server.Adaptor
{
    public class GetTagByRecordNumberCompletedArgs
    {
        AlarmData m_Data;
        int m_LocaleId;
        object m_Vars;

        public GetTagByRecordNumberCompletedArgs(AlarmData data, int localeId, object vars)
        {
            m_Data = data;
            m_LocaleId = localeId;
            m_Vars = vars;
        }

        public AlarmData Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }

        public int LocaleId
        {
            get { return m_LocaleId; }
            set { m_LocaleId = value; }
        }

        public object Vars
        {
            get { return m_Vars; }
            set { m_Vars = value; }
        }
    }
}
