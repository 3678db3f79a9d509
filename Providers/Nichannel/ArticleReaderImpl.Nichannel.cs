/*
 * Reads a shift_jis DAT file through an HttpGrowContent that owns the download state; reset and
 * dispose pass straight to it.
 */
using System;
using System.Text;
using System.Web;
using System.Net;

namespace Ixrodor.Providers.Nichannel
{
	internal class ArticleReaderImpl : DatArticleReader
	{
		private readonly HttpGrowContent page;

		public ArticleReaderImpl(Uri datUrl, Encoding encoding)
		{
			page = new HttpGrowContent(datUrl);
		}

		protected override void DisposeImpl()
		{
			Utility.DisposeIfNotNull(this.page);
		}

		protected override Encoding Encoding
		{
			get
			{
				return Encoding.GetEncoding("shift_jis");
			}
		}

		protected override void ResetReaderStatus()
		{
			this.page.Reset();
		}

		protected override HttpWebResponse RetrieveData(int skipCount)
		{
			// skipCount is ignored; the page always gets -1.
			return page.RetrieveData(-1);
		}
	}
}
