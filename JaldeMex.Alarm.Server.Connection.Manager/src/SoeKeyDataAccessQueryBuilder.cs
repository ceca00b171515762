/*
 * Picks the field translator and filter parser for historic key queries. The two SOE key filter
 * types use SOE field translation and a parser shared by all instances. Every other filter type,
 * and a null filter, falls through to the base class setup.
 */
using System;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal class SoeKeyDataAccessQueryBuilder : HistoricKeyDataAccessQueryBuilder
    {
        private static readonly IDataParser ParseSoeKey;

        static SoeKeyDataAccessQueryBuilder()
        {
            // Built once in the static constructor, so every instance reuses the same parser,
            // which is given SYSTIME.
            ParseSoeKey = new SoeKeyDataAccessFilterParser(TranslateSoeField, AlarmFields.SYSTIME);
        }

        protected override void Initialize(IAlarmFilter filter)
        {
            if (filter != null)
            {
                switch(filter.Type)
                {
                    case FilterType.SoeHistoricKeyAlarmSequence:
                    case FilterType.SoeHistoricKeyAlarmTimeRange:
                    {
                        _translateField = DataAccessQueryBuilder.TranslateSoeField;
                        _parser = ParseSoeKey;
                        break;
                    }
                    default:
                        base.Initialize(filter);
                        break;
                }
            }
            else
            {
                // A null filter has no Type to switch on, so it goes straight to the base setup.
                base.Initialize(filter);
            }
        }
    }
}
