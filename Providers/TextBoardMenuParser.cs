/*
 * Parses a tab-separated board table. A row with text in the first column starts a group, and an
 * indented row defines a board from host, path and title. Boards are resolved through
 * Service.ParseUrl and tagged with the current group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixrodor.Providers
{
    public class TextBoardMenuParser
    {
        public BoardInfo[] Parse(string text)
        {
            var retval = new List<BoardInfo>();

            StringReader rd = new StringReader( text );

            // Boards listed before any group row fall under this default group name.
            string currentgroup = "不明";
            string line;
            // Parsing stops at the first empty line or at the end of the text.
            while (!string.IsNullOrEmpty( line = rd.ReadLine() ))
            {
                var items = line.Split('\t');

                if (items[0].Length > 0)
                {
                    // 板グループ行
                    currentgroup = items[0];
                }
                else if(items.Length > 3)
                {
                    // 板の定義行

                    // レンタル板などは http://cha2.jp/:pinkdome/ などの形式らしい
                    var url = string.Format("http://{0}/{1}",items[1], items[2]);

                    BoardDesc? boardDesc;
                    ArticleDesc? articleDesc;

                    Service service = Service.ParseUrl(url, out boardDesc, out articleDesc);

                    if (service != null)
                    {
                        retval.Add(new BoardInfo(service, boardDesc.Value, items[3], currentgroup));
                    }
                }
            }

            return retval.ToArray();
        }
    }
}
