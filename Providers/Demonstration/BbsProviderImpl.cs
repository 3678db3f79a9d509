/*
 * Lists the single demo board by resolving its URL through Service.ParseUrl; when no service or
 * board comes back, the menu is empty.
 */
using DiFramework;

namespace Ixrodor.Providers.Demonstration
{
	[Injectable]
	internal class BbsProviderImpl : Provider
	{
		readonly BoardDesc myBoardDesc = new BoardDesc(new BoardKey("demo.example", "demo1"), "localhost", "demo1");

		public override string ToString()
		{
			return "demo.example";
		}

		protected override BoardInfo[] CreateBoardMenuImpl()
		{
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			var service = Service.ParseUrl("http://demo.example/demo1/", out bdesc, out adesc);
			if(service != null && bdesc != null)
			{
				return new[] { new BoardInfo(service, bdesc.Value, "デモ板", "デモ") };
			}

			return new BoardInfo[0];
		}

	}
}
