/*
 * Pools bitmaps between a producer and a consumer. Free bitmaps sit in one queue and time-stamped
 * finished frames in another. GetEmptyBuffer and GetBuffer each poll with Sleep(0) until an item
 * appears or the pool is disposed, in which case they return null. Bitmaps enter the pool only
 * through PushBuffer and ReturnBuffer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;

namespace Ixrodor.Overlay
{
	internal class FrameBufferCollection : DisposableImpl
	{
		private readonly Queue<Bitmap> dirtyqueue = new Queue<Bitmap>();
		private readonly Queue<Item> readyqueue = new Queue<Item>();
		private struct Item {
			public long time;
			public Bitmap surface;
			public Item(long time, Bitmap surface)
			{
				this.time = time;
				this.surface = surface;
			}
		}

		private int capacity = 3;

		public FrameBufferCollection()
		{
		}

		protected override void DisposeImpl()
		{
			Clear();
		}

		public int Capacity {
			get { return capacity; }
			set { capacity = value; }
		}

		public void Clear()
		{
			lock( dirtyqueue ) {
				// Takes dirtyqueue and then readyqueue; every other method holds only one lock at
				// a time, so this nesting cannot deadlock.
				lock( readyqueue ) {
					while( dirtyqueue.Count > 0 ) {
						dirtyqueue.Dequeue().Dispose();
					}
					while( readyqueue.Count > 0 ) {
						readyqueue.Dequeue().surface.Dispose();
					}
				}
			}
		}

		public Bitmap GetEmptyBuffer()
		{
			while( !Disposed ) {
				lock( dirtyqueue ) {
					if( dirtyqueue.Count > 0 ) {
						return dirtyqueue.Dequeue();
					}
				}
				Chronos.Sleep(0);
			}
			return null;
		}

		public void PushBuffer(Bitmap surface, long time)
		{
			lock( readyqueue ) {
				// Once the pool is disposed, a pushed bitmap is disposed here, as in ReturnBuffer.
				if( Disposed ) {
					surface.Dispose();
					return;
				}
				readyqueue.Enqueue(new Item(time, surface));
			}
		}

		public Bitmap GetBuffer(out long time)
		{
			int n = 0;
			Item item;
			while( !Disposed ) {
				lock( readyqueue ) {
					if( readyqueue.Count > 0 ) {
						if( n > 0 ) {
							// n counts the empty polls before a frame arrived and is logged as a
							// slip.
							Console.WriteLine("slip " + n);
						}
						item = readyqueue.Dequeue();
						time = item.time;
						return item.surface;
					}
				}
				n++;
				Chronos.Sleep(0);
			}
			time = 0;
			return null;
		}

		public void ReturnBuffer(Bitmap surface)
		{
			lock( dirtyqueue ) {
				// Once the pool is disposed, a returned bitmap is disposed here instead of being
				// pooled.
				if( Disposed ) {
					surface.Dispose();
					return;
				}
				dirtyqueue.Enqueue(surface);
			}
		}
	}
}
