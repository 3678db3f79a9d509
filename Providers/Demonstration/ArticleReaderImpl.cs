/*
 * Produces demonstration comments without any network. A background thread started in the
 * constructor adds one comment about every second to a shared list, and GetNewCommentsImpl drains
 * that list into an archive. The thread runs until the reader is disposed, and Dispose waits
 * briefly for it to finish. Reset is not supported.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixrodor.Providers.Demonstration
{
    // デモ用に定期的にコメントを生成するリーダー
    internal class ArticleReaderImpl : ArticleReaderBase
    {
        private readonly Thread thread;

        /// <summary>
        /// Shared by the producer thread and the caller of GetNewCommentsImpl; the producer adds to
        /// it only while holding its lock.
        /// </summary>
        private readonly List<Comment> queue = new List<Comment>();

        /// <summary>
        /// Used to split a multi-line body into its separate lines.
        /// </summary>
        private static readonly string[] CRLF = new string[] { Environment.NewLine };

        private static string selectBody()
        {
            var now = Chronos.UtcNow;
            // The current millisecond, taken modulo 10, picks one of ten bodies. For example, 347
            // ms picks case 7. The default branch is never reached because the value is always 0
            // to 9.
            switch (now.Millisecond % 10)
            {
                case 0:
                    return "ｷﾀ━━━━━━(ﾟ∀ﾟ)━━━━━━ !!!!!";
                case 1:
                    return "いい最終回だった";
                case 2:
                    return "ｗｋｔｋ";
                case 3:
                    return "Nicortは２ちゃんねる（その他）での実況スレのレスを透過ウインドウ上にニコニコ動画のコメントのように流すことができるソフトです。";
                case 4:
                    return "ｷﾀ━━━ヽ( ﾟ∀ﾟ)人(ﾟ∀ﾟ )ﾒ( ﾟ∀ﾟ)人(ﾟ∀ﾟ )ﾒ( ﾟ∀ﾟ)人(ﾟ∀ﾟ )ﾉ━━━!!!!";
                case 5:
                    return "オブジェクト指向って関数とかサブルーチンと何が違うの？";
                case 6:
                    return "(・∀・)ﾁｬｯﾁｬｯﾁｬｯﾁｬｯ♪";
                case 7:
                    return "ゴジラキタ━━━━━━（゜∀゜）━━━━━━ !!!!! ";
                case 8:
                    // This body begins with a line break, so after splitting its first line is
                    // empty.
                    return "\r\n┏━━━━━━━━━━━━━━━━━━━━━━━━━┓\r\n┃\u3000\u3000 ┌───────────────┐ \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 ┃\r\n┃\u3000\u3000 │ .右のAAのｽﾞﾚない環境が標準モナ.｜ \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 ┃\r\n┃\u3000\u3000 └──y────────────‐┘ \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 ┃\r\n┃\u3000 ∧＿∧\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000| \u3000 \u3000\u2002|＼|／\u3000|\u3000\u3000\u3000\u3000\u3000｜\u2002\u3000\u3000｜ \u3000 ┃\r\n┃\u3000（\u3000´∀｀）\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000 |\u2009∧\u2009∧\u2009\u2009|/⌒ヽ、| ∧＿∧\u2002| ∧∧ |\u3000\u3000 ┃\r\n┃\u3000（\u3000\u3000 \u3000 つ\u3000\u3000\u3000 \u3000 \u3000 \u3000 |(,,ﾟДﾟ)||,,ﾟ Θﾟ）|（； ´Д｀）|(=ﾟωﾟ)|\u3000\u3000 ┃\r\n┗━━━━━━━━━━━━━━━━━━━━━━━━━┛\r\n\u3000\u3000\u3000|\u3000 |\u3000\u3000\u3000\u3000 \u3000\u3000 \u3000\u3000\u3000\u3000\u3000\u3000\u3000ｺｿｯ|\u3000 |\r\n\u3000\u3000\u3000|\u3000 |∧_∧\u3000ｼﾞｰ\u3000\u3000\u3000\u3000 \u3000\u3000 ∧_/.|\u3000 | \u3000＿＿\r\n\u3000\u3000\u3000|＿|´◛ω◛`) \u3000\u3000\u3000 \u3000\u3000\u3000\u3000.(´◛ω|＿| .[lШШl]\r\n\u3000\u3000\u3000|\u3000 | ｏ【◎】\u3000\u3000 \u3000\u3000 \u3000\u3000 \u3000\u3000(\u3000 o|\u3000 | (´◛ω◛｀) ｼﾞｰ\r\n\u3000\u3000\u3000|￣|―ｕ'\u3000 \u3000\u3000 \u3000\u3000 \u3000 \u3000\u3000\u3000 ｀ｕ. |￣|｜| | | | |\r\n\u3000\u3000\u3000\"\"\"\"\"\"\"\"\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\"\"\"\"\"\"\"\"\"\"\"\"\"\"\"\"\r\n\u3000 \u3000 \u3000 \u3000\u3000┏━┯━━━━━━━━━━━━━━━━━━━━━━━┓\r\n\u3000\u3000┏━━┻━┥\u3000\u3000\u3000\u3000\u3000\u3000\u3000_,,..\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000 \u3000 \u3000┃\r\n\u3000\u3000┠────┤\u3000⊂⊃\u3000\u3000／,' 3~~＼ ⊂.⊃ \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 \u3000\u3000\u3000┃\r\n\u3000\u3000┗━━┳━┥..............,,,,傘傘傘::::::::傘傘傘............. \u3000 \u3000 \u3000 おてもと \u3000 \u3000 \u3000┃\r\n\u3000 \u3000 \u3000 \u3000\u3000┗━┷━━━━━━━━━━━━━━━━━━━━━━━┛\r\n\u3000 \u3000 \u3000 \u3000\u3000┏━┯━━━━━━━━━━━━━━━━━━━━━━━┓\r\n\u3000\u3000┏━━┻━┥\u3000\u3000\u3000\u3000\u3000\u3000(⌒-⌒) \u3000\u3000\u3000\u3000\u3000お食事処\u3000仔熊庵\u3000\u3000\u3000 \u3000 \u3000 ┃\r\n\u3000\u3000┠────┤\u3000⊂⊃\u3000\u3000(･(ｪ)･\u3000)\u3000⊂⊃\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000 \u3000 \u3000\u3000 \u3000 ┃\r\n\u3000\u3000┗━━┳━┥..............,,,,傘傘傘::::::::傘傘傘............. \u3000 \u3000 \u3000 おてもと \u3000 \u3000 \u3000┃\r\n\u3000 \u3000 \u3000 \u3000\u3000┗━┷━━━━━━━━━━━━━━━━━━━━━━━┛";
                case 9:
                    return "地方で東京並に電車走らせる環境作るのっていくらぐらい初期投資必要なの？2兆円ぐらい？";
                default:
                    return "";
            }
        }

        public ArticleReaderImpl()
        {
            thread = new Thread(() =>
            {
                int number = 0;
                // The Disposed flag is checked only between sleeps, so the thread can keep running
                // for up to about a second after disposal begins.
                while (!base.Disposed)
                {
                    Chronos.Sleep(1001);
                    var body = selectBody().Split(CRLF, StringSplitOptions.None);
                    var now = Chronos.UtcNow;
                    // Numbers start at 1 and increase by one. The data array holds only the
                    // timestamp text.
                    var comment = new Comment(++number, now, body, new string[] { now.ToString() }, CommentType.Normal);
                    lock (queue)
                    {
                        queue.Add(comment);
                    }
                }
            });
            thread.Start();
        }

        protected override void DisposeImpl()
        {
            // Waits at most two seconds for the producer to exit; if it takes longer, disposal
            // continues anyway.
            thread.Join(TimeSpan.FromSeconds(2));
        }

        public override void Reset()
        {
            throw new NotSupportedException();
        }

        public override CommentArchive GetNewCommentsImpl()
        {
            var buf = new CommentArchive();
            // All three times are the same local instant, because no server is involved.
            buf.ServerTime = buf.ResponseTime = buf.RequestTime = Chronos.UtcNow;
            // Hands over the comments the producer has queued, passing the list to
            // Utility.FlushLocked.
            buf.AddRange(Utility.FlushLocked(queue));
            return buf;
        }
    }
}
