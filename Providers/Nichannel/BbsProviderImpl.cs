/*
 * Supplies the main board list. The menu URL comes from the "2chbbsmenu" app setting when present,
 * otherwise from two built-in URLs. The page is parsed as shift_jis, with start and end markers
 * bounding the table.
 */
using System.Text;
using System.Text.RegularExpressions;
using DiFramework;

namespace Ixrodor.Providers.Nichannel
{
	using Nichannel = Providers.Nichannel;

	[Injectable]
	internal class BbsProviderImpl : BbsProvider
	{
		// <B>２chコネクト</B>
		static readonly Regex reGroup = new Regex("<B>(?<grpname>[^<]+)</B>", RegexOptions.ExplicitCapture);

		// <A HREF=http://...>さんがCOTエラー無し</A><br>
		static readonly Regex reBoard = new Regex("<A HREF=(?<href>[^ >]+)>(?<name>[^<]+)</(A|a)>", RegexOptions.ExplicitCapture);

		public override Encoding Encoding
		{
			get
			{
				return Encoding.GetEncoding("shift_jis");
			}
		}

		public override string[] BbsTableUrl
		{
			get
			{
				// AppSettings gives null for a missing key, which selects the built-in list.
				string configEntry = System.Configuration.ConfigurationSettings.AppSettings["2chbbsmenu"];
				if(configEntry != null)
				{
					return new[] { configEntry };
				}

				return new[] { "http://menu.2ch.net/bbsmenu.html", "http://bbsmenu-mirror.example/2chmenu.html" };
			}
		}

		public override string ToString()
		{
			return "2ch.net";
		}

		protected override BoardInfo[] ParseBoardTableContent(string text)
		{
			return new HtmlBoardMenuParser {
				TableStartingText = "<A HREF=http",
				TableClosingText = "</font>",
				GroupHtmlExpression = reGroup,
				BoardHtmlExpression = reBoard
			}.Parse(text);
		}
	}
}
