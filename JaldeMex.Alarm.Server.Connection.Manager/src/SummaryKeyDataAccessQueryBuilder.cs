using System;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    class SummaryKeyDataAccessQueryBuilder : HistoricKeyDataAccessQueryBuilder
    {
        private static readonly IDataParser ParseCaeKey =
            new CaeKeyDataAccessFilterParser(TranslateCaeField, AlarmFields.RecordId);

        protected override void Initialize(IAlarmFilter filter)
        {
            if (filter != null)
            {
                switch (filter.Type)
                {
                    // Cae and summary archive key filters use this class's translator and parser;
                    // every other type, and a null filter, falls back to the base.
                    case FilterType.ActiveCaeKeyRows:
                    case FilterType.SummaryArchiveKey:
                        _translateField = TranslateCaeField;
                        _parser = ParseCaeKey;
                        break;

                    default:
                        base.Initialize(filter);
                        break;
                }
            }
            else
            {
                base.Initialize(filter);
            }
        }
    }
}
