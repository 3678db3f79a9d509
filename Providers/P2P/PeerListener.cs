/*
 * Accepts connections from other copies and runs the handshake, whose two sides live in
 * Handshake: protocol version (answered with an ErrorCode and our version), session (the board
 * category), program version, then peer id. The Engage phase, the listening-port line, follows
 * in PeerSessionReader and PeerSessionWriter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace Ixrodor.Providers.P2P {
	internal static class Handshake {
		/// <summary>
		/// Five seconds, used as the receive timeout for every read of the handshake; it is lifted
		/// again at 75 once the handshake succeeds.
		/// </summary>
		const int Timeout = 5000;
		/// <summary>The peer id phase needs at least this version.</summary>
		static readonly Version OldestAccepted = Protocol.VersionToSendPeerId;

		static Version ProgramVersion {
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
		}

		/// <summary>
		/// Both sides call this in the same order, each sending its own line before reading the
		/// other's, so the two writes cross without either side waiting on the other; a null read
		/// means the peer closed and becomes a handshake failure.
		/// </summary>
		static string Exchange(NetworkWriter writer, NetworkReader reader, object line) {
			writer.WriteLine(line);
			writer.Flush();
			string answer = reader.ReadLine();
			if (answer == null) throw new HandshakeException("connection closed");
			return answer;
		}

		class HandshakeException : Exception {
			public HandshakeException(string message) : base(message) {
			}
		}

		/// <summary>Runs our side of the handshake; a failure is reported, closes the connection and returns false.</summary>
		public static bool Run(PeerManager manager, TcpClient client, bool server, ConnectionHandler established) {
			// Taken before the try so that the failure report can name the peer even when a later
			// step throws.
			var remote = (IPEndPoint)client.Client.RemoteEndPoint;
			// Advanced before each step, so the phase passed to FireHandshakeFailed is the one
			// that was running when an exception ended the handshake.
			HandshakePhase phase = HandshakePhase.ExchangeProtocolVersion;
			try {
				client.ReceiveTimeout = Timeout;
				NetworkStream stream = client.GetStream();
				var reader = new NetworkReader(stream);
				var writer = new NetworkWriter(stream);
				Version protocol;
				if (server) {
					// The server reads first, so the client's version line opens the exchange; a
					// closed connection is parsed as "0.0" and then judged like any other version.
					Version asked = Version.Parse(reader.ReadLine() ?? "0.0");
					// Example: with a different major the answer is REJECT_MAJOR; with the same
					// major but older than OldestAccepted it is REJECT_MINOR; otherwise
					// FULL_CONNECTED. The reply carries our version even when it rejects, and the
					// throw at 54 comes only after the reply is flushed, so the peer learns the
					// reason.
					ErrorCode code = asked.Major != Protocol.VERSION_MAJOR ? ErrorCode.REJECT_MAJOR
						: asked < OldestAccepted ? ErrorCode.REJECT_MINOR : ErrorCode.FULL_CONNECTED;
					writer.WriteLine(string.Format("{0} {1}", (byte)code, Protocol.CurrentVersion));
					writer.Flush();
					if (code != ErrorCode.FULL_CONNECTED) throw new HandshakeException(code + ": " + asked);
					protocol = asked;
				} else {
					// The reply is "code version"; on a rejection only the code is parsed before
					// the throw.
					string[] answer = Exchange(writer, reader, Protocol.CurrentVersion).Split(' ');
					var code = (ErrorCode)byte.Parse(answer[0]);
					if (code != ErrorCode.FULL_CONNECTED) throw new HandshakeException(code.ToString());
					protocol = Version.Parse(answer[1]);
				}
				// The version agreed is the peer's. If it is newer than ours, the event reports it
				// and the next line lowers it, so the session uses the older of the two versions.
				if (protocol > Protocol.CurrentVersion) manager.FireDetectNewProtocol(protocol);
				if (protocol > Protocol.CurrentVersion) protocol = Protocol.CurrentVersion;

				phase = HandshakePhase.EstablishSession;
				// Each side sends its own category and requires the same text back, so copies
				// serving different boards part here.
				if (Exchange(writer, reader, manager.Category) != manager.Category) throw new HandshakeException("another board");

				phase = HandshakePhase.ExchangeProgramVersion;
				Version program = Version.Parse(Exchange(writer, reader, ProgramVersion));

				phase = HandshakePhase.ExchangePeerId;
				Guid peerId = Guid.Parse(Exchange(writer, reader, manager.PeerId));
				// Seeing our own id means the connection looped back to this program.
				if (peerId == manager.PeerId) throw new HandshakeException("connected to itself");

				client.ReceiveTimeout = 0;
				// This call is still inside the try, so an exception from the handler is reported
				// as a failure in the peer-id phase and the client is closed.
				established(client, protocol, program, peerId);
				return true;
			} catch (Exception ex) {
				manager.FireHandshakeFailed(remote, phase, ex.Message);
				client.Close();
				return false;
			}
		}
	}

	internal class PeerListener : DisposableImpl {
		readonly PeerManager manager;
		readonly TcpListener listener;
		readonly Thread thread;
		/// <summary>
		/// Incremented with Interlocked from pool threads and read without a lock by ReportStatus.
		/// </summary>
		int accepted, refused;

		public PeerListener(PeerManager manager, int port) {
			this.manager = manager;
			this.listener = new TcpListener(IPAddress.Any, port);
			this.thread = Chronos.CreateThread(DoAccept);
		}

		public event ConnectionHandler OnEstablished;

		public int ListeningPort {
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public override string ToString() {
			return "listener:" + ListeningPort;
		}

		/// <summary>
		/// The listener must be started before the thread; otherwise AcceptTcpClient throws at once
		/// and the loop ends.
		/// </summary>
		public void Start() {
			listener.Start();
			thread.Start();
		}

		/// <summary>
		/// Stopping the listener makes a blocked AcceptTcpClient throw, which is what ends the
		/// accept loop at 124.
		/// </summary>
		protected override void DisposeImpl() {
			listener.Stop();
		}

		void DoAccept() {
			Thread.CurrentThread.Name = "P2P:LISTEN";
			while (!Disposed) {
				TcpClient client;
				try {
					client = listener.AcceptTcpClient();
				} catch (Exception) {
					break;
				}
				// Each handshake runs on a pool thread, so a peer that is slow to answer, for up
				// to the five-second timeout per read, does not hold up the next accept.
				ThreadPool.QueueUserWorkItem(_ => {
					bool ok = Handshake.Run(manager, client, true, (c, prot, prog, id) => {
						if (OnEstablished != null) OnEstablished(c, prot, prog, id);
					});
					if (ok) Interlocked.Increment(ref accepted);
					else Interlocked.Increment(ref refused);
				});
			}
		}

		public void ReportStatus(Dictionary<string, string> dict) {
			dict["p2p:listener:port"] = ListeningPort.ToString();
			dict["p2p:listener:accepted"] = accepted.ToString();
			dict["p2p:listener:refused"] = refused.ToString();
		}
	}
}
