/*
 * Returns its input sequence unchanged, so every thread stays a candidate.
 */
using System.Collections.Generic;

using Ixrodor.Providers;

namespace Ixrodor.Providers.FilterStrategies {
	internal class UnconditionalFilter : FilterStrategy {
		public UnconditionalFilter() {
		}

		public override IEnumerable<MonitoringArticle> FilterArticles(IEnumerable<MonitoringArticle> next) {
			return next;
		}
	}
}
