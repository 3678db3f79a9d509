/*
 * Supplies this host's board list from one fixed menu page in shift_jis. Headings are bold text
 * ending in </a></b> and boards are anchors with quoted targets, both parsed by
 * HtmlBoardMenuParser.
 */
using System.Text;
using System.Text.RegularExpressions;
using DiFramework;

namespace Ixrodor.Providers.YyKakiko
{
	using Nichannel = Providers.Nichannel;

	[Injectable]
	internal class BbsProviderImpl : BbsProvider
	{
		static readonly Regex reGroup = new Regex("<b>(?<grpname>[^<]+)</a></b>");
		static readonly Regex reBoard = new Regex("<a href=\"(?<href>[^\"]+)\">(?<name>[^<]+)</a>");

		public override string[] BbsTableUrl
		{
			get
			{
				return new[] { "http://menu.yy.60.kg/" };
			}
		}

		public override string ToString()
		{
			return "yy.kakiko.com";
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
