/*
 * Worker thread bases. A producer's thread retrieves packets and dispatches each until it gets
 * none or shutdown is requested. A consumer's thread takes queued tasks in order; once shutdown
 * is requested it finishes the queue, runs ShutdownProcessing and FinishProcessing, and every
 * task that arrives after that goes to ProcessMissedTask.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixrodor {
	public abstract class Producer<T> where T : class {
		readonly Thread thread;
		volatile bool shutdownRequested;

		protected Producer() {
			thread = Chronos.CreateThread(Run);
		}

		protected bool ShutdownRequested {
			get { return shutdownRequested; }
		}

		protected abstract string GetThreadName();
		protected abstract T RetrievePacket();
		protected abstract void DispatchPacket(T packet);

		protected virtual bool BeginProcessing() {
			return true;
		}

		/// <summary>
		/// True goes on retrieving; the default logs the error and stops.
		/// </summary>
		protected virtual bool ProcessProducerException(Exception ex) {
			Console.WriteLine("{0}: {1}", GetThreadName(), ex);
			return false;
		}

		protected virtual void RequestShutdown() {
		}

		/// <summary>
		/// Called by the producer's own thread once it has stopped taking input.
		/// </summary>
		protected void ConfirmShutdown() {
			shutdownRequested = true;
		}

		public void Start() {
			thread.Start();
		}

		public void ShutdownAsync() {
			shutdownRequested = true;
			RequestShutdown();
		}

		public bool Join(TimeSpan timeout) {
			return thread == Thread.CurrentThread || !thread.IsAlive || thread.Join(timeout);
		}

		void Run() {
			Thread.CurrentThread.Name = GetThreadName();
			try {
				if (!BeginProcessing()) return;
			} catch (Exception ex) {
				ProcessProducerException(ex);
				return;
			}
			while (!shutdownRequested) {
				try {
					T packet = RetrievePacket();
					if (packet == null) break;
					DispatchPacket(packet);
				} catch (Exception ex) {
					if (!ProcessProducerException(ex)) break;
				}
			}
		}
	}

	public abstract class Consumer<T> where T : class {
		readonly Queue<T> queue = new Queue<T>();
		readonly AutoResetEvent signal = new AutoResetEvent(false);
		readonly Thread thread;
		bool shutdownRequested;

		protected Consumer() {
			thread = Chronos.CreateThread(Run);
		}

		protected abstract void ProcessTask(T task);

		protected virtual string GetThreadName() {
			return GetType().Name;
		}

		protected virtual bool BeginProcessing() {
			return true;
		}

		/// <summary>
		/// False drops the task before it is queued.
		/// </summary>
		protected virtual bool FilterTask(T task) {
			return true;
		}

		/// <summary>
		/// True goes on with the next task; the default logs the error and goes on.
		/// </summary>
		protected virtual bool ProcessConsumerException(T task, Exception ex) {
			Console.WriteLine("{0}: {1}", GetThreadName(), ex);
			return true;
		}

		protected virtual void ShutdownProcessing() {
		}

		protected virtual void FinishProcessing() {
		}

		protected virtual void ProcessMissedTask(T task) {
		}

		public void Start() {
			thread.Start();
		}

		public void ProcessAsync(T task) {
			if (!FilterTask(task)) return;
			lock (queue) {
				if (!shutdownRequested) {
					queue.Enqueue(task);
					signal.Set();
					return;
				}
			}
			ProcessMissedTask(task);
		}

		/// <summary>
		/// Tasks already queued are still processed; later ones are missed.
		/// </summary>
		public void ShutdownAsync() {
			lock (queue) {
				if (shutdownRequested) return;
				shutdownRequested = true;
				signal.Set();
			}
		}

		void Run() {
			Thread.CurrentThread.Name = GetThreadName();
			bool failed = false;
			try {
				failed = !BeginProcessing();
				while (!failed) {
					T task = null;
					lock (queue) {
						if (queue.Count > 0) task = queue.Dequeue();
						else if (shutdownRequested) break;
					}
					if (task == null) {
						signal.WaitOne();
						continue;
					}
					try {
						ProcessTask(task);
					} catch (Exception ex) {
						failed = !ProcessConsumerException(task, ex);
					}
				}
				if (!failed) ShutdownProcessing();
			} catch (Exception ex) {
				Console.WriteLine("{0}: {1}", GetThreadName(), ex.Message);
			} finally {
				T[] missed;
				lock (queue) {
					shutdownRequested = true;
					missed = queue.ToArray();
					queue.Clear();
				}
				foreach (T task in missed) ProcessMissedTask(task);
				FinishProcessing();
			}
		}
	}
}
