/*
 * Supplies the board list for one board host: it downloads a fixed menu page in shift_jis and
 * hands it to HtmlBoardMenuParser, where bold headings framed by <BR> mark groups and each
 * anchor's target and text become a board.
 */
using System.Text;
using System.Text.RegularExpressions;
using DiFramework;

namespace Ixrodor.Providers.Jikkyo
{
	using Nichannel = Providers.Nichannel;

	[Injectable]
	internal class BbsProviderImpl : BbsProvider
	{
		//<BR><B>▽ローカルサーバー</B><BR>
		static readonly Regex reGroup = new Regex("<BR><B>(?<grpname>[^<]+)</B><BR>");

		//<A HREF=/dat/8001.cgi SKIP=1000>☆Vipper☆自治スレ</A><BR>
		static readonly Regex reBoard = new Regex("<A HREF=(?<href>[^>]+)>(?<name>[^<]+)</A>");

		public override string[] BbsTableUrl
		{
			get
			{
				return new[] { "http://jikkyo.org/menu.html" };
			}
		}

		public override string ToString()
		{
			return "jikkyo.org";
		}

		public override Encoding Encoding
		{
			get
			{
				return Encoding.GetEncoding("shift_jis");
			}
		}

		protected override BoardInfo[] ParseBoardTableContent(string text)
		{
			return new HtmlBoardMenuParser {
				GroupHtmlExpression = reGroup,
				BoardHtmlExpression = reBoard
			}.Parse(text);
		}
	}
}
