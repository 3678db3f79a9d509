/*
 * Service for jbbs.livedoor.jp. It maps board and thread URLs to descriptors whose board name is
 * "category/board", builds subject.txt and rawmode.cgi URLs, and sets up posting sessions. Those
 * sessions reuse the 2ch posting session, with renamed form fields and an extra DIR field.
 */
using System;
using System.Text;
using System.Web;

namespace Ixrodor.Providers.Shitaraba
{
    [DiFramework.Injectable]
    class BbsServiceImpl : BbsService
    {
        public override string Domain
        {
            get { return "jbbs.livedoor.jp"; }
        }

        public override int CommentCountLimit
        {
            get { return 1000; }
        }

        public override Encoding Encoding
        {
            get { return Encoding.GetEncoding("euc-jp"); }
        }

        protected override bool ParseUrlImpl(
            Uri location,
            out BoardDesc? bdesc,
            out ArticleDesc? adesc)
        {
            // Only the exact host is accepted; subdomains are rejected.
            if (location.Host != Domain)
            {
                bdesc = null;
                adesc = null;
                return false;
            }
            var paths = location.AbsolutePath.Trim('/').Split('/');

            switch (paths.Length)
            {
                // A board URL such as /game/123/ becomes the board name "game/123".
                case 2:
                    { // bbs/board/
                        var boardName = paths[0] + "/" + paths[1];
                        bdesc = new BoardDesc(
                            new BoardKey(Domain, boardName),
                            location.Host, boardName);
                        adesc = null;
                        return true;
                    }
                // A thread URL such as /bbs/read.cgi/game/123/456/ has five segments, and a
                // trailing sixth segment is also accepted. The board name comes from segments 2
                // and 3, and the thread name from segment 4.
                case 5:
                case 6:
                    { // bbs/read.cgi/board/category/...
                        var boardName = paths[2] + "/" + paths[3];
                        bdesc = new BoardDesc(new BoardKey(Domain, boardName), location.Host, boardName);
                        adesc = new ArticleDesc(
                            new ArticleKey(Domain, boardName, paths[4]),
                            location.Host,
                            boardName,
                            paths[4]);
                        return true;
                    }
                default:
                    {
                        bdesc = null;
                        adesc = null;
                        return false;
                    }
            }
        }

        protected override string GetArticleMenuUrl(BoardDesc desc)
        {
            return string.Format("http://{0}/{1}/subject.txt", desc.WebEntityUrl.Host, desc.Name);
        }

        protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc)
        {
            // daturl = (HOST)/(category)/(boardid)/(threadsec) 
            var paths = desc.Key.PermanentUrl.AbsolutePath.Trim('/').Split('/');
            // The first three path segments go into the rawmode.cgi URL, and the trailing slash is
            // kept.
            var datLog = new Uri( string.Format("http://{0}/bbs/rawmode.cgi/{1}/{2}/{3}/", desc.WebEntityUrl.Host, paths[0], paths[1], paths[2]));

            return new ArticleReaderImpl(datLog, Encoding);
        }

        protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data)
        {
            // Here the comment type is checked with the shitaraba flag set to true.
            return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], /*shitaraba=*/ true);
        }

        protected override CommentContents ExtractCommectContentsImpl(Comment comment)
        {
            return NichannelUtil.ExtractCommectContents(comment);
        }

        protected override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body)
        {
            // The thread's web path is expected to be category/board/thread; category becomes DIR,
            // and board and thread go to the session.
            var paths = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
            
            var postingUrl = GetPostingUrl(desc);
            var referer = GetRefererUrlForPosting(desc);

            var ps = new Ixrodor.Providers.Nichannel.PostingSessionImpl(desc,
                postingUrl, referer, paths[1], paths[2], author, mailto, body);

            // Form data is encoded as EUC-JP to match the site.
            ps.EncodingName = this.Encoding.WebName;
            ps["DIR"] = paths[0];
            // The 2ch field names are renamed to the uppercase names written here, and FROM
            // becomes NAME.
            ps.ChangeFieldName("bbs", "BBS");
            ps.ChangeFieldName("key", "KEY");
            ps.ChangeFieldName("time", "TIME");
            ps.ChangeFieldName("FROM", "NAME");
            ps.ChangeFieldName("mail", "MAIL");
            return ps;
        }

        protected string GetPostingUrl(ArticleDesc desc)
        {
            return "http://jbbs.livedoor.jp/bbs/write.cgi/";
        }
        protected string GetRefererUrlForPosting(ArticleDesc desc)
        {
            var paths = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
            // The referer is the thread's read.cgi page, built from the same three path segments.
            return string.Format("http://{0}/bbs/read.cgi/{1}/{2}/{3}/", desc.WebEntityUrl.Host, paths[0], paths[1], paths[2]);
        }
    }
}
