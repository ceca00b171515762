/*
 * Base for plain-text writers. It uses no table or row start markers; each row's cells are joined
 * by the subclass's Separator and ended by Environment.NewLine.
 */
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.ValraRio.Controls
{
    internal abstract class SeparatedValuesWriterBase : WriterBase
    {
        protected internal abstract string Separator { get; }

        public SeparatedValuesWriterBase(List<List<string>> data) : base(data)
        {
        }

        protected internal override string TableStart
        {
            get { return string.Empty; }
        }

        protected internal override string TableEnd
        {
            get { return string.Empty; }
        }

        protected internal override string RowStart
        {
            get { return string.Empty; }
        }

        protected internal override string RowEnd
        {
            get { return System.Environment.NewLine; }
        }

        protected override void RenderRowCells(IList<string> items)
        {
            // With a tab separator, rows ["a","b"] and ["c"] give "a\tb", a newline, "c" and a
            // newline; an empty row yields only a newline.
            Append(string.Join(Separator, items.ToArray()));
        }
    }
}
