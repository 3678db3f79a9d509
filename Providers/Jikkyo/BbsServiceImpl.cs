/*
 * Maps this host's URLs to board and thread descriptors and builds the URLs used to read and post.
 * Threads are read through the 2ch-style DAT reader and posts go through the shared form posting
 * session. Comment type and contents come from NichannelUtil without the shitaraba rules.
 */
using System;
using System.Text;
using DiFramework;

namespace Ixrodor.Providers.Jikkyo
{
	using Nichannel = Providers.Nichannel;

	[Injectable]
	internal class BbsServiceImpl : BbsService
	{
		public override string Domain
		{
			get
			{
				return "jikkyo.org";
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
			// Only subdomains match: the host must end in ".jikkyo.org".
			if(!location.Host.EndsWith(".jikkyo.org"))
			{
				bdesc = null;
				adesc = null;
				return false;
			}

			// One segment is a board. Four or five, as in "/test/read.cgi/board/123/" with or
			// without a trailing range segment, put the board at index 2 and the thread at index
			// 3; other counts are rejected.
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
			// Passing false means post 1000 never gets Special here.
			return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], false);
		}

		protected override CommentContents ExtractCommectContentsImpl(Comment comment)
		{
			return NichannelUtil.ExtractCommectContents(comment);
		}

		protected override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body)
		{
			// The web URL path is read as board/thread, and those two fill the bbs and key form
			// fields.
			string[] pathElems = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
			string postingUrl = GetPostingUrl(desc);
			string refererUrl = GetRefererUrlForPosting(desc);

			return new Nichannel::PostingSessionImpl(desc, postingUrl, refererUrl,
				pathElems[0], pathElems[1],
				author, mailto, body);
		}

		protected string GetPostingUrl(ArticleDesc desc)
		{
			return string.Format("http://{0}/test/bbs.cgi?guid=ON", desc.WebEntityUrl.Host);
		}

		protected string GetRefererUrlForPosting(ArticleDesc desc)
		{
			string[] pathElems = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
			// The referer is the thread's read.cgi page with a trailing slash.
			return string.Format("http://{0}/test/read.cgi/{1}/{2}/", desc.WebEntityUrl.Host, pathElems[0], pathElems[1]);
		}
	}
}
