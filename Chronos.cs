/*
 * The program's clock and the source of its threads and wait handles. Ixrodor.Chronos is what the
 * code calls; the namespace Chronos holds the system clock behind it.
 */
using System;
using System.Threading;

namespace Chronos {
	public static class SystemClock {
		public static DateTime UtcNow {
			get { return DateTime.UtcNow; }
		}
	}
}

namespace Ixrodor {
	public static class Chronos {
		public static DateTime UtcNow {
			get { return global::Chronos.SystemClock.UtcNow; }
		}

		public static DateTime Now {
			get { return UtcNow.ToLocalTime(); }
		}

		public static void Sleep(int milliseconds) {
			Thread.Sleep(milliseconds);
		}

		public static void Sleep(TimeSpan duration) {
			Thread.Sleep(duration);
		}

		public static Thread CreateThread(ThreadStart start) {
			return new Thread(start) { IsBackground = true };
		}

		public static EventWaitHandle CreateAutoResetEvent(bool initialState) {
			return new AutoResetEvent(initialState);
		}

		public static EventWaitHandle CreateManualResetEvent(bool initialState) {
			return new ManualResetEvent(initialState);
		}
	}
}
