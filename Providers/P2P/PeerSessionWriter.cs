/*
 * Writes one peer session's outgoing transactions on its own consumer thread. It starts by sending
 * this side's listening port, then serialises each transaction in the same line format the reader
 * parses. From protocol 1.4 on, data lines are HTML-encoded with line breaks turned into <br>.
 * After each flush it sets the transaction's signal and raises PacketOutgoing. On shutdown it
 * sends BYE and half-closes the send side, then waits up to 5 seconds for the reader before
 * disconnecting. Tasks queued after shutdown are logged and their signals set, so waiters are
 * released.
 */
namespace Ixrodor.Providers.P2P
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Web;

    /// <summary>
    /// P2P通信セッションから行単位出力ストリームに対するコマンドの送受信を担うライター スレッドです。
    /// </summary>
    internal class PeerSessionWriter : Consumer<Transaction>
    {
        /// <summary>
        /// Goes on the wire as "0", "1", "BYE" because it has no data lines.
        /// </summary>
        private static readonly Transaction BYE_TRANSACTION =
            new Transaction(0) { Command = "BYE", RequestData = new string[] { } };
        private static readonly char[] CrLfArray = new char[] { '\r', '\n' };

        private readonly PeerManager manager;
        private readonly PeerSession session;
        private readonly TcpClient client;
        private readonly NetworkWriter writer;

        /// <summary>
        /// 指定された出力ストリームに対するコマンドの送受信を担うライター スレッドの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="session"></param>
        /// <param name="client"></param>
        /// <param name="stream"></param>
        public PeerSessionWriter(PeerManager manager, PeerSession session, TcpClient client, NetworkStream stream)
        {
            this.manager = manager;
            this.session = session;
            this.client = client;
            this.writer = new NetworkWriter(stream);
        }

        /// <summary>
        /// オブジェクトを表す文字列を取得します。
        /// </summary>
        /// <returns></returns>
        protected override string GetThreadName()
        {
            return "P2P:SEND:" + this.session;
        }

        /// <summary>
        /// セッションの開始時に自身が待ち受けているポートを書き込みます。
        /// </summary>
        /// <returns></returns>
        protected override bool BeginProcessing()
        {
            // Writes the port line the peer's reader expects first, flushed at once so the peer's
            // handshake does not wait for the first packet.
            writer.WriteLine(manager.ListeningPort);
            writer.Flush();
            return base.BeginProcessing();
        }

        /// <summary>
        /// 指定されたコマンドを送信します。
        /// </summary>
        /// <param name="task"></param>
        protected override void ProcessTask(Transaction task)
        {
            SendPacket(task);
        }

        /// <summary>
        /// ライター スレッドの処理中に例外が発生した場合に例外の種類や内容によって処理を分岐します。
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        protected override bool ProcessConsumerException(Transaction task, Exception ex)
        {
            // Socket and IO failures disconnect the session and return false; other exceptions go
            // to the base handling.
            if (ex is SocketException || ex is IOException)
            {
                Console.WriteLine("P2P WRITER EXCEPTION: {0} ({1})", ex.Message, session);
                session.Disconnect();
                return false;
            }
            return base.ProcessConsumerException(task, ex);
        }

        /// <summary>
        /// ライター スレッドのシャットダウン時に通信セッションの終了を送信します。
        /// </summary>
        protected override void ShutdownProcessing()
        {
            // BYE is sent before the send side is half-closed, so the peer reads BYE and then end
            // of stream.
            SendPacket(BYE_TRANSACTION);
            client.Client.Shutdown(SocketShutdown.Send);
        }

        /// <summary>
        /// シャットダウン要求を受けた後、すべてのデータを処理してからリーダー スレッドの停止を待って通信セッションを正常に切断します。
        /// </summary>
        protected override void FinishProcessing()
        {
            // Waits at most 5 seconds for the reader to exit, so the peer's remaining data can be
            // consumed, then disconnects either way.
            session.WaitForReaderExit(TimeSpan.FromSeconds(5));
            session.Disconnect();
            base.FinishProcessing();
        }

        /// <summary>
        /// シャットダウン後の処理要求を通知します。
        /// </summary>
        /// <param name="task"></param>
        protected override void ProcessMissedTask(Transaction task)
        {
            Console.WriteLine("can't send request after shutdown: {0} {1}", task.Command, string.Join(" ", task.RequestData));
            // The task was never sent, but its signal is still set so a thread waiting on it does
            // not hang.
            if (task.Signal != null)
            {
                task.Signal.Set();
            }
        }

        private void SendPacket(Transaction task)
        {
            writer.WriteLine(task.TransactionId);
            // Adds one for the command line; the reader subtracts it again.
            writer.WriteLine(task.RequestData.Length + 1);
            writer.WriteLine(task.Command);
            if (session.ProtocolVersion < Protocol.VersionToEncodeContents)
            {
                foreach (string line in task.RequestData)
                {
                    writer.WriteLine(line);
                }
            }
            else
            {
                foreach (string line in task.RequestData)
                {
                    // A null entry is written as an empty line, so the receiver gets an empty
                    // string rather than null.
                    if (line == null)
                    {
                        writer.WriteLine();
                        continue;
                    }
                    // Encoding before replacing newlines means an original "<br>" becomes
                    // "&lt;br&gt;" and cannot be taken for a line break. For example, "a\r\nb"
                    // becomes "a<br>b". CRLF is replaced first, so it yields one <br>, not two.
                    string s = HttpUtility.HtmlEncode(line);
                    if (s.IndexOfAny(CrLfArray) >= 0)
                    {
                        s = s.Replace("\r\n", "<br>");
                        s = s.Replace("\r", "<br>");
                        s = s.Replace("\n", "<br>");
                    }
                    writer.WriteLine(s);
                }
            }
            writer.Flush();
            // The signal is set only after the flush, so a waiter knows the data has been handed
            // to the stream.
            if (task.Signal != null)
            {
                task.Signal.Set();
            }
            manager.FirePacketOutgoing(session, task.TransactionId, task.Command, task.RequestData);
        }
    }
}
