/*
 * Base of every object that owns a thread, a handle or a connection: Dispose runs DisposeImpl
 * once, however often it is called.
 */
using System;
using System.Threading;

namespace Ixrodor {
	public abstract class DisposableImpl : IDisposable {
		int disposed;

		public bool Disposed {
			get { return disposed != 0; }
		}

		public void Dispose() {
			if (Interlocked.Exchange(ref disposed, 1) != 0) return;
			DisposeImpl();
			GC.SuppressFinalize(this);
		}

		protected abstract void DisposeImpl();
	}
}
