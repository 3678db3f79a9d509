/*
 * Contract for ordering filtered candidate threads, given the previous and current board listings.
 */
namespace Ixrodor.Providers {
	public abstract class RankingStrategy {
		public abstract MonitoringArticle[] RankArticles(MonitoringArticle[] targets, MonitoringArticle[] prev, MonitoringArticle[] next);
	}
}
