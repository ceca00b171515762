/*
 * Picks a writer for a clipboard data format name, compared ordinally and ignoring case: HTML gets
 * HtmlWriter, Unicode text gets TextWriter, and comma-separated values get CsvWriter.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace JaldeMex.ValraRio.Controls
{
    internal static class WriterFactory
    {
        internal static WriterBase Create(string dataFormat, List<List<string>> data)
        {
            if (string.Equals(dataFormat, DataFormats.Html, StringComparison.OrdinalIgnoreCase))
            {
                return (new HtmlWriter(data)); ;
            }
            if (string.Equals(dataFormat, DataFormats.UnicodeText, StringComparison.OrdinalIgnoreCase))
            {
                return (new TextWriter(data));
            }
            if (string.Equals(dataFormat, DataFormats.CommaSeparatedValue, StringComparison.OrdinalIgnoreCase))
            {
                return (new CsvWriter(data));
            }
            else
            {
                // Any other format, including plain Text, throws ArgumentException.
                throw new ArgumentException(string.Format("Unrecognized data format."), "dataFormat");
            }
        }
    }
}
