/*
 * These tests run two PeerManagers for the same board in one process over loopback. SetUp picks a
 * free port, starts one manager listening there, connects the other and waits until each side has
 * one session. TearDown shuts both down, waits for shutdown and disposes them. The tests check
 * handshake rules, NOTIFY messages and their counters in ReportStatus, comment broadcast and
 * subscription relay, node ordering, directives handled by Program.TakeDirective, and how sessions
 * end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ixrodor.Providers;
using Ixrodor.Providers.P2P;
using NUnit.Framework;

namespace Ixrodor.Tests {
	public class P2PTests {
		const string ThreadUrl = "http://live.jikkyo.org/test/read.cgi/tv/1700002000/";
		PeerManager listening, connecting;
		int port;

		static int FreePort() {
			// Binding to port 0 lets the system choose a free port. The port is read and released
			// before the listening manager binds it.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int free = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return free;
		}

		static PeerManager Create(int port) {
			BoardDesc board;
			ArticleDesc? article;
			// Each manager gets its own new Guid and the board key from the shared thread URL.
			// Port 0 means it does not listen on a fixed port.
			return new PeerManager(Guid.NewGuid(), ProviderTests.Parse(ThreadUrl, out board, out article), board.Key, port);
		}

		[SetUp]
		public void Connect() {
			port = FreePort();
			listening = Create(port);
			listening.StartToListen();
			connecting = Create(0);
			connecting.ConnectPeer(port);
			// A sum of 2 means one session on each side, the handshake having completed.
			Assert.That(() => listening.GetSessions().Length + connecting.GetSessions().Length, Is.EqualTo(2).After(5000, 50));
		}

		[TearDown]
		public void Stop() {
			foreach (PeerManager manager in new[] { listening, connecting }) {
				manager.ShutdownAsync();
				manager.WaitForShutdown();
				manager.Dispose();
			}
		}

		static PeerSession Session(PeerManager manager) {
			// Single() throws unless the manager has exactly one session.
			return (PeerSession)manager.GetSessions().Single();
		}

		[Test]
		public void ListeningSideIsPassiveAndAWrongMajorVersionIsRefused() {
			// The side that accepted the connection is passive, and the side that dialed is not.
			Assert.IsTrue(listening.GetSessions()[0].Passive);
			Assert.IsFalse(connecting.GetSessions()[0].Passive);
			var failed = new List<HandshakePhase>();
			listening.OnHandshakeFailed += (remote, phase, message) => { lock (failed) failed.Add(phase); };
			PeerManager stranger = Create(0);
			Version current = Protocol.CurrentVersion;
			// CurrentVersion is static and shared by every manager in the process. It is raised to
			// major version 2 only around this connect and restored in finally so later tests see
			// the real value.
			Protocol.CurrentVersion = new Version(2, 0);
			try {
				stranger.ConnectPeer(port);
			} finally {
				Protocol.CurrentVersion = current;
			}
			// The listener reports failure at the version-exchange phase, the stranger has no
			// session, and the listener keeps only its original one.
			Assert.That(() => failed.ToArray(), Does.Contain(HandshakePhase.ExchangeProtocolVersion).After(3000, 50));
			Assert.IsEmpty(stranger.GetSessions());
			Assert.AreEqual(1, listening.GetSessions().Length);
			stranger.Dispose();
		}

		[Test]
		public void AnUnreadableFeedbackLeavesNewSessionsPossible() {
			// "no-port" is not endpoint text, so the feedback cannot be read.
			Session(connecting).SendNotify("FEEDBACK", "no-port");
			Assert.That(() => {
				var status = new Dictionary<string, string>();
				listening.ReportStatus(status);
				// The listener's feedback counter must reach "2" after this message.
				return status["p2p:recv:feedback"];
			}, Is.EqualTo("2").After(3000, 50));
			// A new peer still connects afterwards, bringing the listener to two sessions.
			PeerManager another = Create(0);
			another.ConnectPeer(port);
			Assert.That(() => listening.GetSessions().Length, Is.EqualTo(2).After(5000, 50));
			another.ShutdownAsync();
			another.WaitForShutdown();
			another.Dispose();
		}

		[Test]
		public void NodesSortNewestFirstAndEqualTimesCompareEqual() {
			var time = new DateTime(2026, 12, 24, 1, 2, 3, DateTimeKind.Utc);
			NodeInfo older = new NodeInfo(new IPEndPoint(IPAddress.Loopback, 1), time), newer = new NodeInfo(new IPEndPoint(IPAddress.Loopback, 2), time.AddSeconds(1));
			// CompareTo orders newer nodes first. Newer against older is negative, a node against
			// itself is zero, and older against newer is positive.
			Assert.AreEqual(new[] { -1, 0, 1 }, new[] { newer.CompareTo(older), older.CompareTo(older), older.CompareTo(newer) }.Select(Math.Sign).ToArray());
		}

		[Test]
		public void BroadcastReachesTheOtherCopyAsARelayedComment() {
			var received = new List<Comment>();
			connecting.OnReceiveComment += (source, key, comment) => { lock (received) received.Add(comment); };
			// The time has 250 ms and UTC kind, and both are checked after the trip.
			var time = new DateTime(2026, 12, 24, 1, 2, 3, 250, DateTimeKind.Utc);
			var sent = new Comment(7, time, new[] { "one", "two <b>&" }, new[] { "name", "", "attr" }, CommentType.Normal);
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// Broadcasting under a culture that uses comma decimals checks that the wire format
			// does not depend on the current culture.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			listening.Broadcast(null, ArticleKey.Parse("http://jikkyo.org/tv/1700002000"), sent);
			Thread.CurrentThread.CurrentCulture = culture;
			Assert.That(() => received.Count, Is.EqualTo(1).After(3000, 50));
			Comment got = received[0];
			Assert.AreEqual(new object[] { 7, time, DateTimeKind.Utc }, new object[] { got.Number, got.Time, got.Time.Kind });
			// The body, which includes markup characters, and the data fields, which include an
			// empty one, must arrive unchanged.
			Assert.AreEqual(sent.Body, got.Body);
			Assert.AreEqual(sent.Data, got.Data);
			// The receiving side marks the comment with the Relay flag.
			Assert.IsTrue((got.Type & CommentType.Relay) != 0);
		}

		[Test]
		public void DirectivesNodesAndEntryPointsAreExchanged() {
			// WHO is left out: its answer names the entry assembly, which a test host has not.
			var directives = new List<string>();
			// The handler returns true to report the directive as taken.
			listening.OnReceiveDirective += (session, command, args) => { lock (directives) directives.Add(command + ":" + string.Join(",", args)); return true; };
			Session(connecting).SendNotify("HELLO", "x");
			Assert.That(() => directives.ToArray(), Does.Contain("HELLO:x").After(3000, 50));

			var status = new Dictionary<string, string>();
			listening.ReportStatus(status);
			// The listener's first reported endpoint is loopback with the port it listens on.
			Assert.AreEqual("127.0.0.1:" + port, status["p2p:ep#1"]);
			connecting.StartToCollaborate();
			Assert.That(() => {
				var report = new Dictionary<string, string>();
				connecting.ReportStatus(report);
				// After StartToCollaborate, the connecting side's first cache entry begins with
				// the listener's endpoint followed by a percent sign.
				return report.ContainsKey("p2p:cache#1") && report["p2p:cache#1"].StartsWith("127.0.0.1:" + port + "%");
			}, Is.True.After(5000, 100));
		}

		[Test]
		public void SubscribedThreadIsCrawledAndRelayedByTheListeningCopy() {
			ProviderTests.Thread(ThreadUrl);
			var received = new List<Comment>();
			connecting.OnReceiveComment += (source, key, comment) => { lock (received) received.Add(comment); };
			// Subscribing to the thread must bring comment 1, with its log body, from the
			// listening side.
			connecting.Subscribe(new[] { ProviderTests.Thread(ThreadUrl).Key });
			Assert.That(() => received.Select(c => c.Number).ToArray(), Does.Contain(1).After(5000, 50));
			Assert.AreEqual(new[] { "実況開始" }, received.First(c => c.Number == 1).Body);
		}

		[Test]
		public void BoostFromTheListeningCopySetsTheReadInterval() {
			BoardDesc board;
			ArticleDesc? article;
			Service service = ProviderTests.Parse(ThreadUrl, out board, out article);
			using (var manager = ThreadManager.CreateForArticle(new Board(service, board))) {
				PeerManager joining = Create(0);
				// Directives the new peer receives are applied to the manager through
				// Program.TakeDirective.
				joining.OnReceiveDirective += (session, command, args) => Program.TakeDirective(manager, command, args);
				joining.ConnectPeer(port);
				// The boost sent on connect sets the manager's read interval to 60 seconds.
				Assert.That(() => manager.Duration, Is.EqualTo(TimeSpan.FromSeconds(60)).After(3000, 50));
				// TakeDirective returns false for a command it does not handle, such as HELLO.
				Assert.IsFalse(Program.TakeDirective(manager, "HELLO", new[] { "x" }));
				var status = new Dictionary<string, string>();
				joining.ReportStatus(status);
				// The boost was counted as a known message, so the counter for other messages
				// stays at zero.
				Assert.AreEqual("0", status["p2p:recv:other"]);
				joining.ShutdownAsync();
				joining.WaitForShutdown();
				joining.Dispose();
			}
		}

		[Test]
		public void ByeEndsTheSessionOnBothSides() {
			var ended = new List<ISession>();
			connecting.OnDisconnectedSession += session => { lock (ended) ended.Add(session); };
			// Shutting the listener down empties its sessions at once. The connecting side then
			// loses its session, raises one disconnect event and counts one BYE.
			listening.ShutdownAsync();
			listening.WaitForShutdown();
			Assert.IsEmpty(listening.GetSessions());
			Assert.That(() => connecting.GetSessions().Length, Is.EqualTo(0).After(5000, 50));
			Assert.AreEqual(1, ended.Count);
			var status = new Dictionary<string, string>();
			connecting.ReportStatus(status);
			Assert.AreEqual("1", status["p2p:recv:bye"]);
		}
	}
}
