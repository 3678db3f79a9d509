/*
 * Keeps only threads whose normalized title contains every keyword; each keyword is normalized
 * once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ixrodor.Providers;

namespace Ixrodor.Providers.FilterStrategies {
	internal class KeywordFilter : FilterStrategy {
		readonly string[] Keywords;

		public KeywordFilter(string[] keywords) {
			this.Keywords = keywords.Select(kw => FilterUtility.NormalizeText(kw)).ToArray();
		}

		public override IEnumerable<MonitoringArticle> FilterArticles(IEnumerable<MonitoringArticle> next) {
			// An empty keyword list passes every thread, since All is true on an empty sequence.
			return next.Select(article => new {
				text = FilterUtility.NormalizeText(article.Title),
				source = article
			}).Where(entry => Keywords.All(kw => entry.text.Contains(kw))).
				Select(entry => entry.source).
				ToArray();
		}
	}
}
