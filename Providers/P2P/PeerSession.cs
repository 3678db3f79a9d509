/*
 * One connection with another copy of the program, after the handshake. A reader thread takes
 * the peer's packets to the manager and a writer thread sends ours; ending either way (BYE sent,
 * BYE received, or the connection lost) closes the connection and unregisters the session.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixrodor.Providers.P2P {
	internal class PeerSession : ISession {
		static long lastSessionId;
		static int lastTransactionId;

		readonly PeerManager manager;
		readonly TcpClient client;
		readonly IPEndPoint remote;
		readonly long sessionId = Interlocked.Increment(ref lastSessionId);
		PeerSessionReader reader;
		PeerSessionWriter writer;
		int disconnected;

		/// <summary>The port the peer listens on, as it sends it when the session engages.</summary>
		public int ListeningPort;
		public ArticleKey[] Subscriptions = new ArticleKey[0];
		public IPEndPoint[] EntryPointList = new IPEndPoint[0];

		public PeerSession(PeerManager manager, TcpClient client, Version protocol, Version program, Guid peerId, bool passive) {
			this.manager = manager;
			this.client = client;
			this.remote = (IPEndPoint)client.Client.RemoteEndPoint;
			this.ProtocolVersion = protocol;
			this.ProgramVersion = program;
			this.PeerId = peerId;
			this.Passive = passive;
		}

		public long SessionId {
			get { return sessionId; }
		}
		public Version ProtocolVersion { get; private set; }
		public Version ProgramVersion { get; private set; }
		public Guid PeerId { get; private set; }

		/// <summary>True for a session that the peer opened to our listener.</summary>
		public bool Passive { get; private set; }

		public bool PassiveConnection {
			get { return Passive; }
		}

		public IPEndPoint RemoteEndPoint {
			get { return remote; }
		}

		public override string ToString() {
			return string.Format("{0}#{1}", remote, sessionId);
		}

		public void Start() {
			NetworkStream stream = client.GetStream();
			reader = new PeerSessionReader(manager, this, client, stream);
			writer = new PeerSessionWriter(manager, this, client, stream);
			writer.Start();
			reader.Start();
		}

		Transaction CreateTransaction(string command, string[] lines) {
			return new Transaction(Interlocked.Increment(ref lastTransactionId)) { Command = command, RequestData = lines ?? new string[0] };
		}

		public void SendNotify(string command, params string[] lines) {
			writer.ProcessAsync(CreateTransaction(command, lines));
		}

		/// <summary>Returns once the packet is sent, or could not be.</summary>
		public void SendNotifySync(string command, params string[] lines) {
			using (Transaction tr = CreateTransaction(command, lines)) {
				tr.PrepareSignal();
				writer.ProcessAsync(tr);
				tr.Signal.WaitOne(TimeSpan.FromSeconds(10));
			}
		}

		/// <summary>Sends BYE after what is queued; the peer answers BYE and both ends close.</summary>
		public void ShutdownActively() {
			writer.ShutdownAsync();
		}

		/// <summary>The peer said BYE: stop reading and answer it.</summary>
		public void ShutdownPassively() {
			reader.ShutdownAsync();
			writer.ShutdownAsync();
		}

		public bool WaitForReaderExit(TimeSpan timeout) {
			return reader.Join(timeout);
		}

		public void Disconnect() {
			if (Interlocked.Exchange(ref disconnected, 1) != 0) return;
			if (reader != null) reader.ShutdownAsync();
			if (writer != null) writer.ShutdownAsync();
			client.Close();
			manager.UnregisterPeerSession(this);
		}
	}
}
