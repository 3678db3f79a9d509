/*
 * A thread in use and its readers. A reader made by Article.CreateReader reports each batch of
 * comments back to the article, which ends when its comments reach the service's limit, a Special
 * comment arrives, or the server no longer has the thread.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Ixrodor.Providers {
	public class Article {
		public readonly Service Service;
		public readonly ArticleDesc Desc;
		volatile bool terminated;

		internal Article(Service service, ArticleDesc desc) {
			this.Service = service;
			this.Desc = desc;
		}

		public event ArticleHandler OnTerminated;

		public ArticleKey Key {
			get { return Desc.Key; }
		}

		public string Title { get; internal set; }

		public int LastCommentNumber { get; private set; }

		public bool IsTerminated {
			get { return terminated; }
		}

		public ArticleReader CreateReader() {
			ArticleReader reader = Service.CreateArticleReader(Desc);
			reader.Article = this;
			return reader;
		}

		internal void Update(IEnumerable<Comment> comments) {
			bool end = false;
			foreach (Comment comment in comments) {
				if (comment.Number > LastCommentNumber) LastCommentNumber = comment.Number;
				end |= (comment.Type & CommentType.Special) != 0;
			}
			if (end || LastCommentNumber >= Service.CommentCountLimit) Terminate();
		}

		internal void Terminate() {
			if (terminated) return;
			terminated = true;
			if (OnTerminated != null) OnTerminated(this);
		}

		public override string ToString() {
			return Title ?? Key.ToString();
		}
	}

	public abstract class ArticleReader : DisposableImpl {
		internal Article Article;

		/// <summary>
		/// The comments that are new since the last call, or null when the thread is gone.
		/// </summary>
		public abstract IEnumerable<Comment> GetNewComments();

		public abstract CommentArchive GetNewCommentsImpl();

		public abstract void Reset();
	}

	public abstract class ArticleReaderBase : ArticleReader {
		public sealed override IEnumerable<Comment> GetNewComments() {
			if (Article != null && Article.IsTerminated) return null;
			DateTime requested = Chronos.UtcNow;
			CommentArchive archive;
			try {
				archive = GetNewCommentsImpl();
			} catch (WebException ex) {
				var res = ex.Response as HttpWebResponse;
				if (res == null || res.StatusCode != HttpStatusCode.NotFound) throw;
				if (Article != null) Article.Terminate();
				return null;
			}
			if (archive.RequestTime == null) archive.RequestTime = requested;
			if (Article != null) Article.Update(archive);
			return archive;
		}
	}

	/// <summary>
	/// One batch of comments with the times of its request, of the reply, and of the server.
	/// </summary>
	public class CommentArchive : List<Comment> {
		public DateTime? RequestTime { get; set; }
		public DateTime? ResponseTime { get; set; }
		public DateTime? ServerTime { get; set; }
	}
}
