/*
 * Fetches a bulletin-board system's board directory and parses it. Each board-table URL is tried
 * in turn: the raw bytes are decoded with the subclass's Encoding and handed to the subclass's
 * ParseBoardTableContent, and the first non-empty result wins.
 */
namespace Ixrodor.Providers
{
    // 2ch, したらば などの掲示板システム一式を網羅するクラス
    internal abstract class BbsProvider : Provider
    {
        public abstract System.Text.Encoding Encoding { get; }

        protected sealed override BoardInfo[] CreateBoardMenuImpl()
        {
            // With no board-table URLs, an empty array is returned and no request is made.
            if (BbsTableUrl == null) return new BoardInfo[0];

            foreach(var url in this.BbsTableUrl)
            {
                var content = NetUtility.QueryUrl(url);
                if(content != null)
                {
                    var items = this.ParseBoardTableContent(this.Encoding.GetString(content));
                    if(items.Length > 0)
                    {
                        return items;
                    }
                }
            }

            // Reached when every URL failed to download or parsed to zero boards; this returns
            // null, unlike the empty array above.
            return null;
        }

        protected abstract BoardInfo[] ParseBoardTableContent(string text);
        public virtual string[] BbsTableUrl
        {
            get { return null; }
        }

        // 2ch および したらば の subject.txt をパーズするためのバッファ
        static readonly System.Text.RegularExpressions.Regex reSubject
            = new System.Text.RegularExpressions.Regex(@"^(?<file>[^<]+)(,|<>)(?<title>.+)\((?<num>[0-9]+)\)$",
                        System.Text.RegularExpressions.RegexOptions.ExplicitCapture | System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
