/*
 * Reads one thread from its board server for the passive peers that subscribed to it, and sends
 * each new comment to them as BROADCAST. While peers themselves broadcast the thread, a round of
 * reading is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Ixrodor.Providers.P2P {
	internal class PeerCrawler {
		readonly PeerManager manager;
		readonly ArticleKey key;
		readonly List<PeerSession> sessions = new List<PeerSession>();
		readonly Thread thread;
		/// <summary>
		/// Auto-reset, so a single Set from ShutdownAsync cuts short the one wait in DoCrawl.
		/// </summary>
		readonly EventWaitHandle signal = Chronos.CreateAutoResetEvent(false);
		volatile bool shutdown;
		/// <summary>
		/// Starts at MinValue, so the first round reads the server at once.
		/// </summary>
		DateTime lastIncoming = DateTime.MinValue;

		public PeerCrawler(PeerConductor conductor, ArticleKey key) {
			this.manager = conductor.Manager;
			this.key = key;
			this.thread = Chronos.CreateThread(DoCrawl);
		}

		public void Start() {
			thread.Start();
		}

		public void ShutdownAsync() {
			shutdown = true;
			signal.Set();
		}

		public void Join(PeerSession session) {
			lock (sessions) {
				// A session that joins twice counts once, so one Quit removes it.
				if (!sessions.Contains(session)) sessions.Add(session);
			}
		}

		/// <summary>True while other sessions still follow the thread.</summary>
		public bool Quit(PeerSession session) {
			lock (sessions) {
				sessions.Remove(session);
				return sessions.Count > 0;
			}
		}

		public void ProcessIncomingPacket(PeerSession session, ArticleKey key) {
			// Each packet from a peer about this thread pushes the next server read back by at
			// least one interval.
			lastIncoming = Chronos.UtcNow;
		}

		Article FindArticle() {
			// Prefers the article the service already holds. Otherwise the key's permanent URL is
			// parsed, which may match another service; the result is null when nothing matches.
			Article article = manager.Service.FindArticle(key);
			if (article != null) return article;
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			Service service = Service.ParseUrl(key.PermanentUrl.ToString(), out bdesc, out adesc);
			return service != null && adesc != null ? service.GetArticle(adesc.Value) : null;
		}

		void DoCrawl() {
			Thread.CurrentThread.Name = "P2P:CRAWL:" + key;
			Article article = FindArticle();
			if (article == null) {
				manager.FireServerError(key.PermanentUrl, new ArgumentException("no service reads " + key));
				return;
			}
			TimeSpan interval = article.Service.MinimumReadInterval;
			using (ArticleReader reader = article.CreateReader()) {
				while (!shutdown) {
					// A server read happens only when no peer packet came within the last
					// interval; for example, with a 5-second interval and a packet 2 seconds ago,
					// this round only waits.
					if (Chronos.UtcNow - lastIncoming > interval) {
						try {
							IEnumerable<Comment> comments = reader.GetNewComments();
							// Null means the thread is gone, and the crawl ends.
							if (comments == null) break;
							foreach (Comment comment in comments) Send(comment);
						} catch (Exception ex) {
							// Errors are reported against the thread's web URL, and the crawl goes
							// on after the wait.
							manager.FireServerError(article.Desc.WebEntityUrl, ex);
							reader.Reset();
						}
					}
					// Waits one interval, or less when ShutdownAsync sets the signal.
					signal.WaitOne(interval);
				}
			}
		}

		void Send(Comment comment) {
			foreach (PeerSession session in sessions.ToArrayLocked()) {
				// Each session gets the thread under its own location id. The time keeps
				// milliseconds in invariant format, and the body and data lines are joined with
				// the platform line break.
				session.SendNotify("BROADCAST", PeerManager.ConvertToLocationId(session, key), comment.Number.ToString(),
					comment.Time.ToString("yyyy/MM/dd HH:mm:ss.FFF", CultureInfo.InvariantCulture), string.Join(Environment.NewLine, comment.Body), string.Join(Environment.NewLine, comment.Data));
			}
		}
	}
}
