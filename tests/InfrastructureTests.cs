/*
 * These tests cover shared helpers: DisposableImpl teardown with Utility.JoinSafely, the
 * Consumer<T> task queue, endpoint text and reachability rules in NetUtility, and Utility's
 * date-time text. Worker and Recorder are minimal subclasses that record what the base classes
 * call, so the tests can check call counts, ordering and which tasks are missed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using NUnit.Framework;

namespace Ixrodor.Tests {
	public class InfrastructureTests {
		/// <summary>
		/// Worker's thread just waits on an auto-reset event, so it can end only when something
		/// sets that event.
		/// </summary>
		class Worker : DisposableImpl {
			public readonly EventWaitHandle Signal = Chronos.CreateAutoResetEvent(false);
			public readonly Thread Thread;
			public int Disposals;
			public Worker() {
				Thread = Chronos.CreateThread(() => Signal.WaitOne());
				Thread.Start();
			}
			/// <summary>
			/// Disposals counts calls to DisposeImpl. The test shows that a second Dispose does not
			/// reach it.
			/// </summary>
			protected override void DisposeImpl() {
				Disposals++;
				// JoinSafely is given the thread, its signal and the owner, and must end the
				// waiting thread.
				Utility.JoinSafely(Thread, Signal, this);
			}
		}

		[Test]
		public void JoinSafelyEndsTheWaitingThreadAndDisposeRunsOnce() {
			var worker = new Worker();
			worker.Dispose();
			worker.Dispose();
			Assert.IsFalse(worker.Thread.IsAlive);
			Assert.AreEqual(1, worker.Disposals);
			Assert.IsTrue(worker.Disposed);
			// After Dispose the signal handle itself is disposed, so waiting on it throws.
			Assert.Throws<ObjectDisposedException>(() => worker.Signal.WaitOne(0));
		}

		class Recorder : Consumer<string> {
			public readonly List<string> Done = new List<string>(), Missed = new List<string>();
			public readonly ManualResetEvent Gate = new ManualResetEvent(false), Finished = new ManualResetEvent(false);
			/// <summary>
			/// Rejects "drop", so that task is never processed.
			/// </summary>
			protected override bool FilterTask(string task) {
				return task != "drop";
			}
			protected override void ProcessTask(string task) {
				// Gate holds the consumer thread on its first task. All tasks, the shutdown
				// request and the late task are queued before anything is processed.
				Gate.WaitOne();
				Done.Add(task);
			}
			protected override void ProcessMissedTask(string task) {
				// Missed is locked because it may be written from a thread other than the test's.
				lock (Missed) Missed.Add(task);
			}
			protected override void ShutdownProcessing() {
				Done.Add("shutdown");
			}
			protected override void FinishProcessing() {
				Finished.Set();
			}
		}

		[Test]
		public void ConsumerProcessesQueuedTasksInOrderAndMissesLateOnes() {
			var consumer = new Recorder();
			consumer.Start();
			// Of these three, only "a" and "b" pass FilterTask.
			foreach (string task in new[] { "a", "drop", "b" }) consumer.ProcessAsync(task);
			consumer.ShutdownAsync();
			// Queued after ShutdownAsync, so it must go to ProcessMissedTask instead of
			// ProcessTask.
			consumer.ProcessAsync("late");
			consumer.Gate.Set();
			// FinishProcessing sets Finished, so this waits up to five seconds for the consumer to
			// end completely.
			Assert.IsTrue(consumer.Finished.WaitOne(5000));
			// Shutdown runs after the tasks queued before it, in queue order.
			Assert.AreEqual(new[] { "a", "b", "shutdown" }, consumer.Done);
			Assert.AreEqual(new[] { "late" }, consumer.Missed);
		}

		[Test]
		public void EndPointTextRoundTripsAndBadTextGivesNull() {
			// An IPv4 and an IPv6 endpoint must both survive Serialize followed by GetEndPoint.
			foreach (var ep in new[] { new IPEndPoint(IPAddress.Parse("192.168.1.2"), 8080), new IPEndPoint(IPAddress.IPv6Loopback, 1) }) {
				Assert.AreEqual(ep, NetUtility.GetEndPoint(NetUtility.Serialize(ep), false));
			}
			Assert.IsNull(NetUtility.GetEndPoint("no-port", false));
			// A port above 65535 and a host that cannot be resolved give null rather than
			// throwing.
			Assert.IsNull(NetUtility.GetEndPoint("1.2.3.4:99999", false));
			Assert.IsNull(NetUtility.GetEndPoint("host.invalid:80", false));
		}

		[Test]
		public void LoopbackReachesOnlyLoopbackAndPrivateNoPublic() {
			IPAddress loop = IPAddress.Loopback, priv = IPAddress.Parse("10.0.0.5"), pub = IPAddress.Parse("8.8.8.8");
			// Reachability depends on direction. Loopback reaches only loopback. A private address
			// reaches loopback but not a public one. A public address reaches a private one.
			Assert.IsTrue(NetUtility.AreConnectable(loop, loop));
			Assert.IsFalse(NetUtility.AreConnectable(loop, priv));
			Assert.IsTrue(NetUtility.AreConnectable(priv, loop));
			Assert.IsFalse(NetUtility.AreConnectable(priv, pub));
			Assert.IsTrue(NetUtility.AreConnectable(pub, priv));
		}

		[Test]
		public void DateTimeTextRoundTripsToTheMillisecond() {
			// Milliseconds are set, so a text form that kept only whole seconds would fail the
			// round trip.
			var time = new DateTime(2026, 12, 24, 1, 2, 3, 456);
			Assert.AreEqual(time, Utility.GetDateTime(Utility.Serialize(time)));
		}
	}
}
