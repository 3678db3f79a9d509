/*
 * Stand-in for the renderer that the overlay draws with (Ixrodor.Gfx and Ixrodor.Visualite), over
 * System.Drawing: a canvas is a premultiplied-alpha bitmap, a surface draws on it, and a
 * visualet clears it to transparent and paints its children.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Ixrodor.Gfx;

namespace Ixrodor.Gfx {
	public class Canvas : IDisposable {
		internal readonly Bitmap Bitmap;

		internal Canvas(int width, int height) {
			Bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
		}

		public System.Drawing.Size Size {
			get { return Bitmap.Size; }
		}

		public Surface CreateSurface() {
			return new Surface(this);
		}

		public void Dispose() {
			lock (Bitmap) Bitmap.Dispose();
		}
	}

	public class Surface : IDisposable {
		internal readonly Canvas Canvas;

		internal Surface(Canvas canvas) {
			Canvas = canvas;
		}

		public Context BeginDraw() {
			return new Context(Canvas.Bitmap);
		}

		/// <summary>The bitmap belongs to the canvas, which disposes it.</summary>
		public void Dispose() {
		}
	}

	/// <summary>One drawing pass on a surface; its device context stands for the bitmap.</summary>
	public class Context : IDisposable {
		readonly Bitmap bitmap;
		IntPtr dc;

		internal Context(Bitmap bitmap) {
			this.bitmap = bitmap;
		}

		public IntPtr GetDC() {
			if (dc == IntPtr.Zero) dc = Ixrodor.Win32.Gdi32.Select(bitmap);
			return dc;
		}

		public void ReleaseDC() {
			Ixrodor.Win32.Gdi32.DeleteDC(dc);
			dc = IntPtr.Zero;
		}

		public void Dispose() {
			if (dc != IntPtr.Zero) ReleaseDC();
		}
	}
}

namespace Ixrodor.Visualite {
	public class Device : IDisposable {
		public bool Disposed { get; private set; }

		public Canvas CreateCanvas(int width, int height) {
			return new Canvas(width, height);
		}

		public virtual void Dispose() {
			Disposed = true;
		}
	}

	/// <summary>
	/// A drawn element with children; children added from any thread join at the next frame.
	/// </summary>
	public class Visualet : IDisposable {
		const int HTTRANSPARENT = -1, HTCLIENT = 1;
		readonly List<Visualet> children = new List<Visualet>(), pending = new List<Visualet>();
		protected System.Drawing.Size size;

		public void Add(Visualet child) {
			lock (pending) pending.Add(child);
		}

		public virtual void Bind(Device device, Canvas canvas, Surface surface) {
			foreach (Visualet child in children) child.Bind(device, canvas, surface);
		}

		public virtual void SizeTo(int width, int height) {
			size = new System.Drawing.Size(width, height);
		}

		public virtual void AcceptNewChildren(Device device, Canvas canvas, Surface surface) {
			Visualet[] added = pending.FlushLocked();
			foreach (Visualet child in added) child.Bind(device, canvas, surface);
			children.AddRange(added);
			foreach (Visualet child in children) child.AcceptNewChildren(device, canvas, surface);
		}

		public virtual void Paint(Device device, Canvas canvas, Surface surface, PointF offset, System.Drawing.Point cursor, long time, bool alpha) {
			lock (canvas.Bitmap) {
				using (Graphics g = Graphics.FromImage(canvas.Bitmap)) {
					g.SetClip(new RectangleF(offset, size));
					g.Clear(Color.Transparent);
				}
			}
			foreach (Visualet child in children) child.Paint(device, canvas, surface, offset, cursor, time, alpha);
		}

		/// <summary>Only the area of a child takes the mouse; the rest lets it through.</summary>
		public virtual int QueryInteractionTypeAt(int x, int y) {
			foreach (Visualet child in children) {
				if (child.QueryInteractionTypeAt(x, y) != HTTRANSPARENT || new Rectangle(System.Drawing.Point.Empty, child.size).Contains(x, y)) return HTCLIENT;
			}
			return HTTRANSPARENT;
		}

		public virtual bool ProcessMouseMessage(Form form, int x, int y, ref Message m) {
			return false;
		}

		public virtual void Dispose() {
			foreach (Visualet child in children) child.Dispose();
		}
	}
}
