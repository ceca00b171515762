/*
 * Renders rows as an HTML table wrapped in the Windows clipboard HTML format. The output starts
 * with a text header of byte offsets, followed by html and body tags around fragment markers that
 * enclose the table. Each cell is HTML-encoded inside td tags, and each row ends with a newline
 * after its closing tr tag.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JaldeMex.ValraRio.Controls
{
    internal class HtmlWriter : WriterBase
    {
        /// <summary>
        /// StartHTML and StartFragment are fixed here; only the two end offsets are filled in, as
        /// eight-digit numbers.
        /// </summary>
        private const string WriteTemplate =
            "Version:0.9\r\nStartHTML:00000097\r\nEndHTML:{0}\r\nStartFragment:00000133\r\nEndFragment:{1}\r\n";

        public HtmlWriter(List<List<string>> data) : base(data)
        {
        }

        protected internal override string TableStart
        {
            get { return "<table>"; }
        }

        protected internal override string TableEnd
        {
            get { return "</table>"; }
        }

        protected internal override string RowStart
        {
            get { return "<tr>"; }
        }

        protected internal override string RowEnd
        {
            get { return string.Format("</tr>{0}", System.Environment.NewLine); }
        }

        protected internal override string Render()
        {
            StringBuilder sb = new StringBuilder(base.Render());

            // Offsets count UTF-8 bytes, not characters. For a table of 20 bytes, EndFragment is
            // 155 and EndHTML is 191, written as "00000155" and "00000191".
            int endFragment = 135 + GetByteCount(sb);
            int endHtml = endFragment + 36;

            string header = string.Format(CultureInfo.InvariantCulture, WriteTemplate, HeaderOffsets(endHtml, endFragment));

            string htmlStart = string.Format("{0}<html>\r\n<body>\r\n<!--StartFragment-->"
                , header);

            // The prefix is inserted only after the offsets are computed, because the byte count
            // must cover the table markup alone.
            sb.Insert(0, htmlStart);

            sb.Append("\r\n<!--EndFragment-->\r\n</body>\r\n</html>");

            return sb.ToString();
        }

        protected override void RenderRowCells(IList<string> items)
        {
            foreach (var item in items)
            {
                Append(string.Format("<td>{0}</td>", System.Net.WebUtility.HtmlEncode(item)));
            }
        }

        private static object[] HeaderOffsets(int endHtml, int endFragment)
        {
            return new object[]
                       {
                           endHtml.ToString("00000000", CultureInfo.InvariantCulture),
                           endFragment.ToString("00000000", CultureInfo.InvariantCulture),
                       };
        }

        /// <summary>
        /// One-element buffer, reused for every character that the byte count encodes.
        /// </summary>
        private static readonly char[] singleCharacter = new char[1];

        private static int GetByteCount(StringBuilder stringBuilder, int start = 0, int end = -1)
        {
            int res = 0;
            end = end > -1 ? end : stringBuilder.Length;

            for (int i = start; i < end; i++)
            {
                singleCharacter[0] = stringBuilder[i];
                res += System.Text.Encoding.UTF8.GetByteCount(singleCharacter);
            }

            return res;
        }
    }
}
