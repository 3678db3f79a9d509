/*
 * Service for 2ch and bbspink. It maps board and thread URLs to descriptors, builds subject.txt
 * and .dat log URLs for reading, and builds bbs.cgi posting sessions with a read.cgi referer. Keys
 * always use the 2ch.net domain, even for bbspink hosts.
 */
using System;
using System.Text;

namespace Ixrodor.Providers.Nichannel
{
    [DiFramework.Injectable]
    class BbsServiceImpl : BbsService
    {
        public override int CommentCountLimit
        {
            get { return 1000; }
        }

        public override string Domain
        {
            get { return "2ch.net"; }
        }

        public override Encoding Encoding
        {
            get { return Encoding.GetEncoding("shift_jis"); }
        }

        // http://caretta.2ch.net/test/read.cgi/offlaw/1165679298/
        protected override bool ParseUrlImpl(
            Uri location, 
            out BoardDesc? bdesc, 
            out ArticleDesc? adesc)
        {
            // The host must end in ".2ch.net" or ".bbspink.com"; a bare "2ch.net" host fails this
            // check.
            if (!(location.Host.EndsWith("." + Domain) || location.Host.EndsWith(".bbspink.com")))
            {
                bdesc = null;
                adesc = null;
                return false;
            }

            var paths = location.AbsolutePath.Trim('/').Split('/');

            switch (paths.Length)
            {
                // A board URL such as /offlaw/ has one segment, which is the board name.
                case 1:
                    {
                        bdesc = new BoardDesc(
                            new BoardKey(Domain, paths[0]),
                            GetRunningHost(location.Host, paths[0]),
                            paths[0]);
                        adesc = null;
                        return true;
                    }
                // For /test/read.cgi/offlaw/1165679298/, the segments are test, read.cgi, offlaw
                // and 1165679298, so the board is offlaw and the thread is 1165679298. A fifth
                // segment, such as a post range, is accepted.
                case 4:
                case 5:
                    {
                        bdesc = new BoardDesc(
                            new BoardKey(Domain, paths[2]),
                            GetRunningHost(location.Host, paths[2]),
                            paths[2]);
                        adesc = new ArticleDesc(
                            new ArticleKey(Domain, paths[2], paths[3]),
                            GetRunningHost(location.Host, paths[2]),
                            paths[2],
                            paths[3]);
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

        /// <summary>
        /// Returns the host unchanged.
        /// </summary>
        private static string GetRunningHost(string host, string board)
        {
            return host;
        }

        protected override string GetArticleMenuUrl(BoardDesc desc)
        {
            return string.Format("http://{0}/{1}/subject.txt", desc.WebEntityUrl.Host, desc.Name);
        }

        protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc)
        {
            var paths = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
            var datLog = string.Format("http://{0}/{1}/dat/{2}.dat", desc.WebEntityUrl.Host, paths[0], paths[1]);
            return new ArticleReaderImpl(new Uri(datLog), this.Encoding);
        }

        protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data)
        {
            // Here the comment type is checked with the shitaraba flag set to false.
            return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], /*shitaraba=*/ false);
        }

        protected override CommentContents ExtractCommectContentsImpl(Comment comment)
        {
            return NichannelUtil.ExtractCommectContents(comment);
        }

        protected sealed override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body)
        {
            var paths = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
            var postingUrl = GetPostingUrl(desc);
            var referer = GetRefererUrlForPosting(desc);
            // Segments 0 and 1 are passed to the session as the board and thread names.
            return new PostingSessionImpl(desc,
                postingUrl, referer, paths[0], paths[1], author, mailto, body);
        }

        protected string GetPostingUrl(ArticleDesc desc)
        {
            // Posting always goes to bbs.cgi on the thread's own host.
            return string.Format("http://{0}/test/bbs.cgi?guid=ON", desc.WebEntityUrl.Host);
        }

        protected string GetRefererUrlForPosting(ArticleDesc desc)
        {
            var paths = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
            // The referer is the thread's read.cgi page on the same host.
            return string.Format("http://{0}/test/read.cgi/{1}/{2}/", desc.WebEntityUrl.Host, paths[0], paths[1]);
        }
    }
}
