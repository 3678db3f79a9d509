/*
 * These tests exercise the demo provider's thread, which produces comments over time. A reader on
 * it sees new comments numbered from 1 with UTC times, roughly one per second. The thread refuses
 * reset and posting. A ThreadManager following the same thread passes comments to its event,
 * answers Retrieve and reports its status under a key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ixrodor.Providers;
using NUnit.Framework;

namespace Ixrodor.Tests {
	public class DemonstrationTests {
		/// <summary>
		/// Resolves the demo thread URL. adesc.Value throws if the URL gave no thread.
		/// </summary>
		static Service Demo(out BoardDesc board, out ArticleDesc article) {
			ArticleDesc? adesc;
			Service service = ProviderTests.Parse("http://demo.example/demo1/1/", out board, out adesc);
			article = adesc.Value;
			return service;
		}

		[Test]
		public void DemonstrationThreadProducesAboutOneCommentEachSecondAndRefusesPosts() {
			BoardDesc board;
			ArticleDesc desc;
			Service service = Demo(out board, out desc);
			using (ArticleReader reader = service.GetArticle(desc).CreateReader()) {
				// After 2.5 seconds at about one comment per second, timing allows anywhere from
				// one to three comments, hence the range checked below.
				Thread.Sleep(2500);
				List<Comment> comments = reader.GetNewComments().ToList();
				Assert.That(comments.Count, Is.InRange(1, 3));
				// Numbers must run 1, 2, … without gaps, matching the count read.
				Assert.AreEqual(Enumerable.Range(1, comments.Count), comments.Select(c => c.Number));
				Assert.AreEqual(DateTimeKind.Utc, comments[0].Time.Kind);
				// A second read right away returns nothing, because no new second has passed.
				Assert.IsEmpty(reader.GetNewComments());
				Assert.Throws<NotSupportedException>(reader.Reset);
			}
			Assert.Throws<NotSupportedException>(() => service.CreatePostingSession(desc, "a", "", new[] { "b" }));
		}

		[Test]
		public void ManagerFollowsOneThreadAndRetrieveReadsAtOnce() {
			BoardDesc board;
			ArticleDesc desc;
			Service service = Demo(out board, out desc);
			var received = new List<Comment>();
			using (var manager = ThreadManager.CreateForArticle(new Board(service, board))) {
				manager.OnReceiveComment += (article, comment) => { lock (received) received.Add(comment); };
				manager.Start(service.GetArticle(desc));
				Thread.Sleep(1500);
				// Retrieve(null) succeeds, while a key list that includes ArticleKey.Invalid makes
				// it return false.
				Assert.IsTrue(manager.Retrieve(null));
				Assert.IsFalse(manager.Retrieve(new[] { desc.Key, ArticleKey.Invalid }));
				// Comments arrive on another thread, so the count is polled for up to two seconds
				// and the list is locked when added to.
				Assert.That(() => received.Count, Is.GreaterThanOrEqualTo(1).After(2000, 100));
				Assert.IsTrue(manager.IsMonitoring(desc.Key));
				var status = new Dictionary<string, string>();
				manager.ReportStatus(status);
				// The status report names the followed thread by its service and index.
				Assert.IsTrue(status.ContainsKey("2ch:#1"));
			}
		}
	}
}
