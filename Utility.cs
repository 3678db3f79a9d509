/*
 * Helpers shared by every part: disposing, stopping a worker thread, and taking items out of
 * collections that are guarded by locking the collection itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Ixrodor {
	public static class Utility {
		const string DateTimeFormat = "yyyy/MM/dd HH:mm:ss.FFF";

		public static void DisposeIfNotNull(IDisposable target) {
			if (target != null) target.Dispose();
		}

		/// <summary>
		/// Wakes the thread, waits for it to end, then closes the signal under the owner's lock,
		/// so a worker that still checks Disposed under that lock never sees a closed handle.
		/// </summary>
		public static void JoinSafely(Thread thread, EventWaitHandle signal, DisposableImpl owner) {
			signal.Set();
			if (thread.IsAlive && thread != Thread.CurrentThread) {
				thread.Join();
			}
			lock (owner) {
				signal.Close();
			}
		}

		public static T[] FlushLocked<T>(this List<T> list) {
			lock (list) {
				T[] items = list.ToArray();
				list.Clear();
				return items;
			}
		}

		public static KeyValuePair<K, V>[] FlushLocked<K, V>(this Dictionary<K, V> dict) {
			lock (dict) {
				KeyValuePair<K, V>[] items = dict.ToArray();
				dict.Clear();
				return items;
			}
		}

		public static T[] ToArrayLocked<T>(this List<T> list) {
			lock (list) {
				return list.ToArray();
			}
		}

		public static R[] ToArrayLocked<T, R>(this List<T> list, Func<T, R> selector) {
			lock (list) {
				return list.Select(selector).ToArray();
			}
		}

		public static bool RemoveLocked<T>(this List<T> list, T item) {
			lock (list) {
				return list.Remove(item);
			}
		}

		public static string Serialize(DateTime time) {
			return time.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
		}

		public static DateTime GetDateTime(string text) {
			return DateTime.ParseExact(text, DateTimeFormat, CultureInfo.InvariantCulture);
		}

		public static bool IsBlank(this string text) {
			return string.IsNullOrEmpty(text) || text.Trim().Length == 0;
		}
	}
}
