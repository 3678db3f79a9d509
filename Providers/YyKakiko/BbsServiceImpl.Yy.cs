/*
 * Resolves URLs under two host families to board and thread descriptors keyed by the single domain
 * "yy.kakiko.com", and builds the subject list, DAT and posting URLs from them. Reading uses the
 * 2ch-style DAT reader and posting uses the shared form session. Comment typing and contents come
 * from NichannelUtil with the shitaraba rules off.
 */
using System;
using System.Text;
using DiFramework;

namespace Ixrodor.Providers.YyKakiko
{
	using Nichannel = Providers.Nichannel;

	[Injectable]
	internal class BbsServiceImpl : BbsService
	{
		public override string Domain
		{
			get
			{
				return "yy.kakiko.com";
			}
		}

		public override int CommentCountLimit
		{
			get
			{
				return 1000;
			}
		}

		public override Encoding Encoding
		{
			get
			{
				return Encoding.GetEncoding("shift_jis");
			}
		}

		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc)
		{
			// Accepts hosts ending in ".kakiko.com" or ".60.kg"; boards on both share one key
			// domain.
			if(!location.Host.EndsWith(".kakiko.com") && !location.Host.EndsWith(".60.kg"))
			{
				bdesc = null;
				adesc = null;
				return false;
			}

			// Trimming and then splitting "/test/read.cgi/board/123/l50" gives five segments, with
			// the board at index 2 and the thread at 3. One segment is a bare board; any other
			// count fails.
			string path = location.AbsolutePath.Trim('/');
			string[] pathElems = path.Split('/');
			switch(pathElems.Length)
			{
				case 1:
					bdesc = new BoardDesc(
						new BoardKey(Domain, pathElems[0]),
						location.Host, pathElems[0]);
					adesc = null;
					return true;

				case 4:
				case 5:
					bdesc = new BoardDesc(
						new BoardKey(Domain, pathElems[2]),
						location.Host, pathElems[2]);
					adesc = new ArticleDesc(
						new ArticleKey(Domain, pathElems[2], pathElems[3]),
						location.Host, pathElems[2], pathElems[3]);
					return true;

				default:
					bdesc = null;
					adesc = null;
					return false;
			}
		}

		protected override string GetArticleMenuUrl(BoardDesc desc)
		{
			// The thread list is the board's subject.txt on the same host.
			return string.Format("http://{0}/{1}/subject.txt", desc.WebEntityUrl.Host, desc.Name);
		}

		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc)
		{
			string[] pathElems = desc.Key.PermanentUrl.AbsolutePath.Trim('/').Split('/');
			Uri uri = new Uri(string.Format("http://{0}/{1}/dat/{2}.dat", desc.WebEntityUrl.Host, pathElems[0], pathElems[1]));
			return new Nichannel::ArticleReaderImpl(uri, Encoding);
		}

		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data)
		{
			// With false, post 1000 is typed like any other.
			return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], false);
		}

		protected override CommentContents ExtractCommectContentsImpl(Comment comment)
		{
			return NichannelUtil.ExtractCommectContents(comment);
		}

		protected override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body)
		{
			// Board and thread from the web URL path fill the bbs and key fields.
			string[] pathElems = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
			string postingUrl = GetPostingUrl(desc);
			string refererUrl = GetRefererUrlForPosting(desc);

			return new Nichannel::PostingSessionImpl(desc, postingUrl, refererUrl,
				pathElems[0], pathElems[1],
				author, mailto, body);
		}

		protected string GetPostingUrl(ArticleDesc desc)
		{
			// No query string is added to this posting URL.
			return string.Format("http://{0}/test/bbs.cgi", desc.WebEntityUrl.Host);
		}

		protected string GetRefererUrlForPosting(ArticleDesc desc)
		{
			string[] pathElems = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
			// The referer points at the thread's read.cgi page with a trailing slash.
			return string.Format("http://{0}/test/read.cgi/{1}/{2}/", desc.WebEntityUrl.Host, pathElems[0], pathElems[1]);
		}
	}
}
