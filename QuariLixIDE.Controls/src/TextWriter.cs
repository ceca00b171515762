/*
 * Renders rows as tab-separated lines; WriterFactory chooses this writer for the Unicode text
 * clipboard format.
 */
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Controls
{
    internal class TextWriter : SeparatedValuesWriterBase
    {
        public TextWriter(List<List<string>> data) : base(data)
        {
        }

        protected internal override string Separator
        {
            get { return "\t"; }
        }
    }
}
