using System;
using System.Threading;

namespace Ixrodor.Providers {
	internal class ThreadMonitor : DisposableImpl {

		readonly ThreadManager manager;
		readonly Article article;
		readonly Thread thread;

		volatile bool retrieveRequested;
		volatile bool rescheduleRequested;

		public volatile int Rank = 1;


		public ThreadMonitor(ThreadManager manager, Article article) {
			this.manager = manager;
			this.article = article;
			this.thread = Chronos.CreateThread(DoReadComment);
		}

		public void Start() {
			thread.Start();
		}

		protected override void DisposeImpl() {
			Utility.JoinSafely(thread, signal, this);
		}

		public override string ToString() {
			string result;
			try {
				result = article.Key.ToString();
			} catch {
				result = "(N/A)"; // ぬるぽ
			}
			return result;
		}

		public Article Article {
			get {
				return this.article;
			}
		}


		TimeSpan Duration {
			get {
				return manager.Duration;
			}
		}


		readonly EventWaitHandle signal = Chronos.CreateAutoResetEvent(false);

		public event TimeoutHandler<ThreadMonitor> OnTimeout;

		void DoReadComment() {
			// 任意のスレッドで例外出して落ちたり、スレッドプールのスレッドにぶら下げて（？）IDを書き換えたりするのはサーバーに悪気。
			// 何が起きても良いように try ... catch でとりあえず囲んでおく。
			Thread.CurrentThread.Name = "2CH:RECV:" + article.Key;
			Thread.CurrentThread.IsBackground = true;

			Console.WriteLine(this.article.Key);

			try {
				DoReadCommentInternal();
			} catch(Exception e) {
				// 何かすごく嫌な予感がする。けど、こういう予感は大抵外れた試しがない。
				Console.WriteLine("Unhandled Exception in DoReadComment()");
				Console.WriteLine(e.ToString());
			}
		}

		void DoReadCommentInternal() {
			var random = new Random(Chronos.Now.GetHashCode() ^ this.GetHashCode());

			using(var reader = article.CreateReader()) {
				this.retrieveRequested = true;
				var timeout = 0;
				while(!this.Disposed && !article.IsTerminated) {
					if(this.retrieveRequested) {
						retrieveRequested = false;

						manager.FireRetrievePrep(article);
						try {
							try {
								var comments = reader.GetNewComments();
								if(comments == null) break;
								foreach(var comment in comments) {
									manager.FireReceiveMessage(this, comment);
								}
								if(timeout > 0) {
									timeout = 0;
									if(this.OnTimeout != null) OnTimeout(this, timeout);
								}
							} catch(TimeoutException) {
#if DEBUG
								Console.WriteLine("# Timeout occurred while reading comments: count={0}", timeout);
#endif
								timeout++;
								if(this.OnTimeout != null) OnTimeout(this, timeout);
							} catch(System.Net.WebException we) {
								switch(we.Status) {
								case System.Net.WebExceptionStatus.Success:
								case System.Net.WebExceptionStatus.NameResolutionFailure:
								case System.Net.WebExceptionStatus.ConnectFailure:
								case System.Net.WebExceptionStatus.Timeout:
								case System.Net.WebExceptionStatus.ProxyNameResolutionFailure:
									break;
								default:
									reader.Reset();
									break;
								}
							}
						} finally {
							manager.FireRetrieveDone(article);
						}
						if(article.IsTerminated) break;
					}

					var timeSpan = Duration;
					DateTime limit = Chronos.UtcNow + timeSpan;
					if(rescheduleRequested) {
						rescheduleRequested = false;
						var diffSecond = (random.NextDouble() - 0.5) * timeSpan.TotalSeconds;
						limit += TimeSpan.FromSeconds(diffSecond);
					}
					TimeSpan waitUntil = limit - Chronos.UtcNow;
					if(waitUntil <= TimeSpan.Zero) {
						this.signal.Reset();
						retrieveRequested = true;
					} else {
						if(!this.signal.WaitOne(waitUntil)) {
							retrieveRequested = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// 監視を一旦中止し、何はともあれ再取得を指示する。
		/// </summary>
		public void Retrieve() {
			retrieveRequested = true;

			lock(this) {
				if(Disposed) return;
				signal.Set();
			}
		}

		/// <summary>
		/// 監視間隔をずらしなおす。
		/// </summary>
		public void Reschedule() {
			rescheduleRequested = true;

			lock(this) {
				if(Disposed) return;
				signal.Set();
			}
		}
	}
}
