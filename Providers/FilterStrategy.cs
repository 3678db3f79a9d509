/*
 * Contract for narrowing a sequence of listed threads to candidates.
 */
using System.Collections.Generic;

namespace Ixrodor.Providers {
	public abstract class FilterStrategy {
		public abstract IEnumerable<MonitoringArticle> FilterArticles(IEnumerable<MonitoringArticle> next);
	}
}
