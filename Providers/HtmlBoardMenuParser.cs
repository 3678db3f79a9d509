/*
 * Extracts boards from an HTML board menu using two caller-supplied regexes: one for group
 * headings and one for board links. Both regexes and the optional start and end markers must be
 * set before Parse is called. Each board is assigned to the nearest group heading before it, and
 * its URL is resolved through Service.ParseUrl.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Ixrodor.Providers
{
    public class HtmlBoardMenuParser
    {
        public string TableStartingText { get; set; }
        public string TableClosingText { get; set; }
        public Regex GroupHtmlExpression { get; set; }
        public Regex BoardHtmlExpression { get; set; }

        public BoardInfo[] Parse(string html)
        {
            // assert "GroupHtmlExpression"
            //     content: (grpname)
            // 
            // assert "BoardHtmlExpression"
            //     content: (name), (href)
            // 
            
            var boards = new List<BoardInfo>();

            int startIndex;
            // The text is cut so that it starts at the start marker. When the marker is absent,
            // the whole text is kept.
            if( TableStartingText != null &&
                (startIndex = html.IndexOf(TableStartingText)) >= 0)
            {
                html = html.Substring(startIndex);
            }

            int closingIndex;
            // The closing marker is searched for only after the start cut, so an earlier
            // occurrence before the table cannot end it.
            if (TableClosingText != null &&
                (closingIndex = html.IndexOf(TableClosingText)) >= 0)
            {
                html = html.Substring(0, closingIndex);
            }


            // 板郡要素と板要素を検索
            var grps = GroupHtmlExpression.Matches(html);
            var boardMatches = BoardHtmlExpression.Matches(html);

            for(int n=0; n<boardMatches.Count; n++)
            {
                string url, name;
                string grpName = null;

                // Surrounding double quotes are removed from the captured href, so quoted and
                // unquoted attributes give the same URL.
                url  = boardMatches[n].Groups["href"].Value.Trim('\"');
                name = HttpUtility.HtmlDecode( boardMatches[n].Groups["name"].Value.Trim() );

                // Scans the group matches from the last one backward and takes the first that
                // begins before this board. With groups at indexes 10 and 50 and a board at 60,
                // the board gets the group at 50.
                for(int i = grps.Count - 1 ; i >= 0; i--)
                {
                    var grp = grps[i];
                    if(grp.Index < boardMatches[n].Index)
                    {
                        grpName = HttpUtility.HtmlDecode( grp.Groups["grpname"].Value.Trim());
                        break;
                    }
                }
                // A board that appears before every group heading gets no group and is skipped.
                if (grpName != null)
                {

                    BoardDesc? boardDesc;
                    ArticleDesc? articleDesc;

                    Service service = Service.ParseUrl(url, out boardDesc, out articleDesc);

                    if (service != null)
                    {
                        boards.Add(new BoardInfo(service, boardDesc.Value, name, grpName));
                    }
                }
            }


            // Duplicate entries are merged according to BoardInfo's own equality.
            return boards.Distinct().ToArray();
        }
    }
}
