using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Ixrodor.Providers.RankingStrategies;
using Ixrodor.Providers.FilterStrategies;

namespace Ixrodor.Providers {

	/// <summary>
	/// ボードに立っているスレッドの内、興味のあるスレッドを探し出してくる監視システム。
	/// </summary>
	public sealed class ThreadTracer : DisposableImpl {

		readonly Board board;
		readonly FilterStrategy[] filters;
		readonly RankingStrategy ranker;
		readonly Thread threadKeep;
		bool migrating;
		MonitoringArticle[] candidates;

		public delegate bool TraceHandler(MonitoringArticle[] candidates);
		public event TraceHandler OnChangeCandidates;


		// 以下、ローカル変数
		readonly EventWaitHandle signalMigrate = Chronos.CreateAutoResetEvent(false);


		public ThreadTracer(Board board, FilterStrategy filter, RankingStrategy ranker) {
			this.board = board;
			this.filters = new []{ filter};
			this.ranker = ranker;
			this.threadKeep = Chronos.CreateThread(DoKeepThread);
		}

		protected override void DisposeImpl() {
			Utility.JoinSafely(threadKeep, signalMigrate, this);
		}


		public bool Migrating {
			get {
				return migrating;
			}
		}


		public void Start() {
			threadKeep.Start();
		}

		void DoKeepThread() {
			Thread.CurrentThread.Name = "2CH:DoKeepThread";
			Thread.CurrentThread.IsBackground = true;

			var schedule = new Queue<TimeSpan>();
			schedule.Enqueue(TimeSpan.FromSeconds( 10));
			schedule.Enqueue(TimeSpan.FromSeconds( 10));
			schedule.Enqueue(TimeSpan.FromSeconds( 10));
			schedule.Enqueue(TimeSpan.FromSeconds( 15));
			schedule.Enqueue(TimeSpan.FromSeconds( 15));

			MonitoringArticle[] prev = null;
			while(!this.Disposed) {
				this.migrating = true;
				try {
					BoardSnapshot snapshot;
					ArticleMenu menu;
					do {
						snapshot = board.CreateSnapshot();
						menu = snapshot.Menu;
					} while(!menu.HasResponse);

					var next = menu.
						Select(item => new MonitoringArticle(item, board.Service.FindArticle(item.Key))).
						ToArray();

					if(prev != null && !prev.SequenceEqual(next, new ArticleComparator())) {
						if(KeepThread(prev, next)) {
							schedule.Enqueue(TimeSpan.FromSeconds(15));
							schedule.Enqueue(TimeSpan.FromSeconds(15));
							schedule.Enqueue(TimeSpan.FromSeconds(30));
						}
					}
					prev = next;
					this.migrating = false;
				} catch(TimeoutException) {
					schedule.Enqueue(TimeSpan.FromSeconds(5));
#if DEBUG
					Console.WriteLine("# ThreadTracer: timeout");
#endif
				} catch(System.Net.WebException e) {
					schedule.Enqueue(TimeSpan.FromSeconds(5));
#if DEBUG
					Console.WriteLine("# ThreadTracer: WebException");
					Console.WriteLine(e.ToString());
#endif
				} catch(System.Net.Sockets.SocketException e) {
					schedule.Enqueue(TimeSpan.FromSeconds(10));

#if DEBUG
					Console.WriteLine("# ThreadTracer: SocketException");
					Console.WriteLine(e.ToString());
#endif
				} catch(Exception e) {
					schedule.Enqueue(TimeSpan.FromSeconds(15));
#if DEBUG
					Console.WriteLine("# ThreadTracer: UnhandledException");
					Console.WriteLine(e.ToString());
#endif
				}

				if(schedule.Count > 0) {
					this.signalMigrate.WaitOne(schedule.Dequeue());
				} else {
					this.signalMigrate.WaitOne(TimeSpan.FromSeconds(60));
				}
			}
		}
		bool KeepThread(MonitoringArticle[] prev, MonitoringArticle[] next) {
			IEnumerable<MonitoringArticle> targets = next.Where(item => !item.IsTerminated(board.Service));

			foreach(var filter in this.filters) {
				targets = filter.FilterArticles(targets);
			}

			this.candidates = this.ranker.
				RankArticles(targets.ToArray(), prev, next).
				ToArray();

			if(this.OnChangeCandidates == null) {
				return false;
			} else {
				return this.OnChangeCandidates(this.candidates);
			}
		}

		class ArticleComparator : IEqualityComparer<MonitoringArticle> {
			public bool Equals(MonitoringArticle x, MonitoringArticle y) {
				return x.Info == y.Info; // もう、このゴミを返す方法は考えまい
			}

			public int GetHashCode(MonitoringArticle obj) {
				return obj.Info.GetHashCode();
			}
		}




		/* ボード情報の更新を促します。
		 * サーバー往復はとても重い処理なので、指示ではなくアナウンスに留めてある。 */
		public void Migrate() {
			try {
				lock(this) {
					if(Disposed) return;
					signalMigrate.Set();
				}
			} catch(ObjectDisposedException) {
				;
			}
		}


		public void ReportStatus(Dictionary<String, String> dict) {
		}
	}
}
