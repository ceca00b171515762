/*
 * Decodes a packed 16-bit alarm word into flags and a state number, and pairs such a decoded value
 * with a time and a comment. AlarmValue does all of its decoding in the constructor. AlarmSample
 * only holds an AlarmValue, a long time and a string, and its Value and Comment stay null until
 * assigned.
 */
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Adaptor
{
    public class AlarmValue
    {
        bool m_Good;
        bool m_Disabled;
        bool m_Multiple;
        bool m_On;
        bool m_Ack;
        sbyte m_State;

        public AlarmValue(short value)
        {
            // After construction Good is always true and Multiple always false; only their setters
            // change them.
            m_Good = true;
            // Shifts bind tighter than &, so this tests bit 9 alone; 0x0200 sets Disabled.
            if ((value >> 9 & 1) != 0)
            {
                m_Disabled = true;
            }
            else
            {
                m_Disabled = false;
            }
            m_Multiple = false;
            // 2063 is 0x80F, so On is true when any of bits 0–3 or bit 11 is set; both 0x0003 and
            // 0x0800 give On.
            if ((value & 2063) != 0)
            {
                m_On = true;
            }
            else
            {
                m_On = false;
            }
            // Ack is the inverse of bit 8, so a word with bit 8 clear gives Ack true.
            if ((~(value >> 8) & 1) != 0)
            {
                m_Ack = true;
            }
            else
            {
                m_Ack = false;
            }
            // With bit 11 set, the low nibble is the state as it stands, so 0x0805 gives 5.
            // Otherwise nibbles 8–15 map to 1–8 and 0–7 map to 0, so 0x000A gives 3, and 0x0003
            // gives 0 while On stays true.
            if ((value & 2048) != 0)
            {
                m_State = (sbyte)(value & 0xf);
            }
            else
            {
                sbyte state = (sbyte)(value & 0xf);
                if (state > 7)
                {
                    m_State = (sbyte)(state - 7);
                }
                else
                {
                    m_State = 0;
                }
            }
        }
        public bool Good
        {
            get { return m_Good; }
            set { m_Good = value; }
        }

        public bool Disabled
        {
            get { return m_Disabled; }
            set { m_Disabled = value; }
        }

        /// <summary>
        /// Multiple states indication
        /// </summary>
        public bool Multiple
        {
            get { return m_Multiple; }
            set { m_Multiple = value; }
        }

        public bool On
        {
            get { return m_On; }
            set { m_On = value; }
        }

        public bool Ack
        {
            get { return m_Ack; }
            set { m_Ack = value; }
        }

        public sbyte State
        {
            get { return m_State; }
            set { m_State = value; }
        }
    }

    public class AlarmSample
    {
        AlarmValue m_Value;
        long m_Time;
        string m_Comment;


        public AlarmValue Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public long Time
        {
            get { return m_Time; }
            set { m_Time = value; }
        }        

        public string Comment
        {
            get { return m_Comment; }
            set { m_Comment = value; }
        }
    }
}
