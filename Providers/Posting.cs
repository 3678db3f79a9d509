/*
 * One comment ready to be posted, and the state that posts to the same board share (cookies and
 * the hidden fields of confirmation pages).
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Ixrodor.Providers {
	public abstract class PostingContext {
	}

	public class HttpPostingContext : PostingContext {
		public readonly CookieContainer Cookies = new CookieContainer();
		public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
	}

	public abstract class PostingSession {
		public abstract ArticleDesc ArticleDesc { get; }
		public abstract string Author { get; }
		public abstract string Trip { get; }
		public abstract string Mail { get; }
		public abstract string[] Body { get; }

		protected abstract string PostMessageImpl(PostingContext context, TimeSpan timeout, IWebProxy proxy);

		/// <summary>
		/// Posts the comment and returns the server's reply.
		/// </summary>
		public string PostMessage(PostingContext context, TimeSpan timeout, IWebProxy proxy) {
			return PostMessageImpl(context, timeout, proxy);
		}
	}
}
