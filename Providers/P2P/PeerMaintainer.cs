/*
 * The outgoing side: the maintainer keeps a cache of known nodes and connects to them while it has
 * fewer active sessions than it wants, and the advertiser from time to time asks every session
 * for its nodes (INTRODUCE) and tells it ours (ADVERTISE).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixrodor.Providers.P2P {
	internal class PeerMaintainer {
		/// <summary>
		/// Only sessions we opened, not passive ones, count toward this target.
		/// </summary>
		const int WantedSessions = 3;
		/// <summary>
		/// Upper bound on the cache; when a registration exceeds it, the entry with the oldest
		/// UpdatedTime is dropped, and that can be the node just added.
		/// </summary>
		const int CachedNodes = 20;
		readonly PeerManager manager;
		readonly List<NodeInfo> nodes = new List<NodeInfo>();
		readonly Thread thread;
		readonly EventWaitHandle signal = Chronos.CreateAutoResetEvent(false);
		volatile bool shutdown;
		int connected, failed;

		public PeerMaintainer(PeerManager manager) {
			this.manager = manager;
			this.thread = Chronos.CreateThread(DoMaintain);
		}

		public event ConnectionHandler OnEstablished;

		/// <summary>
		/// Nodes without an endpoint are ignored. A node already cached, as judged by NodeInfo's
		/// equality, is replaced only by a newer one. The signal wakes the maintain loop, so a new
		/// node is tried without waiting out the five seconds.
		/// </summary>
		public void RegisterNode(NodeInfo node) {
			if (node == null || node.EndPoint == null) return;
			lock (nodes) {
				int i = nodes.IndexOf(node);
				if (i < 0) nodes.Add(node);
				else if (nodes[i].UpdatedTime < node.UpdatedTime) nodes[i] = node;
				if (nodes.Count > CachedNodes) nodes.Remove(nodes.OrderBy(n => n.UpdatedTime).First());
			}
			signal.Set();
		}

		/// <summary>The known nodes that have not failed, the most recently seen first.</summary>
		public NodeInfo[] GetCachedNodeInfo() {
			lock (nodes) {
				// Failed entries stay in the cache but are left out here, so the maintain loop
				// does not pick them.
				return nodes.Where(n => !n.Failed).OrderByDescending(n => n.UpdatedTime).ToArray();
			}
		}

		/// <summary>
		/// A failure to connect is reported as the protocol-version phase, since no handshake line
		/// was exchanged; Handshake.Run closes the client itself when it fails.
		/// </summary>
		public bool ConnectPeer(IPAddress address, int port) {
			var client = new TcpClient(address.AddressFamily);
			try {
				client.Connect(address, port);
			} catch (SocketException ex) {
				manager.FireHandshakeFailed(new IPEndPoint(address, port), HandshakePhase.ExchangeProtocolVersion, ex.Message);
				client.Close();
				Interlocked.Increment(ref failed);
				return false;
			}
			bool ok = Handshake.Run(manager, client, false, (c, prot, prog, id) => {
				if (OnEstablished != null) OnEstablished(c, prot, prog, id);
			});
			if (ok) Interlocked.Increment(ref connected);
			else Interlocked.Increment(ref failed);
			return ok;
		}

		public void Start() {
			thread.Start();
		}

		public void ShutdownAsync() {
			shutdown = true;
			signal.Set();
		}

		void DoMaintain() {
			Thread.CurrentThread.Name = "P2P:MAINTAIN";
			while (!shutdown) {
				PeerSession[] sessions = manager.GetSessionList();
				// At most one connection is attempted per round, so reaching three sessions from
				// zero takes at least three rounds.
				if (sessions.Count(s => !s.Passive) < WantedSessions) {
					// Takes the most recently seen node that is not already the remote end of any
					// session.
					NodeInfo node = GetCachedNodeInfo().FirstOrDefault(n => !sessions.Any(s => s.RemoteEndPoint.Equals(n.EndPoint)));
					if (node != null) {
						// The result marks the node, so a node that fails is skipped by later
						// rounds.
						node.Failed = !ConnectPeer(node.EndPoint.Address, node.EndPoint.Port);
					} else if (sessions.Length == 0) {
						manager.FirePeerNotFound(manager.Category);
					}
				}
				// Waits up to five seconds, or less if RegisterNode or ShutdownAsync sets the
				// signal.
				signal.WaitOne(TimeSpan.FromSeconds(5));
			}
		}

		public void ReportStatus(Dictionary<string, string> dict) {
			dict["p2p:maintainer:connected"] = connected.ToString();
			dict["p2p:maintainer:failed"] = failed.ToString();
			// Cache entries are numbered from 1 in the order GetCachedNodeInfo returns them,
			// freshest first.
			int index = 1;
			foreach (NodeInfo node in GetCachedNodeInfo()) {
				dict["p2p:cache#" + (index++)] = node.ToString();
			}
		}
	}

	internal class PeerAdvertiser {
		/// <summary>
		/// One second before the first round, then thirty seconds between rounds; the signal only
		/// cuts a wait short for shutdown.
		/// </summary>
		static readonly TimeSpan FirstRound = TimeSpan.FromSeconds(1), Interval = TimeSpan.FromSeconds(30);
		readonly PeerManager manager;
		readonly Thread thread;
		readonly EventWaitHandle signal = Chronos.CreateAutoResetEvent(false);
		volatile bool shutdown;

		public PeerAdvertiser(PeerManager manager) {
			this.manager = manager;
			this.thread = Chronos.CreateThread(DoAdvertise);
		}

		public void Start() {
			thread.Start();
		}

		public void ShutdownAsync() {
			shutdown = true;
			signal.Set();
		}

		void DoAdvertise() {
			Thread.CurrentThread.Name = "P2P:ADVERTISE";
			signal.WaitOne(FirstRound);
			while (!shutdown) {
				manager.ForEachSession(session => {
					// Each session is asked for its nodes and then sent ours, in that order.
					session.SendNotify("INTRODUCE");
					manager.AdvertiseNodeInfo(session);
					return true;
				});
				signal.WaitOne(Interval);
			}
		}
	}
}
