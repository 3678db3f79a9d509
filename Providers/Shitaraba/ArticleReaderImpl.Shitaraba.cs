/*
 * Reads a thread in euc-jp from a URL that takes a start number, asking each time only for posts
 * after those already seen. Each line's leading number field is stripped before the shared DAT
 * line parser runs with shitaraba rules.
 */
using System;
using System.Text;
using System.Web;
using System.Net;

namespace Ixrodor.Providers.Shitaraba
{
	using Nichannel = Providers.Nichannel;

	internal class ArticleReaderImpl : DatArticleReader
	{
		private readonly string requestUrl;

		public ArticleReaderImpl(Uri datUrl, Encoding encoding)
		{
			// Ends in exactly one '/', so the start number appends cleanly.
			requestUrl = datUrl.AbsoluteUri.TrimEnd('/') + "/";
		}

		protected override void DisposeImpl()
		{
		}

		protected override Encoding Encoding
		{
			get
			{
				return Encoding.GetEncoding("euc-jp");
			}
		}

		protected override void ResetReaderStatus()
		{
		}

		protected override HttpWebResponse RetrieveData(int skipCount)
		{
			// A skipCount of 10 requests ".../11-", posts 11 onward.
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUrl + (skipCount + 1) + "-");
			request.ReadWriteTimeout = 3000;
			request.Timeout = 5000;
			request.KeepAlive = true;
			request.UserAgent = "Monazilla/1.00";
			try
			{
				// If setting a reload policy throws NotImplementedException, the request goes
				// ahead without it.
				request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Reload);
			}
			catch(NotImplementedException)
			{
			}

			return (HttpWebResponse)request.GetResponse();
		}

		protected override Comment ParseComment(DateTime responseUtcTime, int number, string entry, bool incremental)
		{
			// 5<!><!><!><>名前<>メール<>日付<>本文
			//                    ~~

			int startIndex = entry.IndexOf("<>");

			entry = entry.Substring(startIndex + 2);
			return NichannelUtil.ParseCommentLine(responseUtcTime, number, entry, incremental, true);
		}
	}
}
