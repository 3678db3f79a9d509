/*
 * These tests check URL splitting, ASCII-art detection, and the filter and ranking strategies
 * applied to thread listings. Listed builds a MonitoringArticle for a thread name under one fixed
 * board URL, with a given title, comment count and optional creation time. It also stores the
 * parsed Service in the static field. SimilarTitleFilter is built from that field, so Listed must
 * run first.
 */
using System;
using System.Linq;
using Ixrodor.Providers;
using Ixrodor.Providers.FilterStrategies;
using Ixrodor.Providers.RankingStrategies;
using NUnit.Framework;

namespace Ixrodor.Tests {
	public class FilterTests {
		static Service service;

		/// <summary>
		/// Each call overwrites service. All calls use the same board, so the last one stands for
		/// all.
		/// </summary>
		static MonitoringArticle Listed(string name, string title, int count, DateTime? created = null) {
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			service = Service.ParseUrl("http://news.2ch.net/test/read.cgi/news/" + name + "/", out bdesc, out adesc);
			return new MonitoringArticle(new ArticleInfo(service, adesc.Value, title, count, created), null);
		}

		[Test]
		public void UriInfoSplitsHostBoardAndThreadAndRejectsOthers() {
			UriInfo info = UriInfo.Parse("http://news.2ch.net/test/read.cgi/news/1700000000/");
			Assert.AreEqual(new[] { "news.2ch.net", "news", "1700000000" }, new[] { info.Host, info.Board, info.Thread });
			// A board URL with no thread part yields an empty Thread, not null.
			Assert.AreEqual("", UriInfo.Parse("http://news.2ch.net/news/").Thread);
			Assert.Throws<FormatException>(() => UriInfo.Parse("not a url"));
		}

		[Test]
		public void AsciiArtNeedsFourLinesMostlyOfDrawingCharacters() {
			// The blank first and last lines are part of the input. Four lines made mostly of
			// drawing glyphs count as art.
			string[] art = { "", "　∧＿∧", "（　´∀｀）＜　――――", "（　　　　）　｜￣￣￣|", "｜　｜　|　＿＿＿＿|", "" };
			Assert.IsTrue(BbsUtility.IsAsciiArt(art));
			// Only three lines, so this is not art even though the glyphs match.
			Assert.IsFalse(BbsUtility.IsAsciiArt(new[] { "（　´∀｀）", "（　´∀｀）", "（　´∀｀）" }));
			// Four lines of ordinary words are not art either.
			Assert.IsFalse(BbsUtility.IsAsciiArt(new[] { "this is plain text", "written in words", "over four lines", "of a comment" }));
		}

		[Test]
		public void KeywordFilterKeepsTitlesHoldingEveryKeyword() {
			var list = new[] { Listed("1", "Soccer World Cup Part1", 10), Listed("2", "Soccer League", 10), Listed("3", "world cup soccer", 10) };
			// Matching ignores case and word order. Titles 1 and 3 hold both keywords, while
			// "Soccer League" lacks "cup".
			var kept = new KeywordFilter(new[] { "soccer", "cup" }).FilterArticles(list).Select(a => a.Key.Name);
			Assert.AreEqual(new[] { "1", "3" }, kept.ToArray());
		}

		[Test]
		public void SimilarTitleFilterDropsTitlesFarBelowTheBestOpenThread() {
			var list = new[] { Listed("1", "Evening news live Part12", 1000), Listed("2", "Evening news live Part13", 100), Listed("3", "Cooking recipes", 5) };
			// Only the unrelated cooking title is dropped. Order is not checked, only membership.
			var kept = new SimilarTitleFilter(service, "Evening news live Part12").FilterArticles(list).Select(a => a.Key.Name).ToArray();
			CollectionAssert.AreEquivalent(new[] { "1", "2" }, kept);
		}

		[Test]
		public void ActivityRankingPutsTheFastestFirstAndOlderOnTies() {
			DateTime day = new DateTime(2026, 1, 1);
			var prev = new[] { Listed("1", "a", 100), Listed("2", "b", 10), Listed("3", "c", 10) };
			var next = new[] { Listed("1", "a", 105, day), Listed("2", "b", 30, day.AddDays(1)), Listed("3", "c", 30, day), Listed("4", "d", 3) };
			// Growth from prev to next: thread 1 goes 100→105 (+5), and threads 2 and 3 both go
			// 10→30 (+20). Threads 2 and 3 tie, so 3, created a day earlier, comes first. Thread 4
			// is absent from prev and comes last, giving 3, 2, 1, 4.
			var ranked = new ActivityRanking().RankArticles(next, prev, next).Select(a => a.Key.Name);
			Assert.AreEqual(new[] { "3", "2", "1", "4" }, ranked.ToArray());
		}
	}
}
