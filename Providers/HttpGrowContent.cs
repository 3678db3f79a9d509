/*
 * A log on a web server that only grows. The first request fetches it whole; later ones ask for
 * the part from the held length plus the given offset (-1 asks again for the last byte held, so
 * the reply starts with the line break that ends the old part). Reset starts over.
 */
using System;
using System.Net;

namespace Ixrodor.Providers {
	public class HttpGrowContent : DisposableImpl {
		readonly Uri url;
		long length;
		HttpWebRequest current;

		public HttpGrowContent(Uri url) {
			this.url = url;
		}

		protected override void DisposeImpl() {
			HttpWebRequest request = current;
			if (request != null) request.Abort();
		}

		public void Reset() {
			length = 0;
		}

		/// <summary>
		/// The server's reply, or null when nothing changed. An error status, such as 416 when
		/// the log has shrunk, is thrown as a WebException.
		/// </summary>
		public HttpWebResponse RetrieveData(int offset) {
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.Timeout = 10000;
			request.ReadWriteTimeout = 3000;
			request.UserAgent = "Monazilla/1.00";
			request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Reload);
			if (length > 0) {
				request.AddRange(Math.Max(0, length + offset));
			}
			current = request;
			HttpWebResponse res;
			try {
				res = (HttpWebResponse)request.GetResponse();
			} catch (WebException ex) {
				var error = ex.Response as HttpWebResponse;
				if (error != null && error.StatusCode == HttpStatusCode.NotModified) {
					error.Close();
					return null;
				}
				throw;
			} finally {
				current = null;
			}
			length = GetTotalLength(res);
			return res;
		}

		static long GetTotalLength(HttpWebResponse res) {
			string range = res.Headers[HttpResponseHeader.ContentRange];
			if (res.StatusCode == HttpStatusCode.PartialContent && range != null) {
				// "bytes 100-199/200"
				string total = range.Substring(range.LastIndexOf('/') + 1);
				long value;
				if (long.TryParse(total, out value)) return value;
				string end = range.Substring(range.IndexOf('-') + 1).Split('/')[0];
				return long.Parse(end) + 1;
			}
			return res.ContentLength;
		}
	}
}
