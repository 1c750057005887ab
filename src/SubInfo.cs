/*
 * Parses one HTML fragment of a search result with regular expressions into a name, an absolute
 * link and a download count. Type 2 reads only the first anchor and keeps the count at 0, while
 * any other type also reads a title attribute and a count cell.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace DorvaRen
{
    /// <summary>
    /// One search result of the subtitle site: a table row (type 1) or a result block (type 2).
    /// </summary>
    public class SubInfo
    {
        private static readonly Uri _site = new Uri("http://www.zimuku.net/");

        public string Name { get; private set; }
        public string Link { get; private set; }
        public int DownloadCount { get; private set; }

        public SubInfo(string html, int type)
        {
            Match link = Regex.Match(html, "<a [^>]*href=\"([^\"]*)\"[^>]*>([^<]*)</a>");
            // Relative hrefs such as /detail/2.html resolve against _site, and absolute ones stay
            // as they are.
            Link = new Uri(_site, WebUtility.HtmlDecode(link.Groups[1].Value)).ToString();
            if (type == 2)
            {
                Name = WebUtility.HtmlDecode(link.Groups[2].Value);
                return;
            }
            Name = WebUtility.HtmlDecode(Regex.Match(html, "title=\"([^\"]*)\"").Groups[1].Value);
            string count = Regex.Match(html, "<td class=\"tac hidden-xs\">([^<]*)</td>").Groups[1].Value.Trim();
            decimal scale = 1;
            if (count.EndsWith("万"))
            {
                scale = 10000;
                count = count.TrimEnd('万');
            }
            // For example, "1.2万" gives 1.2 × 10000 = 12000; an empty or non-numeric cell throws
            // FormatException.
            DownloadCount = (int)(decimal.Parse(count, CultureInfo.InvariantCulture) * scale);
        }
    }
}
