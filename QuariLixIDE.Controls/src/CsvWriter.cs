/*
 * Renders rows as lines of values joined by commas, taking its table and row markers from
 * SeparatedValuesWriterBase.
 */
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Controls
{
    internal class CsvWriter : SeparatedValuesWriterBase
    {
        public CsvWriter(List<List<string>> data) : base(data)
        {
        }

        protected internal override string Separator
        {
            get { return ","; }
        }
    }
}
