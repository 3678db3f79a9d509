/*
 * Pairs a thread's listing entry with its live article, if one exists, and prefers the live
 * article's state for comment numbers, termination and article lookup.
 */
using System;

namespace Ixrodor.Providers {
	/// <summary>
	/// MonitoringArticle structs are immutable.
	/// </summary>
	public struct MonitoringArticle {
		public readonly ArticleInfo Info;
		public readonly Article Entity;

		public MonitoringArticle(ArticleInfo info, Article entity) {
			this.Info = info;
			this.Entity = entity;
		}

		public ArticleKey Key {
			get { return Info.Key; }
		}

		public string Title {
			get { return Info.Title; }
		}

		public int CommentCount {
			get { return Info.CommentCount; }
		}

		/// <summary>
		/// Falls back to the listing's comment count when there is no live article.
		/// </summary>
		public int LastCommentNumber {
			get {
				if(Entity != null) return Entity.LastCommentNumber;
				return Info.CommentCount;
			}
		}

		public DateTime? CreationDate {
			get { return Info.CreationDate; }
		}

		/// <summary>
		/// Without a live article, a thread counts as ended once its listed comment count reaches
		/// the service's limit.
		/// </summary>
		public bool IsTerminated(Service service) {
			if(this.Entity != null) {
				return this.Entity.IsTerminated;
			} else {
				return this.Info.CommentCount >= service.CommentCountLimit;
			}
		}

		/// <summary>
		/// Equality and hashing use only Info, so two values that differ only in Entity compare
		/// equal.
		/// </summary>
		public override bool Equals(object obj) {
			var other = (MonitoringArticle)obj;
			return this.Info == other.Info;
		}
		public override int GetHashCode() {
			return this.Info.GetHashCode();
		}

		public Article GetArticle() {
			if(this.Entity != null) {
				return this.Entity;
			} else {
				return this.Info.GetArticle();
			}
		}
	}
}
