/*
 * Checks SubInfo's parsing on fixed HTML: a table row with an entity-encoded title and a download
 * count, and a result block with an absolute link.
 */
using Xunit;

namespace DorvaRen.Tests
{
    public class SubInfoTests
    {
        [Fact]
        public void ReadsATableRow()
        {
            string row = "<tr>"
                + "<td class=\"first\"><a href=\"/detail/2.html\" target=\"_blank\" title=\"Show.S01E02-BBB.简体&amp;英文\">Show.S01E02-BBB.简体&amp;英文</a></td>"
                + "<td class=\"tac\">SRT</td><td class=\"tac lang\">简体</td>"
                + "<td class=\"tac hidden-xs\">1.2万</td><td class=\"tac hidden-xs\">2026-12-01</td></tr>";
            SubInfo info = new SubInfo(row, 1);
            Assert.Equal("Show.S01E02-BBB.简体&英文", info.Name);
            Assert.Equal("http://www.zimuku.net/detail/2.html", info.Link);
            // "1.2万" scales to 12000, and the same row with "850" shows that a plain number is
            // taken as is.
            Assert.Equal(12000, info.DownloadCount);
            Assert.Equal(850, new SubInfo(row.Replace("1.2万", "850"), 1).DownloadCount);
        }

        [Fact]
        public void ReadsAResultBlock()
        {
            string block = "\n<h1><a href=\"http://www.zimuku.net/detail/3.html\" target=\"_blank\">Lone.Film.2019</a></h1>\n</div>\n<div class=\"pagination l ";
            SubInfo info = new SubInfo(block, 2);
            Assert.Equal("Lone.Film.2019", info.Name);
            Assert.Equal("http://www.zimuku.net/detail/3.html", info.Link);
            // Type 2 never sets the count, so it keeps the default 0.
            Assert.Equal(0, info.DownloadCount);
        }
    }
}
