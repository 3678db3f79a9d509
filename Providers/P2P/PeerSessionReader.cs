/*
 * Reads one peer session's input on its own producer thread. At start it reads the peer's
 * listening port; a missing or non-numeric line fails the handshake, and a valid one completes it.
 * After that it polls the socket and parses each packet as a transaction-id line, a line count
 * that includes the command, the command, and the data lines. From protocol 1.4 on, data lines are
 * HTML-decoded with <br> turned into newlines. Each packet raises PacketIncoming before it is
 * returned and dispatched to manager.Respond. End of stream, malformed headers and network
 * exceptions disconnect the session.
 */
namespace Ixrodor.Providers.P2P
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Web;

    /// <summary>
    /// P2P通信セッションから行単位入力ストリームに対するコマンドの送受信を担うリーダー スレッドです。
    /// </summary>
    internal class PeerSessionReader : Producer<Transaction>
    {
        private readonly PeerManager manager;
        private readonly PeerSession session;
        private readonly TcpClient client;
        private readonly NetworkReader reader;

        /// <summary>
        /// 指定された入力ストリームに対するコマンドの送受信を担うリーダー スレッドの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="session"></param>
        /// <param name="client"></param>
        /// <param name="stream"></param>
        public PeerSessionReader(PeerManager manager, PeerSession session, TcpClient client, NetworkStream stream)
        {
            this.manager = manager;
            this.session = session;
            this.client = client;
            this.reader = new NetworkReader(stream);
        }

        /// <summary>
        /// オブジェクトを表す文字列を取得します。
        /// </summary>
        /// <returns></returns>
        protected override string GetThreadName()
        {
            return "P2P:RECV:" + this.session;
        }

        /// <summary>
        /// 通信セッションの相手がListenして待っていると思われるポートを読み込みます。
        /// </summary>
        protected override bool BeginProcessing()
        {
            base.BeginProcessing();
            // A null line means the stream ended before the peer sent its port; this is reported
            // with no message.
            string line = reader.ReadLine();
            if (line == null)
            {
                manager.FireHandshakeFailed(session.RemoteEndPoint, HandshakePhase.Engage, null);
                return false;
            }
            // Parses straight into the session's ListeningPort field, which the
            // handshake-completed event follows.
            if (!int.TryParse(line, out session.ListeningPort))
            {
                manager.FireHandshakeFailed(session.RemoteEndPoint, HandshakePhase.Engage, "データの形式が正しくありません。");
                return false;
            }
            manager.FireHandshakeCompleted(session.RemoteEndPoint, session.ProtocolVersion, session.ProgramVersion);
            return true;
        }

        /// <summary>
        /// セッションを終了してよいか調べ、入力があるまでストリームから読み込みます。
        /// </summary>
        /// <returns></returns>
        protected override Transaction RetrievePacket()
        {
            while (!ShutdownRequested)
            {
                // Polls for 1000 microseconds (1 ms) at a time, so an idle reader rechecks
                // ShutdownRequested about every millisecond instead of blocking in ReadLine.
                if (this.client.Client.Poll(1000, SelectMode.SelectRead))
                {
                    // No timeout while waiting for a packet's first line, since idle gaps between
                    // packets are normal.
                    this.client.ReceiveTimeout = 0;

                    string tidText = reader.ReadLine();
                    if (tidText == null)
                    {
                        session.Disconnect();
                        return null;
                    }
                    // Once a packet has started, each remaining read gets a 3-second timeout. A
                    // peer that stalls mid-packet then causes an exception, and the exception
                    // handler disconnects the session.
                    this.client.ReceiveTimeout = 3000;
                    int tid, lineCount;
                    // A null count line also fails TryParse, so a stream that ends after the id
                    // disconnects as well.
                    if (!int.TryParse(tidText, out tid) || !int.TryParse(reader.ReadLine(), out lineCount))
                    {
                        session.Disconnect();
                        return null;
                    }
                    // The count includes the command line. For example, "42", "3", "PING", "a",
                    // "b" gives lineCount 3, then 2 data lines.
                    lineCount--;
                    string command = reader.ReadLine();
                    List<string> received = new List<string>();
                    if (session.ProtocolVersion < Protocol.VersionToEncodeContents)
                    {
                        for (int i = 0; i < lineCount; i++)
                        {
                            received.Add(reader.ReadLine());
                        }
                    }
                    else
                    {
                        for (int i = 0; i < lineCount; i++)
                        {
                            string line = reader.ReadLine();
                            if (line == null)
                            {
                                session.Disconnect();
                                return null;
                            }
                            // <br> is turned into a newline before HtmlDecode. The writer encodes
                            // first, so a literal "<br>" in the text arrives as "&lt;br&gt;" and
                            // decodes back to the text "<br>" rather than a line break.
                            received.Add(HttpUtility.HtmlDecode(line.Replace("<br>", Environment.NewLine)));
                        }
                    }
                    string[] lines = received.ToArray();
                    // The event fires on this reader thread before the transaction is dispatched,
                    // so the conductor's BROADCAST routing runs here.
                    manager.FirePacketIncoming(session, tid, command, lines);
                    return new Transaction(tid) { Command = command, RequestData = lines };
                }
            }

            // Reached only after a shutdown request: the receive side is half-closed, the shutdown
            // is confirmed, and null is returned.
            this.client.Client.Shutdown(SocketShutdown.Receive);
            this.ConfirmShutdown();
            return null;
        }

        /// <summary>
        /// リーダー スレッドの処理中に例外が発生した場合に例外の種類や内容によって処理を分岐します。
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        protected override bool ProcessProducerException(Exception ex)
        {
            // Closed sockets and network failures disconnect the session and return false; any
            // other exception is left to the base handling.
            if (ex is ObjectDisposedException || ex is SocketException || ex is IOException)
            {
                Console.WriteLine("P2P READER EXCEPTION: {0} ({1})", ex.Message, session);
                session.Disconnect();
                return false;
            }
            return base.ProcessProducerException(ex);
        }

        /// <summary>
        /// 指定されたコマンドを実行します。
        /// </summary>
        /// <param name="packet"></param>
        protected override void DispatchPacket(Transaction packet)
        {
            manager.Respond(session, packet);
        }

        /// <summary>
        /// なにもしません。
        /// </summary>
        protected override void RequestShutdown()
        {
        }
    }
}
