/*
 * Tracks which articles each passive peer session subscribes to and keeps one crawler per article,
 * so that incoming BROADCAST packets reach the crawler for their article. Subscription changes are
 * queued through UpdateSubscriptions and applied one at a time on the consumer thread, which diffs
 * each new list against the session's previous one. The manager's event callbacks read the same
 * crawler map, so both sides lock it. When a session disconnects, an empty list is queued, which
 * removes that session from every crawler. When processing ends, all remaining crawlers are shut
 * down.
 */
namespace Ixrodor.Providers.P2P
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// P2P送信を指揮する指揮者スレッドです。
    /// </summary>
    internal class PeerConductor : Consumer<SubscriptionInfo>
    {
        private static readonly ArticleKey[] DefaultSubscriptionList = new ArticleKey[0];

        private readonly PeerManager manager;
        /// <summary>
        /// One crawler per article key; ArticleKey.Invalid may hold a catch-all crawler used for
        /// packets whose article has no crawler of its own.
        /// </summary>
        private readonly Dictionary<ArticleKey, PeerCrawler> crawlers = new Dictionary<ArticleKey, PeerCrawler>();

        private DateTime earlyint = DateTime.MaxValue;
        private DateTime letestint = DateTime.MinValue;

        /// <summary>
        /// 指揮者スレッドの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="manager"></param>
        public PeerConductor(PeerManager manager)
        {
            this.manager = manager;
            this.manager.OnDisconnectedSession += this.manager_OnDisconnectedSession;
            this.manager.OnPacketIncoming += this.manager_OnPacketIncoming;
        }

        /// <summary>
        /// この P2P通信管理スレッドを表す文字列を取得します。
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.manager.ToString();
        }

        internal PeerManager Manager
        {
            get { return this.manager; }
        }

        /// <summary>
        /// Queues an empty list so that every previous subscription of the session is treated as
        /// dropped. Exceptions are only logged, so they do not propagate back into the manager's
        /// event raise.
        /// </summary>
        void manager_OnDisconnectedSession(ISession session_)
        {
            PeerSession session = (PeerSession)session_;
            try
            {
                this.UpdateSubscriptions(session, new ArticleKey[0]);
            }
            catch (Exception ex)
            {
                Console.WriteLine("UPDATESUBSCRIPTIONS FAILED: {0}", ex);
            }
        }

        /// <summary>
        /// Only BROADCAST packets with at least one line are routed; the first line names the
        /// article. With no matching crawler and no Invalid-keyed crawler, the packet is dropped.
        /// The crawler is called outside the lock, so processing never holds the map.
        /// </summary>
        void manager_OnPacketIncoming(ISession session_, int transactionId, string command, string[] lines)
        {
            PeerSession session = (PeerSession)session_;
            if (command != "BROADCAST" || lines.Length == 0)
            {
                return;
            }

            ArticleKey article = PeerManager.ConvertToArticleKey(session, lines[0]);
            PeerCrawler crawler;
            lock (this.crawlers)
            {
                if (!this.crawlers.TryGetValue(article, out crawler))
                {
                    this.crawlers.TryGetValue(ArticleKey.Invalid, out crawler);
                }
            }
            if (crawler != null)
            {
                crawler.ProcessIncomingPacket(session, article);
            }
        }

        /// <summary>
        /// Accepts only passive sessions whose protocol version is at least VersionToCrawl (1.10);
        /// all other updates are rejected here.
        /// </summary>
        protected override bool FilterTask(SubscriptionInfo task)
        {
            if (!task.Session.Passive)
            {
                return false;
            }
            if (task.Session.ProtocolVersion < Protocol.VersionToCrawl)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 指定されたP2P送信要求を処理します。
        /// </summary>
        /// <param name="task"></param>
        protected override void ProcessTask(SubscriptionInfo task)
        {
            PeerSession session = task.Session;
            // The list is the full new set, not a delta. For example, previous {A, B} and new {B,
            // C} give leaves {A} and entries {C}, and B is left untouched. Except also removes
            // duplicate keys, so each key is handled once.
            ArticleKey[] subscriptions = task.Articles;

            // 今回の購読リストにはなく、前回までの購読リストにはあるもの（削除するもの）
            ArticleKey[] leaves = session.Subscriptions.Except(subscriptions).ToArray();

            // 今回の購読リストにはあり、前回までの購読リストにはないもの（追加するもの）
            ArticleKey[] entries = subscriptions.Except(session.Subscriptions).ToArray();

            // 今回の購読リストをセッション オブジェクトに保存します。
            session.Subscriptions = subscriptions;

            // 削除するものをクローラーから削除
            List<PeerCrawler> junks = new List<PeerCrawler>();
            lock (this.crawlers)
            {
                foreach (ArticleKey key in leaves)
                {
                    PeerCrawler crawler;
                    // A crawler is removed only when Quit returns false for this session;
                    // otherwise it stays in the map.
                    if (this.crawlers.TryGetValue(key, out crawler) && !crawler.Quit(session))
                    {
                        this.crawlers.Remove(key);
                        junks.Add(crawler);
                    }
                }

                // 追加するものをクローラーに追加
                foreach (ArticleKey key in entries)
                {
                    PeerCrawler crawler;
                    if (!this.crawlers.TryGetValue(key, out crawler))
                    {
                        // The first subscriber to a key creates and starts its crawler before
                        // joining it.
                        this.crawlers[key] = crawler = new PeerCrawler(this, key);
                        crawler.Start();
                    }
                    crawler.Join(session);
                }
            }
            // Shutdown happens after the lock is released, so a slow shutdown does not block
            // packet routing.
            foreach (PeerCrawler crawler in junks)
            {
                crawler.ShutdownAsync();
            }
        }

        protected override void FinishProcessing()
        {
            // Empties the map and shuts down every crawler still registered before the base
            // finishes.
            foreach (var kvp in this.crawlers.FlushLocked())
            {
                kvp.Value.ShutdownAsync();
            }
            base.FinishProcessing();
        }

        /// <summary>
        /// 指定されたセッションのP2P送信要求を登録します。
        /// </summary>
        /// <param name="session"></param>
        /// <param name="subscriptions"></param>
        public void UpdateSubscriptions(PeerSession session, ArticleKey[] subscriptions)
        {
            // Only queues the update. The diff and the write to session.Subscriptions happen later
            // on the conductor thread, in queue order.
            base.ProcessAsync(new SubscriptionInfo() { Session = session, Articles = subscriptions, });
        }
    }

    /// <summary>
    /// One queued update: a session paired with its complete new subscription list.
    /// </summary>
    internal class SubscriptionInfo
    {
        public PeerSession Session;
        public ArticleKey[] Articles;
    }
}
