/*
 * Checks that the HTML copy writer escapes cell text. A comment containing '<' and '&' must come
 * out inside its td as &lt; and &amp;.
 */
using System.Collections.Generic;
using JaldeMex.ValraRio.Controls;
using Xunit;

namespace IdeControls.Tests
{
    public class ClipboardHtmlTests
    {
        [Fact]
        public void CopiedCellsAsHtmlKeepTheirAngleBracketsAndAmpersandsAsText()
        {
            var rows = new List<List<string>>
            {
                new List<string> { "NAME", "COMMENT" },
                new List<string> { "Level1", "Level <5 & falling" },
            };

            Assert.Contains("<td>Level &lt;5 &amp; falling</td>", new HtmlWriter(rows).Render());
        }
    }
}
