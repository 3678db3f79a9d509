/*
 * Coordinates peer-to-peer comment exchange for one board. It keeps the list of live sessions and
 * the entry points this node is known by, and wires a maintainer and advertiser together with,
 * when a port is given, a listener and conductor. Connections finished by the maintainer or
 * listener come in through OnEstablished handlers and become PeerSession objects under the
 * sessionlist lock, and each new session is greeted with ENTRYPOINT and FEEDBACK notifications.
 * Respond dispatches incoming commands, and Broadcast formats outgoing comments to suit each
 * session's protocol version. Construct, then call StartToListen and/or StartToCollaborate;
 * ShutdownAsync blocks new sessions, and WaitForShutdown waits for existing ones to drain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Ixrodor.Providers;

namespace Ixrodor.Providers.P2P {
	public class PeerManager : DisposableImpl {
		public readonly Guid PeerId = Guid.Empty;
		public readonly Service Service;
		public readonly BoardKey BoardKey;
		/// <summary>
		/// EstablishSessionWith adds to this list while holding a lock on the list itself. The
		/// loops elsewhere iterate a ToArrayLocked snapshot, so a session that unregisters during a
		/// loop does not disturb it.
		/// </summary>
		readonly List<PeerSession> sessionlist = new List<PeerSession>();
		/// <summary>
		/// Endpoints other peers reported back to us via FEEDBACK; RegisterEntrypoint keeps them
		/// free of duplicates.
		/// </summary>
		readonly List<IPEndPoint> entrypointlist = new List<IPEndPoint>();
		/// <summary>
		/// The listener and conductor stay null when the constructor gets port &lt;= 0.
		/// ListeningPort then reports -1 and StartToListen throws.
		/// </summary>
		readonly PeerListener listener;
		readonly PeerConductor conductor;
		readonly PeerMaintainer maintainer;
		readonly PeerAdvertiser advertiser;
		/// <summary>
		/// Set by ShutdownAsync and read inside the sessionlist lock, so a connection that
		/// completes after shutdown began is closed rather than registered.
		/// </summary>
		volatile bool shutdown;



		public PeerManager(Guid peerId, Service service, BoardKey boardKey, int port) {
			this.PeerId = peerId;
			this.Service = service;
			this.BoardKey = boardKey;

			this.maintainer = new PeerMaintainer(this);
			this.advertiser = new PeerAdvertiser(this);
			this.maintainer.OnEstablished += maintainer_OnEstablished;
			
			// Only a positive port creates the inbound side; otherwise this node only dials out
			// through the maintainer.
			if (port > 0) {
				this.listener = new PeerListener(this, port);
				this.conductor = new PeerConductor(this);
				this.listener.OnEstablished += listener_OnEstablished;
			}
		}

		/// <summary>
		/// The listener is disposed before the remaining components and sessions are told to shut
		/// down.
		/// </summary>
		protected override void DisposeImpl() {
			Utility.DisposeIfNotNull(listener);
			ShutdownAsync();
		}
		public string Category {
			get { return BoardKey.Name; }
		}
		public int ListeningPort {
			get { return listener != null ? listener.ListeningPort : -1; }
		}
		public override string ToString() {
			return string.Format("pm[{0}]", listener);
		}
		/// <summary>
		/// Returns without waiting; pair it with WaitForShutdown to give sessions time to leave
		/// sessionlist.
		/// </summary>
		public void ShutdownAsync() {
			this.shutdown = true;

			maintainer.ShutdownAsync();
			advertiser.ShutdownAsync();
			if (conductor != null)
				conductor.ShutdownAsync();

			foreach (PeerSession session in sessionlist.ToArrayLocked()) {
				session.ShutdownActively();
			}
		}
		/// <summary>
		/// Polls every 100 ms for at most 5 seconds. On timeout it returns quietly, and sessions
		/// may still be listed.
		/// </summary>
		public void WaitForShutdown() {
			DateTime start = Chronos.UtcNow;
			while (sessionlist.Count > 0 && (Chronos.UtcNow - start).TotalSeconds < 5.0) {
				Chronos.Sleep(TimeSpan.FromMilliseconds(100.0));
			}
		}

		internal void FireServerError(Uri url, Exception ex) {
			if (OnServerError != null) OnServerError(url, ex);
		}
		internal void FirePeerNotFound(string category) {
			if (OnPeerNotFound != null) OnPeerNotFound(category);
		}
		internal void FireDetectNewProtocol(Version protocolVersion) {
			if (OnDetectNewProtocol != null) OnDetectNewProtocol(protocolVersion);
		}
		internal void FireHandshakeFailed(IPEndPoint remote, HandshakePhase phase, string message) {
			if (OnHandshakeFailed != null) OnHandshakeFailed(remote, phase, message);
		}
		internal void FireHandshakeCompleted(IPEndPoint remote, Version prot, Version prog) {
			if (OnHandshakeCompleted != null) OnHandshakeCompleted(remote, prot, prog);
		}
		internal void FireReceiveMessage(PeerSession session, ArticleKey akey, Comment comment) {
			if (OnReceiveComment != null) OnReceiveComment(session, akey, comment);
		}
		/// <summary>
		/// IPEndPoint equality compares address and port, so re-reporting the same endpoint adds
		/// nothing.
		/// </summary>
		internal void RegisterEntrypoint(IPEndPoint entrypoint) {
			lock (entrypointlist) {
				if (!entrypointlist.Contains(entrypoint))
					entrypointlist.Add(entrypoint);
			}
		}


		/// <summary>
		/// Keeps only the entry points that NetUtility.AreConnectable pairs with the given peer
		/// address. The result is what EstablishSessionWith sends as ENTRYPOINT and what starts the
		/// advertised node list.
		/// </summary>
		internal IPEndPoint[] GetEntryPoints(IPAddress address) {
			return entrypointlist.ToArrayLocked()
				.Where(e => NetUtility.AreConnectable(address, e.Address))
				.ToArray()
				;
		}
		/// <summary>
		/// RemoveLocked succeeds only for a session still in the list, so OnDisconnectedSession
		/// fires at most once per session even when both the failure path and the session itself
		/// unregister it.
		/// </summary>
		internal void UnregisterPeerSession(PeerSession session) {
			if (sessionlist.RemoveLocked(session)) {
				if (OnDisconnectedSession != null) OnDisconnectedSession(session);
			}
		}
		/// <summary>
		/// Own entry points come first, then the maintainer's cached nodes. Duplicates are removed
		/// later, on the serialized strings, in AdvertiseNodeInfo.
		/// </summary>
		private NodeInfo[] GetNodeInfoToAdvertise(IPAddress address) {
			return GetEntryPoints(address)
					.Select(e => new NodeInfo(e))
				.Concat(
					maintainer.GetCachedNodeInfo())
				.ToArray();
		}

		public void StartToListen() {
			if (listener == null) throw new InvalidOperationException("not listening");
			this.listener.Start();
			this.conductor.Start();
		}
		public void StartToCollaborate() {
			this.maintainer.Start();
			this.advertiser.Start();
		}
		public void RegisterNode(IPEndPoint ep, DateTime time) {
			this.maintainer.RegisterNode(new NodeInfo(ep, time));
		}

		/// <summary>
		/// Maintainer connections are ones this node dialed, hence servermode false. Errors are
		/// logged and swallowed so they do not propagate back into the raiser of OnEstablished.
		/// </summary>
		void maintainer_OnEstablished(TcpClient connection, Version protocol, Version program, Guid peerId) {
			try {
				EstablishSessionWith(connection, protocol, program, peerId, false);
			} catch(Exception ex) {
				Console.WriteLine("maintainer_OnEstablished failed: {0}", ex.Message);
			}
		}
		/// <summary>
		/// Inbound connections use servermode true. Only a session that was actually created (not
		/// refused during shutdown) is sent the BOOST notice.
		/// </summary>
		void listener_OnEstablished(TcpClient connection, Version protocol, Version program, Guid peerId) {
			var ep = connection.Client.RemoteEndPoint;
			try {
				var session = EstablishSessionWith(connection, protocol, program, peerId, true);
				if (session != null) {
					BroadcastBoostingMessage(session);
				}
			} catch (Exception ex) {
				Console.WriteLine("listener_OnEstablished error: {0} ({1} / {2})", ep, protocol, program);
				Console.WriteLine("PeerId: {0}", peerId);
				Console.WriteLine(ex);
			}
		}
		static readonly Version VersionToBeSigned = new Version(2, 12, 3389, 33601);
		/// <summary>
		/// Sends to the single given session. Peers below VersionToBoost get nothing, peers below
		/// VersionToCrawl get "12.00", and all newer peers get "60.00".
		/// </summary>
		void BroadcastBoostingMessage(ISession updatedsession) {
			if (updatedsession.ProtocolVersion < Protocol.VersionToBoost) return;
			var session = (PeerSession)updatedsession;
			if (session.ProtocolVersion < Protocol.VersionToCrawl) {
				session.SendNotify("BOOST", "12.00");
			} else {
				session.SendNotify("BOOST", "60.00");
			}
		}

		/// <summary>
		/// Returns null and closes the socket once shutdown has begun. Otherwise the session is
		/// registered before OnEstablishingSession fires, so handlers already see it in
		/// GetSessions. If start-up or the greeting fails, the session is disconnected,
		/// unregistered and the exception rethrown for the OnEstablished handler to log.
		/// </summary>
		PeerSession EstablishSessionWith(TcpClient client, Version protocol, Version program, Guid peerId, bool servermode) {
			PeerSession session;
			lock (sessionlist) {
				if (shutdown) {
					client.Close();
					return null;
				}
				session = new PeerSession(this, client, protocol, program, peerId, servermode);
				sessionlist.Add(session);
			}
			if (OnEstablishingSession != null) OnEstablishingSession(session);

			try {
				session.Start();
				// Tells the peer which of our entry points suit its address.
				session.SendNotifySync("ENTRYPOINT",
					GetEntryPoints(session.RemoteEndPoint.Address)
						.Select(e => NetUtility.Serialize(e))
						.ToArray()
					);
				// Reports the remote endpoint of this socket as seen locally. The receiving side
				// registers it as one of its own entry points when its session is Passive (see the
				// FEEDBACK case in Respond).
				session.SendNotifySync("FEEDBACK",
					NetUtility.Serialize((IPEndPoint)client.Client.RemoteEndPoint)
					);
				if (OnDidEstablishSession != null) OnDidEstablishSession(session);
				return session;
			}
			catch (Exception ex) {
				Console.WriteLine(ex);
				session.Disconnect();
				UnregisterPeerSession(session);
				throw;
			}
		}


		/// <summary>
		/// Nodes are filtered twice: first against the peer address in GetEntryPoints, then here by
		/// each node's own address. Serialization depends on the peer's protocol (local time for
		/// old peers). Identical lines collapse via Distinct, and nothing is sent when the list
		/// ends up empty.
		/// </summary>
		internal void AdvertiseNodeInfo(PeerSession peer) {
			var ads =
					from node in GetNodeInfoToAdvertise(peer.RemoteEndPoint.Address)
					where NetUtility.AreConnectable(node.EndPoint.Address, peer.RemoteEndPoint.Address)
					select node.Serialize(peer)
				;
			var lines = ads.Distinct().ToArray();
			if (lines.Length == 0) return;
			peer.SendNotify("ADVERTISE", lines);
		}


		/// <summary>
		/// Rejects non-UTC times. The Service's classification is kept, and Relay is ORed in before
		/// OnReceiveComment is raised with the sending session as source.
		/// </summary>
		internal void RelayMessage(PeerSession sender, ArticleKey akey, int number, DateTime time, string[] body, string[] data) {
			if (time.Kind != DateTimeKind.Utc) throw new ArgumentException("time.Kind is not UTC", "time");
			
			var type = this.Service.CheckCommentType(number, body, data);
			type |= CommentType.Relay;

			var comment = new Comment(number, time, body, data, type);
			FireReceiveMessage(sender, akey, comment);
		}

		/// <summary>
		/// Returning false from the predicate stops the loop. A throwing predicate is logged, and
		/// iteration carries on with the next session.
		/// </summary>
		internal void ForEachSession(Func<PeerSession, bool> predicator) {
			foreach (PeerSession session in this.sessionlist.ToArrayLocked()) {
				try {
					if (!predicator(session))
						break;
				} catch(Exception ex) {
					Console.Error.WriteLine("Predicator Failed: {0}", session);
					Console.Error.WriteLine(ex.ToString());
				}
			}
		}
		/// <summary>
		/// Skips the session the comment came from, so a relayed comment is not echoed back to it.
		/// Peers older than VersionToEncodeContents get body lines joined with the
		/// "&lt;ixrodor:br/&gt;" marker; newer peers get newline-joined lines.
		/// </summary>
		public void Broadcast(object sender, ArticleKey articleKey, Comment comment) {
			if (comment.Time.Kind != DateTimeKind.Utc)
				throw new ArgumentException("comment.Time.Kind is not UTC", "comment");

			CommentContents contents = null;

			foreach (PeerSession session in sessionlist.ToArrayLocked()) {
				if (session == sender) continue;
				var locationId = ConvertToLocationId(session, articleKey);
				string alignedBody;
				if (session.ProtocolVersion < Protocol.VersionToEncodeContents) {
					alignedBody = string.Join("<ixrodor:br/>", comment.Body);
				} else {
					alignedBody = string.Join(Environment.NewLine, comment.Body);
				}

				// Three wire formats follow. Sessions at or above VersionToSendRawData get number,
				// formatted time, body and data. Exactly VersionToSendRawDataOld gets the same
				// without the time. Older sessions get fields extracted by the Service.
				if (session.ProtocolVersion >= Protocol.VersionToSendRawData) {
					session.SendNotify("BROADCAST", locationId, comment.Number.ToString(), comment.Time.ToString("yyyy/MM/dd HH:mm:ss.FFF", CultureInfo.InvariantCulture), alignedBody, string.Join(Environment.NewLine, comment.Data));
				} else if (session.ProtocolVersion == Protocol.VersionToSendRawDataOld) {
					session.SendNotify("BROADCAST", locationId, comment.Number.ToString(), alignedBody, string.Join(Environment.NewLine, comment.Data));
				} else {
					// Extraction runs at most once per call and is shared by every older session
					// in the loop.
					if (contents == null) {
						contents = this.Service.ExtractCommectContents(comment);
					}

					// With no extracted time, older sessions receive nothing for this comment.
					if (contents.Time != null) {
						if (session.ProtocolVersion >= Protocol.VersionToSendFullFields) {
							session.SendNotify("BROADCAST", locationId, contents.Number.ToString(),
								Utility.Serialize(contents.Time.Value.ToUniversalTime()),
								alignedBody,
								contents.Author, contents.Trip, contents.Mail, contents.Hash
								);
						} else {
							session.SendNotify("BROADCAST", locationId, contents.Number.ToString(),
								Utility.Serialize(contents.Time.Value.ToUniversalTime()),
								alignedBody
								);
						}
					}
				}
			}
		}
		/// <summary>
		/// Sends only on sessions whose Passive is false. The other side handles SUBSCRIBE by
		/// handing the keys to its conductor.
		/// </summary>
		public void Subscribe(ArticleKey[] subscriptions) {
			string[] list = subscriptions.Select(item => item.ToString()).ToArray();
			ForEachSession(delegate(PeerSession session) {
				if (!session.Passive) {
					session.SendNotify("SUBSCRIBE", list);
				}
				return true;
			});
		}
		/// <summary>
		/// The command is matched case-insensitively via ToUpper. Counters are bumped with
		/// Interlocked so concurrent sessions do not lose increments.
		/// </summary>
		internal void Respond(PeerSession session, Transaction tr) {
			switch (tr.Command.ToUpper()) {

			case "WHO":
				Interlocked.Increment(ref perf_recv_who);
				session.SendNotify("IAM", Assembly.GetEntryAssembly().FullName);
				break;

			case "BYE":
				Interlocked.Increment(ref perf_recv_bye);
				Console.WriteLine("RECV BYE: {0}", session.RemoteEndPoint);
				if (OnShutdownSession != null) OnShutdownSession(session);
				session.ShutdownPassively();
				break;

			// RequestData holds location, number, time, body and data in that order. The key and
			// number are parsed for every sender, but the comment is relayed only when the session
			// is at least VersionToStrictCache.
			case "BROADCAST": {
					Interlocked.Increment(ref perf_recv_broadcast);
					ArticleKey akey = ConvertToArticleKey(session, tr.RequestData[0]);
					var number = int.Parse(tr.RequestData[1]);
					if (session.ProtocolVersion >= Protocol.VersionToStrictCache) {
						// Same "yyyy/MM/dd HH:mm:ss.FFF" invariant format that Broadcast writes.
						// The parsed value is then marked UTC so RelayMessage accepts it.
						DateTime time = DateTime.ParseExact(tr.RequestData[2], "yyyy/MM/dd HH:mm:ss.FFF", CultureInfo.InvariantCulture);
						time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
						string[] body = tr.RequestData[3].Split(SEPARATER_NEW, StringSplitOptions.None);
						string[] data = tr.RequestData[4].Split(SEPARATER_NEW, StringSplitOptions.None);
						RelayMessage(session, akey, number, time, body, data);
					}
				} break;

			// Each line is parsed with the sender's protocol version, which decides whether its
			// timestamp is read as UTC or local.
			case "ADVERTISE":
				Interlocked.Increment(ref perf_recv_advertise);
				foreach (string item in tr.RequestData) {
					maintainer.RegisterNode(NodeInfo.Parse(item, session.ProtocolVersion));
				}
				break;

			case "INTRODUCE":
				Interlocked.Increment(ref perf_recv_introduce);
				AdvertiseNodeInfo(session);
				break;

			// Entries that NetUtility.GetEndPoint returns as null are dropped rather than failing
			// the whole list.
			case "ENTRYPOINT":
				Interlocked.Increment(ref perf_recv_entrypoint);
				session.EntryPointList = (
						from e in tr.RequestData
						select NetUtility.GetEndPoint(e, false)
					)
					.Where(e => (e != null))
					.ToArray();
				break;

			case "FEEDBACK": {
					Interlocked.Increment(ref perf_recv_feedback);
					IPEndPoint entrypoint = NetUtility.GetEndPoint(tr.RequestData[0], false);
					// Only passive sessions trust the endpoint the peer saw us at, and only a
					// non-null parse is registered.
					if (session.Passive && entrypoint != null) {
						this.RegisterEntrypoint(entrypoint);
					}
				} break;

			case "SUBSCRIBE": {
					ArticleKey[] subscriptions = tr.RequestData.Select(url => ArticleKey.Parse(url)).ToArray();
					conductor.UpdateSubscriptions(session, subscriptions);
				} break;

			case "CONFIGURE":
				break;

			// Directive handlers get the first chance. When the delegate returns true the command
			// counts as handled and is neither counted nor logged. With several handlers attached,
			// only the last one's return value decides.
			default: {
					if (directive != null && directive(session, tr.Command, tr.RequestData))
						break;
					Interlocked.Increment(ref perf_recv_other);
					Console.Error.WriteLine("Unknown command: {0}", tr.Command);
				} break;
			}
		}



		/// <summary>
		/// Newer peers take ArticleKey.ToString directly. For older peers the URL path must split
		/// into exactly three parts with an empty first part: "/board/123" gives ["", "board",
		/// "123"] and becomes "board/123.dat". Any other shape throws FormatException.
		/// </summary>
		internal static string ConvertToLocationId(PeerSession session, ArticleKey articleKey) {
			if (session.ProtocolVersion >= Protocol.VersionToUseLocationId) {
				return articleKey.ToString();
			}
			string[] local = articleKey.PermanentUrl.AbsolutePath.Split('/');
			if (local.Length != 3) throw new FormatException();	// []/MIDDLE/[]
			if (local[0].Length > 0) throw new FormatException();
			return string.Format("{0}/{1}.dat", local[1], local[2]);
		}
		/// <summary>
		/// Reverse of ConvertToLocationId for older peers: "board/123.dat" loses ".dat" and is
		/// parsed as a URL under a fixed http host.
		/// </summary>
		internal static ArticleKey ConvertToArticleKey(PeerSession session, string receivedLocation) {
			if (session.ProtocolVersion >= Protocol.VersionToUseLocationId) {
				return ArticleKey.Parse(receivedLocation);
			}
			if (receivedLocation.EndsWith(".dat")) {
				receivedLocation = receivedLocation.Substring(0, receivedLocation.Length - 4);
			}
			return ArticleKey.Parse(string.Format("http://2ch.net/{0}", receivedLocation));
		}

		/// <summary>
		/// Adds the receive counters, then one entry per session numbered from 1 in snapshot order,
		/// marked "P" for a passive connection and "A" otherwise. Entry points are listed next,
		/// then the maintainer and listener add their own keys.
		/// </summary>
		public void ReportStatus(Dictionary<string, string> dict) {
			dict["p2p:recv:who"] = this.perf_recv_who.ToString();
			dict["p2p:recv:bye"] = this.perf_recv_bye.ToString();
			dict["p2p:recv:broadcast"] = this.perf_recv_broadcast.ToString();
			dict["p2p:recv:advertise"] = this.perf_recv_advertise.ToString();
			dict["p2p:recv:introduce"] = this.perf_recv_introduce.ToString();
			dict["p2p:recv:entrypoint"] = this.perf_recv_entrypoint.ToString();
			dict["p2p:recv:feedback"] = this.perf_recv_feedback.ToString();
			dict["p2p:recv:other"] = this.perf_recv_other.ToString();

			int index = 1;
			foreach (PeerSession session in sessionlist.ToArrayLocked()) {
				dict["p2p:node#" + (index++)] = string.Concat(
					session.ToString(),
					" ", session.ProtocolVersion, "/", session.ProgramVersion,
					" (", (session.PassiveConnection ? "P" : "A"), ")"
					);
			}

			index = 1;
			foreach (IPEndPoint ep in entrypointlist.ToArrayLocked()) {
				dict["p2p:ep#" + (index++)] = NetUtility.Serialize(ep);
			}

			maintainer.ReportStatus(dict);
			if (listener != null) listener.ReportStatus(dict);
		}

		internal PeerSession[] GetSessionList() {
			return sessionlist.ToArrayLocked();
		}












		internal void FirePacketIncoming(PeerSession session, int tid, string command, string[] lines) {
			if (OnPacketIncoming != null)
				OnPacketIncoming(session, tid, command, lines);
		}
		internal void FirePacketOutgoing(PeerSession session, int tid, string command, string[] lines) {
			if (OnPacketOutgoing != null)
				OnPacketOutgoing(session, tid, command, lines);
		}

		public event ReceiveHandler OnReceiveComment;
		/// <summary>
		/// Explicit accessors store handlers in the directive field, which Respond's default branch
		/// invokes and whose return value it checks.
		/// </summary>
		public event DirectiveHandler OnReceiveDirective { add { directive += value; } remove { directive -= value; } }

		public event SessionHandler OnEstablishingSession;
		public event SessionHandler OnDidEstablishSession;
		public event SessionHandler OnDisconnectedSession;
		public event SessionHandler OnShutdownSession;

		public event PacketFilter OnPacketIncoming;
		public event PacketFilter OnPacketOutgoing;

		public event ServerErrorHandler OnServerError;
		public event NetworkErrorHandler OnPeerNotFound;
		public event ProtocolErrorHandler OnDetectNewProtocol;
		public event HandshakeErrorHandler OnHandshakeFailed;
		public event HandshakeCompleteHandler OnHandshakeCompleted;
		DirectiveHandler directive;

		public delegate void ReceiveHandler(object source, ArticleKey articleKey, Comment comment);

		public delegate void ServerErrorHandler(Uri url, Exception ex);
		public delegate void NetworkErrorHandler(string category);
		public delegate void ProtocolErrorHandler(Version protocolVersion);
		public delegate void HandshakeErrorHandler(IPEndPoint remote, HandshakePhase phase, string message);
		public delegate void HandshakeCompleteHandler(IPEndPoint remote, Version prot, Version prog);

		int perf_recv_who;
		int perf_recv_bye;
		int perf_recv_broadcast;
		int perf_recv_advertise;
		int perf_recv_introduce;
		int perf_recv_entrypoint;
		int perf_recv_feedback;
		int perf_recv_other;


		/// <summary>
		/// Splits newline-joined BROADCAST body and data fields back into lines.
		/// </summary>
		static readonly string[] SEPARATER_NEW = { Environment.NewLine };
		static readonly string[] SEPARATER_OLD = { Environment.NewLine, "<ixrodor:br/>" };




		public ISession[] GetSessions() {
			return this.GetSessionList();
		}

		/// <summary>
		/// Dials a peer on this machine's loopback address through the maintainer.
		/// </summary>
		public void ConnectPeer(int port) {
			this.maintainer.ConnectPeer(IPAddress.Loopback, port);
		}
	}

	/// <summary>
	/// Equality and hashing use only the endpoint, so UpdatedTime and Failed do not affect Distinct
	/// or lookups. CompareTo is negated, which makes sorting put the most recently updated node
	/// first.
	/// </summary>
	class NodeInfo : IComparable<NodeInfo> {
		public readonly IPEndPoint EndPoint;
		public DateTime UpdatedTime;
		public bool Failed;
		/// <summary>
		/// Demands a UTC time; the other constructor stamps the current UTC time instead.
		/// </summary>
		public NodeInfo(IPEndPoint endpoint, DateTime time) {
			if (time.Kind != DateTimeKind.Utc)
				throw new ArgumentException();
			EndPoint = endpoint;
			UpdatedTime = time;
		}
		public NodeInfo(IPEndPoint endpoint) {
			EndPoint = endpoint;
			UpdatedTime = Chronos.UtcNow;
		}
		public override bool Equals(object obj) {
			return this.EndPoint.Equals(((NodeInfo)obj).EndPoint);
		}
		public override int GetHashCode() {
			return this.EndPoint.GetHashCode();
		}
		/// <summary>
		/// Always renders local time, unlike Serialize, which chooses by the peer's protocol.
		/// </summary>
		public override string ToString() {
			return NetUtility.Serialize(this.EndPoint) + "%" + Utility.Serialize(this.UpdatedTime.ToLocalTime());
		}
		public string Serialize(PeerSession session) {
			DateTime time = UpdatedTime;
			if (session.ProtocolVersion < Protocol.VersionToUseUtc) {
				time = time.ToLocalTime();
			}
			return NetUtility.Serialize(this.EndPoint) + "%" + Utility.Serialize(time);
		}
		public int CompareTo(NodeInfo other) {
			return -this.UpdatedTime.CompareTo(other.UpdatedTime);
		}

		/// <summary>
		/// Splits at the last '%' into endpoint and time; text without '%' gets the current time.
		/// From peers at or above VersionToUseUtc the time is taken as UTC, while older peers'
		/// times are treated as local and converted to UTC.
		/// </summary>
		public static NodeInfo Parse(string text, Version protocolVersion) {
			int timep = text.LastIndexOf('%');
			if (timep < 0) {
				return new NodeInfo(NetUtility.GetEndPoint(text, false), Chronos.UtcNow);
			}
			DateTime peerTime = Utility.GetDateTime(text.Substring(timep + 1));
			if (protocolVersion >= Protocol.VersionToUseUtc) {
				peerTime = DateTime.SpecifyKind(peerTime, DateTimeKind.Utc);
			} else {
				peerTime = DateTime.SpecifyKind(peerTime, DateTimeKind.Local).ToUniversalTime();
			}
			return new NodeInfo(NetUtility.GetEndPoint(text.Substring(0, timep), false), peerTime);
		}


	}
}
