/*
 * Builds a board menu from the local bookmark file. Each saved URL is resolved through
 * Service.ParseUrl, and the saved title is used as the board name.
 */
using System.Linq;

namespace Ixrodor.Providers.Bookmark
{
    [DiFramework.Injectable]
    class BbsProviderImpl : Provider
    {
        public override string ToString()
        {
            return ("boards.example");
        }

        protected override BoardInfo[] CreateBoardMenuImpl()
        {
            // When the file cannot be read, Read returns a fresh BoardList with no entries, which
            // gives an empty menu.
            var boardList = BoardList.Read();

            return (boardList.boardList ?? new BoardEntry[0]).Select((item) =>
                {
                    BoardDesc? boardDesc;
                    ArticleDesc? articleDesc;
                    
                    // The article part of the URL is ignored; only a URL that resolves to a board
                    // produces an entry.
                    var provider = Service.ParseUrl(item.url, out boardDesc, out articleDesc); 
                    
                    if(provider != null && boardDesc != null)
                    {
                        // The group name is null because bookmarks carry no grouping.
                        return new BoardInfo?(new BoardInfo(provider, boardDesc.Value, item.title, null));
                    }
                    else
                    {
                        return null;
                    }
                }).Where((item) =>
                    {
                        return item != null;
                    }).Select((item) =>
                    {
                        return item.Value;
                    }).ToArray();
        }
    }
}
