/*
 * A board and its thread listings. A snapshot holds one listing as the server gave it; an
 * ArticleInfo is one line of it and compares by value, so an unchanged listing compares equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Ixrodor.Providers {
	public class Board {
		public readonly Service Service;
		public readonly BoardDesc Desc;

		public Board(Service service, BoardDesc desc) {
			this.Service = service;
			this.Desc = desc;
		}

		public BoardKey Key {
			get { return Desc.Key; }
		}

		/// <summary>
		/// Each call asks the service again; the server time from that same call travels with the
		/// listing.
		/// </summary>
		public BoardSnapshot CreateSnapshot() {
			DateTime? serverTime;
			ArticleInfo[] items = Service.CreateArticleMenu(Desc, out serverTime);
			return new BoardSnapshot(new ArticleMenu(items), serverTime);
		}
	}

	public class BoardSnapshot {
		public readonly ArticleMenu Menu;
		public readonly DateTime? ServerTime;

		public BoardSnapshot(ArticleMenu menu, DateTime? serverTime) {
			this.Menu = menu;
			this.ServerTime = serverTime;
		}
	}

	public class ArticleMenu : IEnumerable<ArticleInfo> {
		readonly ArticleInfo[] items;

		public ArticleMenu(ArticleInfo[] items) {
			this.items = items;
		}

		/// <summary>
		/// False only for a null listing. Both a null and an empty listing enumerate nothing, so
		/// this is the only way to tell them apart.
		/// </summary>
		public bool HasResponse {
			get { return items != null; }
		}

		public IEnumerator<ArticleInfo> GetEnumerator() {
			return ((IEnumerable<ArticleInfo>)(items ?? new ArticleInfo[0])).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}

	public class ArticleInfo : IEquatable<ArticleInfo> {
		public readonly Service Service;
		public readonly ArticleDesc Desc;
		public readonly string Title;
		public readonly int CommentCount;
		public readonly DateTime? CreationDate;

		public ArticleInfo(Service service, ArticleDesc desc, string title, int commentCount, DateTime? creationDate) {
			this.Service = service;
			this.Desc = desc;
			this.Title = title;
			this.CommentCount = commentCount;
			this.CreationDate = creationDate;
		}

		public ArticleKey Key {
			get { return Desc.Key; }
		}

		public Article GetArticle() {
			return Service.GetArticle(Desc, Title);
		}

		/// <summary>
		/// Service is not compared. A thread that gained one comment compares unequal, which is how
		/// a changed listing is spotted.
		/// </summary>
		public bool Equals(ArticleInfo other) {
			return !ReferenceEquals(other, null) && Key == other.Key && Title == other.Title
				&& CommentCount == other.CommentCount && CreationDate == other.CreationDate;
		}
		public override bool Equals(object obj) {
			return Equals(obj as ArticleInfo);
		}
		public override int GetHashCode() {
			// Uses only the key and the count, both of which Equals checks, so equal entries hash
			// alike.
			return Key.GetHashCode() ^ CommentCount;
		}
		public static bool operator ==(ArticleInfo a, ArticleInfo b) {
			// Two nulls are equal; null against an entry is not.
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}
		public static bool operator !=(ArticleInfo a, ArticleInfo b) {
			return !(a == b);
		}
		public override string ToString() {
			return string.Format("{0} ({1})", Title, CommentCount);
		}
	}
}
