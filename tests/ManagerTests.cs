/*
 * These tests run ThreadManager on one locally served board and watch which threads it joins and
 * leaves. Follow resolves a thread URL, builds the manager with the given factory, records join
 * and exit events into the test's lists and starts it on that thread. A test then posts to another
 * thread so the tracer's two listings differ, and waits for the expected join. The manager is
 * disposed at the end, either by the helper or by a using block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ixrodor.Providers;
using NUnit.Framework;

namespace Ixrodor.Tests {
	/// <summary>
	/// The manager on the board live.2ch.net/liveplus; the tracer lists it at once and again ten
	/// seconds later, and a change between the two makes it choose threads.
	/// </summary>
	public class ManagerTests {
		const string Board = "live.2ch.net/liveplus/";
		/// <summary>
		/// SetUp replaces these lists before each test. They are filled from manager events on
		/// other threads, hence the locks.
		/// </summary>
		List<string> joined, exited;

		[SetUp]
		public void Clear() {
			joined = new List<string>();
			exited = new List<string>();
		}

		static string Url(string thread) {
			return "http://live.2ch.net/test/read.cgi/liveplus/" + thread + "/";
		}

		ThreadManager Follow(Func<Board, ThreadManager> create, string first) {
			BoardDesc board;
			ArticleDesc? adesc;
			Service service = ProviderTests.Parse(Url(first), out board, out adesc);
			ThreadManager manager = create(new Board(service, board));
			// The handlers capture these locals, so they always add to the lists that existed when
			// Follow ran.
			List<string> joins = joined, exits = exited;
			manager.OnJoinArticle += a => { lock (joins) joins.Add(a.Key.Name); };
			manager.OnExitArticle += a => { lock (exits) exits.Add(a.Key.Name); };
			manager.Start(service.GetArticle(adesc.Value));
			return manager;
		}

		static void Post(string thread, string text) {
			Article article = ProviderTests.Thread(Url(thread));
			// Posts to the thread with empty name and mail and a ten-second timeout. The reply is
			// not checked here.
			article.Service.CreatePostingSession(article.Desc, "", "", new[] { text }).PostMessage(new HttpPostingContext(), TimeSpan.FromSeconds(10), null);
		}

		void AssertJoinedAfterListingChanges(ThreadManager manager, string changed, string expected) {
			// Waits one second so the first listing is taken before the post changes a thread's
			// count.
			Thread.Sleep(1000);
			Post(changed, "next");
			// Polls for up to 15 seconds, which covers the tracer's ten-second gap between
			// listings.
			Assert.That(() => joined.ToArray(), Does.Contain(expected).After(15000, 200));
			manager.Dispose();
		}

		[Test]
		public void BoardFollowJoinsTheMostActiveThread() {
			var manager = Follow(ThreadManager.CreateForBoard, "1700010000");
			// The post raises the count of 1700010200, so it becomes the most active and must be
			// joined.
			AssertJoinedAfterListingChanges(manager, "1700010200", "1700010200");
		}

		[Test]
		public void SeriesFollowJoinsTheSimilarTitleOnly() {
			var manager = Follow(b => ThreadManager.CreateForArticleSeries(b, "夕方のニュース実況 Part1"), "1700010000");
			// Posting to 1700010200 still leads to joining 1700010100, whose title is close to the
			// series title, and never to 1700010200.
			AssertJoinedAfterListingChanges(manager, "1700010200", "1700010100");
			CollectionAssert.DoesNotContain(joined, "1700010200");
		}

		[Test]
		public void KeywordFollowLeavesThreadsWithoutTheKeyword() {
			var manager = Follow(b => ThreadManager.CreateForArticleSeries(b, new[] { "天気" }), "1700010000");
			// The starting thread's title lacks the keyword, so after the listing changes the
			// manager must leave it.
			AssertJoinedAfterListingChanges(manager, "1700010100", "1700010200");
			CollectionAssert.Contains(exited, "1700010000");
		}

		[Test]
		public void PostingContextPostsToTheFirstFollowedThread() {
			using (var manager = Follow(ThreadManager.CreateForArticle, "1700010100")) {
				var received = new List<string>();
				manager.OnReceiveComment += (a, c) => { lock (received) received.Add(string.Join("", c.Body)); };
				// The posting context targets the thread being followed, and the server's reply
				// must hold the expected success text.
				StringAssert.Contains("書きこみました", manager.CreatePostingContext("", "sage", new[] { "管理から" }).PostMessage(new HttpPostingContext(), TimeSpan.FromSeconds(10), null));
				// Retrieve forces a read, so the posted comment is delivered without waiting for
				// the next scheduled one.
				manager.Retrieve(null);
				Assert.That(() => received.ToArray(), Does.Contain("管理から").After(5000, 100));
				// A manager made for one article has automatic immigration off.
				Assert.IsFalse(manager.AutoImmigrate);
			}
		}

		[Test]
		public void EndedThreadIsLeftAndTheTracerMigrates() {
			using (var manager = Follow(ThreadManager.CreateForBoard, "1700010300")) {
				Thread.Sleep(1000);
				// Board.Replace turns the board path into the path of thread 1700010300's dat
				// file. Appending an over-1000 line there ends that thread.
				ProviderTests.Append(Board.Replace("/liveplus/", "/liveplus/dat/1700010300.dat"), "１００１<><>Over 1000 Thread<> もう書けません <>");
				// This post changes the listing, so the tracer has a reason to choose another
				// thread.
				Post("1700010000", "more");
				manager.Retrieve(null);
				Assert.That(() => exited.ToArray(), Does.Contain("1700010300").After(5000, 100));
				// Two joins means the start thread plus at least one replacement.
				Assert.That(() => joined.Count, Is.GreaterThanOrEqualTo(2).After(5000, 100));
				Assert.IsTrue(ProviderTests.Thread(Url("1700010300")).IsTerminated);
				// The ended thread must also be gone from the manager's monitored list, not just
				// reported as exited.
				CollectionAssert.DoesNotContain(manager.GetMonitoringArticles().Select(a => a.Key.Name), "1700010300");
			}
		}
	}
}
