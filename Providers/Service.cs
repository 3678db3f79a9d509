/*
 * A board system: it maps URLs to boards and threads, lists a board's threads, reads and
 * classifies comments, and posts. The public members wrap each service's ...Impl; the service
 * also keeps the threads that are in use, so one thread is one Article.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixrodor.Providers {
	public abstract class Service {
		readonly Dictionary<ArticleKey, Article> articles = new Dictionary<ArticleKey, Article>();

		public static Service[] All {
			get { return DiFramework.Registry.GetInstances<Service>(); }
		}

		public abstract string Domain { get; }

		public virtual int CommentCountLimit {
			get { return 1000; }
		}

		public virtual TimeSpan MinimumReadInterval {
			get { return TimeSpan.FromSeconds(3); }
		}

		public virtual TimeSpan MaximumReadInterval {
			get { return TimeSpan.FromSeconds(60); }
		}

		protected abstract ArticleInfo[] CreateArticleMenuImpl(BoardDesc desc, out DateTime? serverTime);
		protected abstract bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc);
		protected abstract ArticleReader CreateArticleReaderImpl(ArticleDesc desc);
		protected abstract ArticleReader CreateArticleReaderImpl(Stream stream);
		protected abstract CommentType CheckCommentTypeImpl(int number, string[] body, string[] data);
		protected abstract CommentContents ExtractCommectContentsImpl(Comment comment);
		protected abstract PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body);

		protected virtual string[] BuildCommentDataImpl(int number, DateTime time, string[] body, string author, string trip, string mail, string hash) {
			return new[] { time.ToString() };
		}

		/// <summary>
		/// Asks every service in turn; the first that accepts the URL is returned, or null.
		/// </summary>
		public static Service ParseUrl(string url, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			bdesc = null;
			adesc = null;
			Uri location;
			if (!Uri.TryCreate(url, UriKind.Absolute, out location)) return null;
			foreach (Service service in All) {
				if (service.ParseUrlImpl(location, out bdesc, out adesc)) return service;
			}
			bdesc = null;
			adesc = null;
			return null;
		}

		public ArticleInfo[] CreateArticleMenu(BoardDesc desc, out DateTime? serverTime) {
			return CreateArticleMenuImpl(desc, out serverTime);
		}

		public ArticleReader CreateArticleReader(ArticleDesc desc) {
			return CreateArticleReaderImpl(desc);
		}

		public ArticleReader CreateArticleReader(Stream stream) {
			return CreateArticleReaderImpl(stream);
		}

		public CommentType CheckCommentType(int number, string[] body, string[] data) {
			return CheckCommentTypeImpl(number, body, data);
		}

		public CommentContents ExtractCommectContents(Comment comment) {
			return ExtractCommectContentsImpl(comment);
		}

		public string[] BuildCommentData(int number, DateTime time, string[] body, string author, string trip, string mail, string hash) {
			return BuildCommentDataImpl(number, time, body, author, trip, mail, hash);
		}

		public PostingSession CreatePostingSession(ArticleDesc desc, string author, string mailto, string[] body) {
			return CreatePostingSessionImpl(desc, author, mailto, body);
		}

		public Article FindArticle(ArticleKey key) {
			lock (articles) {
				Article article;
				return articles.TryGetValue(key, out article) ? article : null;
			}
		}

		/// <summary>
		/// Finds the thread in use, or creates it; a title given later fills one not yet known.
		/// </summary>
		public Article GetArticle(ArticleDesc desc, string title = null) {
			lock (articles) {
				Article article;
				if (!articles.TryGetValue(desc.Key, out article)) {
					articles[desc.Key] = article = new Article(this, desc);
				}
				if (article.Title == null) article.Title = title;
				return article;
			}
		}
	}
}
