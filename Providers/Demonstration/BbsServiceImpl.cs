/*
 * Serves one fixed demo board holding one fixed thread, without network access. Any accepted URL
 * maps to the same two descriptors, and every post is plain Viewable. Contents carry only the
 * comment time, and reading from a stream or posting is refused with NotSupportedException.
 */
using System;
using System.IO;
using DiFramework;

namespace Ixrodor.Providers.Demonstration
{
	using Nichannel = Providers.Nichannel;

	[Injectable]
	internal class BbsServiceImpl : Service
	{
		readonly BoardDesc myBoardDesc = new BoardDesc(new BoardKey("demo.example", "demo1"), "localhost", "demo1");
		readonly ArticleDesc myArticleDesc = new ArticleDesc(new ArticleKey("demo.example", "demo1", "1"), "localhost", "demo1", "1");

		public override string Domain
		{
			get
			{
				return "demo.example";
			}
		}

		protected override ArticleInfo[] CreateArticleMenuImpl(BoardDesc desc, out DateTime? serverTime)
		{
			// No server time is known, so null goes back alongside the single thread.
			serverTime = null;
			return new[] { new ArticleInfo(this, myArticleDesc, "デモスレ", 0, null) };
		}

		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc)
		{
			// The host must equal "demo.example"; one path segment gives the board and two give
			// board and thread, whatever the segments contain.
			if(location.Host != "demo.example")
			{
				bdesc = null;
				adesc = null;
				return false;
			}

			string path = location.AbsolutePath.Trim('/');
			string[] pathElems = path.Split('/');
			switch(pathElems.Length)
			{
				case 1:
					bdesc = myBoardDesc;
					adesc = null;
					return true;

				case 2:
					bdesc = myBoardDesc;
					adesc = myArticleDesc;
					return true;

				default:
					bdesc = null;
					adesc = null;
					return false;
			}
		}

		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc)
		{
			return new ArticleReaderImpl();
		}

		protected override ArticleReader CreateArticleReaderImpl(Stream stream)
		{
			throw new NotSupportedException();
		}

		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data)
		{
			return CommentType.Viewable;
		}

		protected override CommentContents ExtractCommectContentsImpl(Comment comment)
		{
			// Name, trip, mail, ID and BE are all null; only the time is carried.
			return new CommentContents(comment, null, null, null, null, null, comment.Time);
		}

		protected sealed override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body)
		{
			throw new NotSupportedException();
		}
	}
}
