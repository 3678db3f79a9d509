/*
 * These tests check providers against the local board server: resolving URLs into service, board
 * and thread, board menus, thread listings, incremental reading, recovery from altered or removed
 * logs, and posting. Parse, Thread and Append are shared with the other test classes. Append
 * writes a line into the data copy in the board's encoding, so the server serves it on the next
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Ixrodor.Providers;
using NUnit.Framework;

namespace Ixrodor.Tests {
	public class ProviderTests {
		/// <summary>
		/// Fails the test, naming the URL, when no service matches. bdesc.Value assumes a board was
		/// found.
		/// </summary>
		internal static Service Parse(string url, out BoardDesc board, out ArticleDesc? article) {
			BoardDesc? bdesc;
			Service service = Service.ParseUrl(url, out bdesc, out article);
			Assert.IsNotNull(service, url);
			board = bdesc.Value;
			return service;
		}

		internal static Article Thread(string url) {
			BoardDesc board;
			ArticleDesc? article;
			// article.Value throws for a URL that names only a board.
			return Parse(url, out board, out article).GetArticle(article.Value);
		}

		internal static void Append(string hostPath, string line, string encoding = "shift_jis") {
			// Defaults to shift_jis. The board under game/1234 keeps its logs in euc-jp.
			File.AppendAllText(BoardServer.PathOf(hostPath), line + "\n", Encoding.GetEncoding(encoding));
		}

		[Test]
		public void EveryProviderListsItsBoards() {
			string before = Environment.CurrentDirectory;
			// boardlist.xml is looked up in the current directory, so it is pointed at the data
			// copy and restored in finally.
			Environment.CurrentDirectory = BoardServer.DataDir;
			Dictionary<string, string[]> menus;
			try {
				// Before boardlist.xml exists, this provider's menu is empty.
				Assert.IsEmpty(Provider.All.Single(p => p.ToString() == "boards.example").CreateBoardMenu());
				File.WriteAllText(Path.Combine(BoardServer.DataDir, "boardlist.xml"),
					"<bookmark><board title='My news' url='http://news.2ch.net/news/'/><board title='x' url='http://unknown.example/x/'/></bookmark>");
				menus = Provider.All.ToDictionary(p => p.ToString(), p => p.CreateBoardMenu().Select(b => b.Group + ":" + b.Name + ":" + b.Desc.WebEntityUrl).ToArray());
			} finally {
				Environment.CurrentDirectory = before;
			}
			Assert.AreEqual(new[] { "ニュース:ニュース速報:http://news.2ch.net/news/", "ピンク:ピンク雑談:http://pie.bbspink.com/pink/" }, menus["2ch.net"]);
			Assert.AreEqual(new[] { "雑談:雑談板:http://yy.60.kg/talk/" }, menus["yy.kakiko.com"]);
			Assert.AreEqual(new[] { "実況:テレビ実況:http://live.jikkyo.org/tv/" }, menus["jikkyo.org"]);
			Assert.AreEqual(new[] { "チャット:ニュース速報:http://news.2ch.net/news/", "チャット:テレビ実況:http://live.jikkyo.org/tv/" }, menus["cha2.jp"]);
			Assert.IsEmpty(menus["jbbs.livedoor.jp"]);
			// The bookmark board has no group, so its line starts with a colon.
			Assert.AreEqual(new[] { ":My news:http://news.2ch.net/news/" }, menus["boards.example"]);
			Assert.AreEqual(new[] { "デモ:デモ板:http://localhost/demo1/" }, menus["demo.example"]);
		}

		[TestCase("http://news.2ch.net/test/read.cgi/news/1700000000/", "2ch.net", "news", "1700000000")]
		[TestCase("http://pie.bbspink.com/pink/", "2ch.net", "pink", null)]
		[TestCase("http://yy.60.kg/test/read.cgi/talk/1700001000/l50", "yy.kakiko.com", "talk", "1700001000")]
		[TestCase("http://live.jikkyo.org/tv/", "jikkyo.org", "tv", null)]
		[TestCase("http://jbbs.livedoor.jp/bbs/read.cgi/game/1234/1700003000/", "jbbs.livedoor.jp", "game/1234", "1700003000")]
		[TestCase("http://demo.example/demo1/1/", "demo.example", "demo1", "1")]
		public void UrlResolvesToItsServiceBoardAndThread(string url, string domain, string board, string thread) {
			BoardDesc bdesc;
			ArticleDesc? adesc;
			Assert.AreEqual(domain, Parse(url, out bdesc, out adesc).Domain);
			Assert.AreEqual(board, bdesc.Key.Name);
			Assert.AreEqual(thread, adesc == null ? null : adesc.Value.Key.Name);
		}

		[Test]
		public void UnknownUrlGivesNoService() {
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			Assert.IsNull(Service.ParseUrl("http://example.com/news/", out bdesc, out adesc));
			// A known domain on a host no service serves still gives null, as does text that is
			// not a URL.
			Assert.IsNull(Service.ParseUrl("http://2ch.net/news/", out bdesc, out adesc));
			Assert.IsNull(Service.ParseUrl("not a url", out bdesc, out adesc));
		}

		[Test]
		public void ThreadListGivesTitleCountAndCreationTimeOncePerThread() {
			BoardDesc board;
			ArticleDesc? adesc;
			Service service = Parse("http://news.2ch.net/news/", out board, out adesc);
			ArticleMenu menu = new Board(service, board).CreateSnapshot().Menu;
			Assert.IsTrue(menu.HasResponse);
			ArticleInfo[] items = menu.ToArray();
			Assert.AreEqual(new[] { "1700000000", "1700000100", "1700000200" }, items.Select(i => i.Key.Name).ToArray());
			Assert.AreEqual("料理のレシピ & 献立", items[2].Title);
			Assert.AreEqual(new[] { 3, 2 }, items.Take(2).Select(i => i.CommentCount).ToArray());
			Assert.AreEqual(new DateTime(2023, 11, 14, 22, 13, 20), items[0].CreationDate);
			Assert.AreEqual(new Uri("http://news.2ch.net/news/1700000000/"), items[0].Desc.WebEntityUrl);
			// Listing again gives an equal first item.
			Assert.AreEqual(items[0], new Board(service, board).CreateSnapshot().Menu.First());
		}

		[Test, SetCulture("th-TH")]
		public void ReadingGivesTheWholeLogThenOnlyNewCommentsWithTheirContents() {
			Article article = Thread("http://news.2ch.net/test/read.cgi/news/1700000000/");
			using (ArticleReader reader = article.CreateReader()) {
				Comment[] all = reader.GetNewComments().ToArray();
				Assert.AreEqual(new[] { 1, 2, 3 }, all.Select(c => c.Number).ToArray());
				Assert.AreEqual(new[] { "始まった", "今夜も" }, all[0].Body);
				Assert.AreEqual(new[] { ">>1 乙" }, all[1].Body);
				Assert.AreEqual(CommentType.Normal, all[1].Type);
				// Splits the second comment into author, trip, mail, hash and the trailing ID,
				// compared in that order below.
				CommentContents contents = article.Service.ExtractCommectContents(all[1]);
				Assert.AreEqual(new[] { "名無しさん", "◆Trip12345", "", "efgh5678", "123456-2BP(1000)" },
					new[] { contents.Author, contents.Trip, contents.Mail, contents.Hash, contents.BeId });
				Assert.AreEqual(new DateTime(2023, 11, 14, 22, 13, 30, 500, DateTimeKind.Utc), contents.Time);
				CommentRange range = NichannelUtil.MatchAnchorRange(string.Join("", all[2].Body)).Single();
				Assert.AreEqual(new[] { 1, 2 }, new[] { range.StartNumber, range.LastNumber });
				// "&gt;&gt;1,3-4>>6" gives the ranges 1–1, 3–4 and 6–6. Escaped and plain anchors
				// both count, and a single number is a range of one.
				Assert.AreEqual(new[] { 1, 1, 3, 4, 6, 6 }, NichannelUtil.MatchAnchorRange("&gt;&gt;1,3-4>>6 乙").SelectMany(r => new[] { r.StartNumber, r.LastNumber }).ToArray());

				Assert.IsEmpty(reader.GetNewComments());
				// The appended line follows the log's field layout separated by <>, so the server
				// returns it as comment 4.
				Append("news.2ch.net/news/dat/1700000000.dat", "名無しさん<><>2023/11/15(水) 07:15:00.00 ID:x<> 新着 <>");
				Comment fresh = reader.GetNewComments().Single();
				Assert.AreEqual(4, fresh.Number);
				// A comment read after the first batch carries Visible and Viewable, while the
				// initial log's comments are Normal.
				Assert.AreEqual(CommentType.Visible | CommentType.Viewable, fresh.Type);
				Assert.AreEqual(4, article.LastCommentNumber);
			}
		}

		[Test]
		public void BadPartialReplyResetsAndShrunkLogIsRefused() {
			Article article = Thread("http://news.2ch.net/test/read.cgi/news/1700000100/");
			string log = BoardServer.PathOf("news.2ch.net/news/dat/1700000100.dat");
			using (ArticleReader reader = article.CreateReader()) {
				Assert.AreEqual(2, reader.GetNewComments().Count());
				string text = File.ReadAllText(log, Encoding.GetEncoding("shift_jis"));
				// Lengthening an earlier line changes bytes before the reader's position, so the
				// next incremental read throws. The reader then starts over and returns comments 1
				// and 2 again.
				File.WriteAllText(log, text.Replace("了解", "了解です"), Encoding.GetEncoding("shift_jis"));
				Assert.Throws<WebException>(() => reader.GetNewComments());
				Assert.AreEqual(new[] { 1, 2 }, reader.GetNewComments().Select(c => c.Number).ToArray());
				// An empty log is shorter than what was already read. The server's refusal
				// surfaces as a ProtocolError.
				File.WriteAllText(log, "", Encoding.ASCII);
				var refused = Assert.Throws<WebException>(() => reader.GetNewComments());
				Assert.AreEqual(WebExceptionStatus.ProtocolError, refused.Status);
				File.Delete(log);
				// With the log deleted and the reader reset, reading returns null and the article
				// counts as terminated.
				reader.Reset();
				Assert.IsNull(reader.GetNewComments());
				Assert.IsTrue(article.IsTerminated);
			}
		}

		[Test]
		public void ShitarabaReadsRawModeFromTheNextNumber() {
			Article article = Thread("http://jbbs.livedoor.jp/bbs/read.cgi/game/1234/1700003000/");
			using (ArticleReader reader = article.CreateReader()) {
				int count = reader.GetNewComments().Count();
				Assert.GreaterOrEqual(count, 2);
				// This line has no trailing fields after the body, yet it is still numbered count
				// + 1 and its body is read.
				Append("jbbs.livedoor.jp/game/1234/dat/1700003000.dat", "名無しさん<><>2023/11/15(水) 12:01:00.00 ID:sh3<> 追加", "euc-jp");
				Comment fresh = reader.GetNewComments().Single();
				Assert.AreEqual(count + 1, fresh.Number);
				Assert.AreEqual(new[] { "追加" }, fresh.Body);
			}
		}

		[TestCase("http://news.2ch.net/test/read.cgi/news/1700000200/", "news.2ch.net/news/subject.txt", "shift_jis")]
		[TestCase("http://yy.60.kg/test/read.cgi/talk/1700001000/", "yy.60.kg/talk/subject.txt", "shift_jis")]
		[TestCase("http://live.jikkyo.org/test/read.cgi/tv/1700002000/", "live.jikkyo.org/tv/subject.txt", "shift_jis")]
		[TestCase("http://jbbs.livedoor.jp/bbs/read.cgi/game/1234/1700003000/", "jbbs.livedoor.jp/game/1234/subject.txt", "euc-jp")]
		public void PostingAppendsTheCommentAndCountsIt(string url, string subject, string encoding) {
			Article article = Thread(url);
			// Reads the thread's comment count from the board's subject listing: the number in
			// parentheses after "<name>.dat<>".
			Func<int> listed = () => int.Parse(System.Text.RegularExpressions.Regex.Match(File.ReadAllText(BoardServer.PathOf(subject), Encoding.GetEncoding(encoding)),
				article.Key.Name + @"\.dat<>.*\((\d+)\)").Groups[1].Value);
			int count = listed();
			using (ArticleReader reader = article.CreateReader()) {
				int before = reader.GetNewComments().Count();
				PostingSession session = article.Service.CreatePostingSession(article.Desc, "書き手", "sage", new[] { "一行目", "二行目" });
				// The server's reply must contain the expected success text.
				StringAssert.Contains("書きこみました", session.PostMessage(new HttpPostingContext(), TimeSpan.FromSeconds(10), null));
				// Exactly one new comment is read: the post, numbered right after the existing
				// ones, with both lines and the given name and mail.
				Comment posted = reader.GetNewComments().Single();
				Assert.AreEqual(before + 1, posted.Number);
				Assert.AreEqual(new[] { "一行目", "二行目" }, posted.Body);
				CommentContents contents = article.Service.ExtractCommectContents(posted);
				Assert.AreEqual(new[] { "書き手", "sage" }, new[] { contents.Author, contents.Mail });
			}
			// Posting also raises the thread's count in the subject listing by one.
			Assert.AreEqual(count + 1, listed());
		}
	}
}
