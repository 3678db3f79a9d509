/*
 * Downloads a board's thread list (subject.txt style) over HTTP and turns each line into an
 * ArticleInfo with a decoded title, a post count and, when possible, a creation time. It also
 * formats the three header fields of a comment. Subclasses supply the Encoding and the list URL.
 * Thread reading through a raw stream is refused here, so subclasses create their readers from an
 * ArticleDesc instead.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Ixrodor.Providers
{
    // 2ch したらば のような掲示板システムのうち非差分取得関係の処理を行うクラス
    internal abstract class BbsService : Ixrodor.Providers.Service
    {
        public abstract System.Text.Encoding Encoding { get; }

        protected abstract string GetArticleMenuUrl(BoardDesc desc);

        protected sealed override ArticleInfo[] CreateArticleMenuImpl(
            BoardDesc desc,
            out DateTime? serverTime)
        {
            var req = (HttpWebRequest)WebRequest.Create(GetArticleMenuUrl(desc));
            req.Timeout = 10000;
            req.ReadWriteTimeout = 3000;
            req.AllowAutoRedirect = true;
            // Reload makes the request go to the server rather than to a cached copy, so counts
            // stay current.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Reload);
            var items = new List<ArticleInfo>();

            var res = (System.Net.HttpWebResponse)req.GetResponse();

            try
            {
                // Assigned inside the try so the out parameter is set before any other path out of
                // the method; a missing or unparsable Date header leaves it null.
                serverTime = null;
                if (!String.IsNullOrEmpty(res.Headers[HttpResponseHeader.Date]))
                {
                    try
                    {
                        // The header is read as UTC and kept in UTC. A parse failure is only
                        // logged, and the list is still read.
                        serverTime = DateTime.Parse(res.Headers[HttpResponseHeader.Date],
                            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                    }
                    catch
                    {
                        Console.WriteLine("FAILED PAESING FOR DATETIME: {0}", res.Headers[HttpResponseHeader.Date]);
                    }
                }
                var knownArticles = new Dictionary<ArticleKey, int>(); // Bbs系では、同一のスレッドがdat落ちまでの間で2個以上掲載されうるので、それらを弾く。
                using (var src = res.GetResponseStream())
                {
                    var rd = new StreamReader(src, this.Encoding);
                    string entryLine;
                    // Reading stops at the end of the stream or at the first empty line, so
                    // anything after a blank line is ignored.
                    while (!String.IsNullOrEmpty(entryLine = rd.ReadLine()))
                    {
                        // For a line such as "123.dat<>Title (15)", file is "123.dat" and num is
                        // 15. The title is "Title ", because .+ stops before the last
                        // parenthesised number; TrimEnd then removes the trailing space.
                        var m = reSubject.Match(entryLine);
                        if (m.Success)
                        {
                            var ak = new ArticleKey(this.Domain, desc.Name, m.Groups["file"].Value);

                            if (!knownArticles.ContainsKey(ak))
                            {

                                var articleDesc = new ArticleDesc(
                                    ak,
                                    desc.WebEntityUrl.Host,
                                    desc.Name,
                                    ak.Name);

                                var title = System.Web.HttpUtility.HtmlDecode(m.Groups["title"].Value.TrimEnd());
                                var count = int.Parse(m.Groups["num"].Value);

                                // The stored index is not read anywhere in this method; the
                                // dictionary serves as a seen-set, so only the first line for a
                                // key is kept.
                                knownArticles[ak] = items.Count;

                                int unixsec;
                                DateTime? utc = null;

                                // Only an all-digit article name is treated as Unix seconds. A
                                // name that fails int.TryParse leaves the time null.
                                if (int.TryParse(ak.Name, out unixsec))
                                {
                                    utc = new DateTime(1970, 1, 1).AddSeconds(unixsec);
                                }

                                items.Add(new ArticleInfo(this, articleDesc, title, count, utc));
                            }
                        }
                    }
                }
            }
            finally
            {
                res.Close();
            }

            return items.ToArray();
        }

        protected sealed override ArticleReader CreateArticleReaderImpl(Stream stream)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Produces three strings: name plus trip, mail (empty when null), and timestamp plus ID.
        /// For author "A", trip "T" and hash "H", the result is "A &lt;/b&gt;T &lt;b&gt;", mail,
        /// and "yyyy/MM/dd HH:mm:ss.FFF ID:H". The &lt;/b&gt;…&lt;b&gt; pair takes the trip out of
        /// the bold name, and the leading space appears only when there is an author.
        /// </summary>
        protected override string[] BuildCommentDataImpl(int number, DateTime time, string[] body, string author, string trip, string mail, string hash)
        {
            if(!String.IsNullOrEmpty(trip))
            {
                trip = String.Format("</b>{0} <b>", trip);
                if (!String.IsNullOrEmpty(author))
                {
                    trip = " " + trip;
                }
            }

            if(!String.IsNullOrEmpty(hash))
            {
                hash = String.Format(" ID:{0}", hash);
            }

            return new string[] 
            { 
                String.Format("{0}{1}", author, trip),
                mail ?? "",
                String.Format("{0}{1}",
                    time.ToString("yyyy/MM/dd HH:mm:ss.FFF", System.Globalization.CultureInfo.InvariantCulture), hash),
            };
        }

        // 2ch および したらば のサブジェクト行をパーズするためのバッファ
        static readonly Regex reSubject
            = new Regex(@"^(?<file>[^<]+)(,|<>)(?<title>.+)\((?<num>[0-9]+)\)$",
                        RegexOptions.ExplicitCapture | RegexOptions.Compiled);
    }
}
