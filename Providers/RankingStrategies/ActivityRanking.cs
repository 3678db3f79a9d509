/*
 * Orders candidate threads by how many comments they gained between two consecutive board
 * listings, fastest first, and breaks ties by creation date. RankArticles first builds a per-key
 * velocity table from both full listings, then sorts the filtered targets by it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ixrodor.Providers;

namespace Ixrodor.Providers.RankingStrategies {
	internal class ActivityRanking : RankingStrategy {
		public ActivityRanking() {
		}

		public override MonitoringArticle[] RankArticles(MonitoringArticle[] targets, MonitoringArticle[] prev, MonitoringArticle[] next) {
			// An empty target list is returned as it is, which keeps the later read of result[0]
			// from failing.
			if(targets.Length == 0) return targets;

			var velocity = this.GetArticleVelocity(prev, next);
			return UpdateArticleRank(targets, velocity);
		}

		/// <summary>
		/// A thread that appears in both listings scores the difference in its comment count, so
		/// 120 now against 100 before gives 20. A new thread scores its whole count. ToDictionary
		/// throws if a listing repeats a key.
		/// </summary>
		Dictionary<ArticleKey, int> GetArticleVelocity(MonitoringArticle[] _prev, MonitoringArticle[] _next) {
			var prev = _prev.ToDictionary(item => item.Key);
			var next = _next.ToDictionary(item => item.Key);
			var velocity = new Dictionary<ArticleKey, int>();
			foreach(var key in next.Keys) {
				if(prev.ContainsKey(key)) {
					velocity[next[key].Key] = next[key].CommentCount - prev[key].CommentCount;
				} else {
					velocity[next[key].Key] = next[key].CommentCount;
				}
			}
			return velocity;
		}

		MonitoringArticle[] UpdateArticleRank(MonitoringArticle[] targets, Dictionary<ArticleKey, int> velocity) {
			var result = targets.ToList();

			// Negating CompareTo puts higher velocity first. Equal velocities put the older
			// creation date first, and a thread with a date goes before one without.
			Comparison<MonitoringArticle> c = (e1, e2) => {
				var cmp = -velocity[e1.Key].
					CompareTo(velocity[e2.Key]);
				if(cmp != 0) return cmp;

				if(e1.CreationDate != null && e2.CreationDate != null) {
					return e1.CreationDate.Value.CompareTo(e2.CreationDate.Value);
				}
				if(e1.CreationDate == null && e2.CreationDate == null) {
					return 0;
				} else if(e1.CreationDate != null) {
					return -1;
				} else if(e2.CreationDate != null) {
					return 1;
				} else {
					return 0;
				}
			};
			result.Sort(c);

			// 上位の同率スレに同じ順位を付ける
			var map = new Dictionary<MonitoringArticle, int>();
			map[result[0]] = 0;
			for(int i = 1; i < result.Count; i++) {
				var prevRank = map[result[i - 1]];
				if(velocity[result[i].Key] == velocity[result[i - 1].Key]) {
					map[result[i]] = prevRank;
				} else {
					map[result[i]] = i;
				}
			}

			return result.ToArray();
		}
	}
}
