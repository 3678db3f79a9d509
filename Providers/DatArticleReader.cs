/*
 * Reads a thread's raw log line by line, one comment per line. It keeps a count of lines already
 * read and passes it to the subclass's RetrieveData, so later calls fetch only the new part.
 * Server time comes from the Date header, with the local response time as the fallback. The parsed
 * comments are collected in a CommentArchive.
 */
using System;
using System.IO;
using System.Net;
using System.Text;


namespace Ixrodor.Providers
{
    internal abstract class DatArticleReader : ArticleReaderBase
    {
        public DatArticleReader()
        {
        }

        protected abstract Encoding Encoding { get; }

        /// <summary>
        /// Restarting from zero makes the next fetch request the whole log again; subclasses clear
        /// their own state in ResetReaderStatus.
        /// </summary>
        public sealed override void Reset()
        {
            this.readCount = 0;
            this.ResetReaderStatus();
        }

        protected abstract void ResetReaderStatus();

        protected abstract HttpWebResponse RetrieveData(int skipCount);

        /// <summary>
        /// Counts log lines consumed so far. It is the skip count for the next fetch and also the
        /// number given to the next comment.
        /// </summary>
        private int readCount;

        public override CommentArchive GetNewCommentsImpl()
        {
            var buf = new CommentArchive();
            
            var res = RetrieveData(this.readCount);

            buf.ResponseTime = Chronos.UtcNow;

            // A null response is taken to mean nothing new; the archive carries only its response
            // time.
            if(res == null)
            {
                return buf;
            }

            try
            {
                DateTime serverTime;
                if (res.Headers[HttpResponseHeader.Date] != null)
                {
                    serverTime = DateTime.Parse(res.Headers[HttpResponseHeader.Date],
                            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

                    buf.ServerTime = serverTime;
                }
                else
                {
                    // Without a Date header, comments are timed with the local response time
                    // instead, and ServerTime is left unset.
                    serverTime = buf.ResponseTime.Value;
                }

                var incremental = (res.StatusCode == System.Net.HttpStatusCode.PartialContent); // あぼーんレスな差分要求は416が帰ってくるので、PartialContentなら非差分
                var rd = new StreamReader(res.GetResponseStream(), Encoding);
                string entry;
                // A partial response is expected to begin with one empty line before the new
                // entries. Anything else clears the count and throws, so the next call starts a
                // full read.
                bool skipEmptyline = incremental;
                while ((entry = rd.ReadLine()) != null)
                {
                    if (skipEmptyline)
                    {
                        if (entry.Length > 0)
                        {
                            Reset();
                            throw new WebException("差分コンテンツが不正です。", System.Net.WebExceptionStatus.ReceiveFailure);  // 差分要求していて、先頭行が空行でないなら、サーバーが差分要求を受けつけていないということなので取得失敗。
                        }
                        else
                        {
                            skipEmptyline = false;
                            continue;
                        }
                    }
                    // The count advances before parsing, so a line that fails to parse still uses
                    // up its number and later comments keep matching their line positions.
                    int n = ++this.readCount;
                    try
                    {
                        buf.Add(ParseComment(serverTime, n, entry, incremental));
                    }
                    catch (Exception ex)
                    {
                        // A bad line is logged and skipped instead of aborting the whole batch.
                        Console.WriteLine("PARSE ERROR [{0}]: {1}", n, entry);
                        Console.Write(ex);
                    }
                }
            }
            finally
            {
                // Closed in finally so the connection is released even when the partial-response
                // check throws.
                res.Close();
            }

            return buf;
        }

        protected virtual Comment ParseComment(DateTime responseUtcTime, int number, string entry, bool incremental)
        {
            return NichannelUtil.ParseCommentLine(responseUtcTime, number, entry, incremental, false);
        }
    }
}
