/*
 * Template for rendering rows of strings. Render builds the output from the subclass's table and
 * row markers and its cell rendering, in this order: table start, then row start, cells and row
 * end for each row, then table end.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JaldeMex.ValraRio.Controls
{
    internal abstract class WriterBase
    {
        private readonly List<List<string>> data;
        private StringBuilder stringBuilder;
        protected internal abstract string TableStart { get; }
        protected internal abstract string TableEnd { get; }
        protected internal abstract string RowStart { get; }
        protected internal abstract string RowEnd { get; }
        protected abstract void RenderRowCells(IList<string> items);

        internal WriterBase(List<List<string>> data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            
            this.data = data;
        }

        protected internal virtual string Render()
        {
            // A new builder per call lets Render run more than once; Append works only during or
            // after a Render, since the builder is null before the first one.
            stringBuilder = new StringBuilder();

            Append(TableStart);

            RenderDataRows();

            Append(TableEnd);

            return stringBuilder.ToString();
        }

        protected void Append(string text)
        {
            stringBuilder.Append(text);
        }

        private void RenderDataRows()
        {
            foreach (var items in data)
            {
                Append(RowStart);
                RenderRowCells(items);
                Append(RowEnd);
            }
        }
    }
}
