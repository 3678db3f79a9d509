/*
 * Board provider for cha2.jp. It downloads one Shift_JIS tab-separated board table and hands it to
 * TextBoardMenuParser.
 */
using System.Text;

namespace Ixrodor.Providers.ChatChannel
{
    // cha2.jp
    [DiFramework.Injectable]
    class BbsProviderImpl : BbsProvider 
    {
        public override Encoding Encoding
        {
            get { return Encoding.GetEncoding("shift_jis"); }
        }

        public override string[] BbsTableUrl
        {
            get
            {
                return new string[] { "http://cha2.jp/browser/2channel.brd" };
            }
        }

        public override string ToString()
        {
            return "cha2.jp";
        }

        protected override BoardInfo[] ParseBoardTableContent(string text)
        {
            // Boards in the table whose URL Service.ParseUrl does not recognise are left out by
            // the parser.
            TextBoardMenuParser parser = new TextBoardMenuParser();
            return parser.Parse( text );
        }
    }
}
