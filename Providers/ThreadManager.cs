/*
 * Keeps a list of per-thread monitors for one board and forwards their events (comments, retrieval
 * start and end, timeouts) to its own listeners. Start joins the first thread. When a filter or
 * ranker was supplied, Start also starts a tracer whose candidate list drives
 * tracer_OnChangeCandidates, which drops monitors that fell out of the ranking and joins new
 * candidates until MonitoringThreadCount is reached. Joining and leaving go through JoinArticle
 * and ExitArticle, which share monitorlist under its lock and fire their events outside it. A
 * thread that terminates leaves through ExitArticle, which asks the tracer to migrate, and posting
 * sessions target the first monitored thread.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Chronos;
using Ixrodor.Providers;
using Ixrodor.Providers.FilterStrategies;
using Ixrodor.Providers.RankingStrategies;

namespace Ixrodor.Providers {
    public class ThreadManager : DisposableImpl {
        private readonly Service service;
        private readonly Board board;
        // スレッド候補をモニタリングする。
        private readonly ThreadTracer tracer;
        // 現在常駐中のスレッドのリスト
        private readonly List<ThreadMonitor> monitorlist = new List<ThreadMonitor>();
        // チェックする頻度[s]
        private TimeSpan duration;

        /// <summary>
        /// A tracer is built only when a filter or a ranker is given; with both null, as
        /// CreateForArticle passes, the manager stays on its first thread and AutoImmigrate is
        /// false.
        /// </summary>
        private ThreadManager(Board board, FilterStrategy filter, RankingStrategy ranker)
        {
            this.service = board.Service;
            this.board = board;
            this.MonitoringThreadCount = 2;
            // Assigned through the property so the 15-second default is clamped to the service's
            // read-interval range at once; no monitors exist yet, so the reschedule loop does
            // nothing.
            this.Duration = TimeSpan.FromSeconds(15);
            if (filter != null || ranker != null)
            {
                this.tracer = new ThreadTracer(board, filter, ranker);
            }
        }

        #region 初期化

        public static ThreadManager CreateForBoard(Board board)
        {
            FilterStrategy filter = new UnconditionalFilter();
            RankingStrategy ranker = new ActivityRanking();
            return new ThreadManager(board, filter, ranker);
        }

        public static ThreadManager CreateForArticle(Board board)
        {
            return new ThreadManager(board, null, null);
        }

        public static ThreadManager CreateForArticleSeries(Board board, string originalTitle)
        {
            FilterStrategy filter = new SimilarTitleFilter(board.Service, originalTitle);
            RankingStrategy ranker = new ActivityRanking();
            return new ThreadManager(board, filter, ranker);
        }

        public static ThreadManager CreateForArticleSeries(Board board, string[] keywords)
        {
            FilterStrategy filter = new KeywordFilter(keywords);
            RankingStrategy ranker = new ActivityRanking();
            return new ThreadManager(board, filter, ranker);
        }

        /// <summary>
        /// The tracer is disposed before the monitors, and the monitors are disposed without being
        /// removed from monitorlist and without firing OnExitArticle; their threads' termination
        /// no longer reaches this manager.
        /// </summary>
        protected override void DisposeImpl()
        {
            Utility.DisposeIfNotNull(tracer);
            foreach (ThreadMonitor m in monitorlist.ToArrayLocked()) {
                m.Article.OnTerminated -= article_OnTerminated;
                m.Dispose();
            }
        }
        #endregion

        #region 状態取得

        /// <summary>
        /// このモニタが所属するサーバ
        /// </summary>
        public Service Service {
            get {
                return service;
            }
        }

        /// <summary>
        /// このモニタが見ている板
        /// </summary>
        public Board Board {
            get {
                return board;
            }
        }

        /// <summary>
        /// 集音間隔 [sec]
        /// </summary>
        public TimeSpan Duration {
            get {
                lock (this) {
                    return duration;
                }
            }
            // Clamps to the service minimum first and the maximum second, so if the minimum
            // exceeds the maximum the maximum wins; monitors are rescheduled only after the lock
            // on this is released.
            set {
                lock (this) {
                    duration = value;
                    if (duration < this.service.MinimumReadInterval) {
                        duration = this.service.MinimumReadInterval;
                    }
                    if (duration > this.service.MaximumReadInterval) {
                        duration = this.service.MaximumReadInterval;
                    }
                }

                foreach (ThreadMonitor m in monitorlist.ToArrayLocked()) {
                    m.Reschedule();
                }
            }
        }

        public int MonitoringThreadCount { get; set; }

        /// <summary>
        /// 自動移行が有効かどうか...
        /// </summary>
        public bool AutoImmigrate {
            get { return this.tracer != null; }
        }

        public bool Migrating {
            get { return this.tracer != null && this.tracer.Migrating; }
        }
        #endregion

        #region イベント
        public event ArticleHandler OnJoinArticle;
        public event ArticleHandler OnExitArticle;
        public event ArticleHandler OnRetrievePrep;
        public event ArticleHandler OnRetrieveDone;
        public event CommentHandler<Article> OnReceiveComment;
        public event TimeoutHandler<Article> OnTimeout;
        public delegate void MonitoringStatusHandler(MonitoringArticle[] candidates, Article[] monitorings);
        public event MonitoringStatusHandler OnUpdateMonitoringStatus;

        internal void FireRetrievePrep(Article article)
        {
            if (OnRetrievePrep != null) OnRetrievePrep(article);
        }

        internal void FireRetrieveDone(Article article)
        {
            if (OnRetrieveDone != null) OnRetrieveDone(article);
        }

        internal void FireReceiveMessage(ThreadMonitor sender, Comment comment)
        {
            if (OnReceiveComment != null) OnReceiveComment(sender.Article, comment);
        }

        /// <summary>
        /// Reconciles the monitors with a new ranked candidate list and returns whether any monitor
        /// was dropped or added. A monitor's rank is its thread's index in candidates, and a
        /// monitor whose thread is not a candidate gets -1, so it sorts before rank 0; the top
        /// candidate counts as monitored when any monitor has rank 0.
        /// </summary>
        private bool tracer_OnChangeCandidates(MonitoringArticle[] candidates)
        {
            ArticleKey[] articleKeys = candidates.Select(cand => cand.Key).ToArray();

            var dropped = new List<ThreadMonitor>();
            var nextmon = new List<MonitoringArticle>();
            var monitorings = new List<Article>();

            lock (monitorlist) {
                Dictionary<ThreadMonitor, int> rankMap = monitorlist.ToDictionary(m => m, m => Array.IndexOf(articleKeys, m.Article.Key));
                ThreadMonitor[] monitors = monitorlist.OrderBy(m => rankMap[m]).ToArray();

                foreach (ThreadMonitor m in monitorlist.Where(m => !articleKeys.Contains(m.Article.Key))) {
                    dropped.Add(m);
                }

                // 4位以下になった文章は置き換えられるべき
                dropped.AddRange(rankMap.Where(e => e.Value >= 4).Select(e => e.Key));

                // 最上位の候補を監視していないなら、最下位の監視を置き換える (流量重視)
                if (monitors.Length > 0 && !rankMap.ContainsValue(0) && monitorlist.Count - dropped.Count >= this.MonitoringThreadCount) {
                    // The swap happens only when the slots stay full after the earlier drops.
                    // Example: count 2, monitors at ranks 1 and 2, nothing dropped: 2 - 0 >= 2, so
                    // the rank-2 monitor goes, lackingCount becomes 1 and the rank-0 candidate is
                    // joined.
                    ThreadMonitor poorest = monitors[monitors.Length - 1];
                    if (!dropped.Contains(poorest))
                        dropped.Add(poorest);
                }

                // 現状の監視スレッド数が監視予定の数より少ないなら足りない分を追加
                int lackingCount = this.MonitoringThreadCount - (monitorlist.Count - dropped.Count);
                if (lackingCount > 0) {
                    // Candidates already monitored, including those just marked for dropping, are
                    // skipped, and the rest are taken in rank order.
                    Dictionary<ArticleKey, ThreadMonitor> map = monitorlist.ToDictionary(m => m.Article.Key);
                    nextmon.AddRange(candidates.Where(cand => !map.ContainsKey(cand.Key)).Take(lackingCount));
                }

                // monitorings holds the surviving monitors' articles; newly joined ones are appended
                // below so the status event sees the final set.
                monitorings.AddRange(monitorlist.Where(m => !dropped.Contains(m)).Select(m => m.Article));
            }

            // Exits and joins run after the lock is released, and JoinArticle starts its monitor
            // outside its own lock.
            foreach (ThreadMonitor mon in dropped) {
                this.ExitArticle(mon.Article);
            }
            foreach (MonitoringArticle cand in nextmon) {
                Article article = cand.GetArticle();
                this.JoinArticle(article);
                monitorings.Add(article);
            }

            if (OnUpdateMonitoringStatus != null)
                OnUpdateMonitoringStatus(candidates, monitorings.ToArray());

            return dropped.Count > 0 || nextmon.Count > 0;
        }
        #endregion

        #region 監視状態管理
        /// <summary>
        /// Subscribes the article's termination and the monitor's timeout before looking for an
        /// existing monitor with the same article reference; if one is found it is returned, and
        /// the new monitor is neither added nor started.
        /// </summary>
        private ThreadMonitor JoinArticle(Article article)
        {
            ThreadMonitor mon = new ThreadMonitor(this, article);
            article.OnTerminated += article_OnTerminated;
            mon.OnTimeout += monitor_OnTimeout;
            lock (monitorlist) {
                foreach (ThreadMonitor m in monitorlist) {
                    if (m.Article == article)
                        return m;
                }
                monitorlist.Add(mon);
            }
            mon.Start(); // 排他中でstartするとDeadLock…
            if (OnJoinArticle != null)
                OnJoinArticle(article);
            return mon;
        }

        /// <summary>
        /// Removes every monitor whose article has the same key, walking backwards so RemoveAt does
        /// not shift entries not yet visited. When none matched it returns false without firing
        /// OnExitArticle or migrating; otherwise it disposes them outside the lock, fires the event
        /// and asks the tracer to migrate.
        /// </summary>
        private bool ExitArticle(Article article)
        {
            article.OnTerminated -= article_OnTerminated;
            List<ThreadMonitor> list = new List<ThreadMonitor>();
            lock (monitorlist) {
                for (int i = monitorlist.Count - 1; i >= 0; i--) {
                    ThreadMonitor mon = monitorlist[i];
                    if (mon.Article.Key == article.Key) {
                        monitorlist.RemoveAt(i);
                        mon.OnTimeout -= monitor_OnTimeout;
                        list.Add(mon);
                    }
                }
            }

            if (list.Count == 0)
                return false;

            foreach (ThreadMonitor mon in list) {
                mon.Dispose();
            }
            if (OnExitArticle != null) {
                OnExitArticle(article);
            }

            if (this.tracer != null) {
                this.tracer.Migrate();
            }
            return true;
        }

        private void monitor_OnTimeout(ThreadMonitor monitor, int chainCount)
        {
            if (OnTimeout != null) {
                OnTimeout(monitor.Article, chainCount);
            }
        }

        /// <summary>
        /// A terminated thread leaves the same way as a dropped one, so the tracer is also asked to
        /// migrate.
        /// </summary>
        void article_OnTerminated(Article article)
        {
            ExitArticle(article);
        }
        #endregion

        #region モニタリング
        /// <summary>
        /// このスレッドクラスを使ったモニタリングを開始します。
        /// </summary>
        public void Start(Article article)
        {
            // The first thread is joined before the tracer starts, so candidate updates already
            // find it in monitorlist.
            this.JoinArticle(article);
            if (tracer != null) {
                tracer.OnChangeCandidates += tracer_OnChangeCandidates;
                tracer.Start();
            }
        }

        /// <summary>
        /// この <see cref="ThreadManager"/> が現在監視しているスレッドの一覧を返します。
        /// </summary>
        public Article[] GetMonitoringArticles()
        {
            return monitorlist.ToArrayLocked(cell => cell.Article);
        }

        /// <summary>
        /// スレッド監視の手動更新
        /// </summary>
        public bool Retrieve(ArticleKey[] targets)
        {
            // Null or empty targets refresh every monitor and report true.
            if (targets == null || targets.Length == 0) {
                foreach (ThreadMonitor mon in monitorlist.ToArrayLocked()) {
                    mon.Retrieve();
                }
                return true;
            }
            // Each key refreshes at most one monitor, and the result is true only when every key
            // matched; for example, targets A and B with only A monitored give count 1 and false.
            int count = 0;
            foreach (ArticleKey k in targets) {
                foreach (ThreadMonitor mon in monitorlist.ToArrayLocked()) {
                    if (mon.Article.Key == k) {
                        mon.Retrieve();
                        count++;
                        break;
                    }
                }
            }
            return count == targets.Length;
        }
        #endregion

        /// <summary>
        /// 書き込みコンテキストを生成します。
        /// </summary>
        public PostingSession CreatePostingContext(string author, string mailto, string[] msg)
        {
            Article a;
            // The count check and the read of the first entry share one lock so the list cannot
            // empty between them; the session is built for the earliest still-joined monitor's
            // article.
            lock (monitorlist) {
                if (monitorlist.Count == 0)
                    throw new InvalidOperationException("スレッドをモニタしていません。");
                a = monitorlist[0].Article;
            }
            return service.CreatePostingSession(a.Desc, author, mailto, msg);
        }

        /// <summary>
        /// <see cref="ThreadManager"/> の動作状態をレポートします。
        /// </summary>
        public void ReportStatus(Dictionary<string, string> dict)
        {
            // Keys are numbered from 1 in list order and overwrite any existing entries with the
            // same key.
            int i = 0;
            foreach (ThreadMonitor mon in monitorlist.ToArrayLocked()) {
                i++;
                dict["2ch:#" + i] = mon.Article.Title;
            }
            if (tracer != null) {
                tracer.ReportStatus(dict);
            }
        }

        public bool IsMonitoring(BoardKey boardKey)
        {
            // Compares only the board key, so it is true even when no thread is being monitored.
            return this.board.Key == boardKey;
        }

        public bool IsMonitoring(ArticleKey key)
        {
            lock (monitorlist) {
                for (int i = 0; i < monitorlist.Count; i++) {
                    if (monitorlist[i].Article.Key == key)
                        return true;
                }
            }
            return false;
        }
    }
}
