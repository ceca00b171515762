/*
 * Defines variable records for record requests: an abstract base holding a type code, a record
 * handle and a RecVarContext, and three subclasses that each add one string. Each subclass
 * constructor only forwards its arguments, so Delay, Threshold and Field stay null until assigned.
 */
namespace JaldeMex.Alarm.Server.Adaptor
{
    public abstract class RecVars
    {
        short m_type;
        short m_hRecCode;
        RecVarContext m_Context;

        /// <summary>
        /// The hTagByRecordNumberCode argument is stored as the hRecCode property.
        /// </summary>
        public RecVars(short type, short hTagByRecordNumberCode, RecVarContext context)
        {
            m_type = type;
            m_hRecCode = hTagByRecordNumberCode;
            m_Context = context;
        }

        /// <summary>
        /// Type is a plain short set by the constructor; nothing here checks it against the
        /// subclass in use.
        /// </summary>
        public short Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public short hRecCode
        {
            get { return m_hRecCode; }
            set { m_hRecCode = value; }
        }

        public RecVarContext Context
        {
            get { return m_Context; }
            set { m_Context = value; }
        }
    }

    public class SetDelayRecVars : RecVars
    {
        string m_Delay;

        public SetDelayRecVars(short type, short hTagByRecordNumberCode, RecVarContext context)
            : base(type, hTagByRecordNumberCode, context)
        {
        }

        /// <summary>
        /// Delay here and Threshold below are stored as raw strings; nothing in these classes
        /// parses or checks their text.
        /// </summary>
        public string Delay
        {
            get { return m_Delay; }
            set { m_Delay = value; }
        }
    }

    public class SetThresholdRecVars : RecVars
    {
        string m_Threshold;

        public SetThresholdRecVars(short type, short hTagByRecordNumberCode, RecVarContext context)
            : base(type, hTagByRecordNumberCode, context)
        {
        }

        public string Threshold
        {
            get { return m_Threshold; }
            set { m_Threshold = value; }
        }
    }


    public class GetFieldRecVars : RecVars
    {
        string m_Field;

        public GetFieldRecVars(short type, short hTagByRecordNumberCode, RecVarContext context)
            : base(type, hTagByRecordNumberCode, context)
        {
        }

        public string Field
        {
            get { return m_Field; }
            set { m_Field = value; }
        }
    }
}
