/*
 * Keeps an overlay form glued to the window underneath it. When the form is shown or a user resize
 * ends, AttachGroundWindow runs on the UI thread, picks the window the form sits on, and records
 * the form's margins as fractions of that window's size. A background worker then polls. While
 * attached, it re-places the form from those fractions whenever the window's rectangle changes,
 * and detaches if IsIconic reports the window or a call throws. Otherwise it only re-asserts
 * topmost order. Polling does nothing until Enabled is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

using Ixrodor.Win32;
using Ixrodor.Visualite;
using Ixrodor.Gfx;

namespace Ixrodor.Overlay
{
	public delegate void WindowAttachHandler(OverlayTracker tracker);

	public sealed class OverlayTracker : DisposableImpl
	{
		private readonly Form form;
		private readonly Thread worker;
		/// <summary>
		/// Public field, false by default; UpdateWindowLocation returns at once while it is false.
		/// </summary>
		public bool Enabled;

		private IntPtr wndSelf = IntPtr.Zero;
		private IntPtr wndDesktop = IntPtr.Zero;
		private IntPtr wndAttached = IntPtr.Zero;
		private Rectangle rectAttached = Rectangle.Empty;
		private RelativeRectange relative;

		private WindowAttachHandler OnAttached;

		public event WindowAttachHandler Attached {
			add { OnAttached += value; }
			remove { OnAttached -= value; }
		}

		public OverlayTracker(Form form)
		{
			this.form = form;
			// The polling thread starts here, before the form is shown; wndSelf stays zero until
			// AttachGroundWindow has run.
			worker = new Thread(DoTrackWindow);
			this.form.Shown += new EventHandler(Form_Shown);
			this.form.ResizeEnd += new EventHandler(Form_ResizeEnd);
			worker.Start();
		}

		/// <summary>
		/// The worker loop ends once Disposed is set, and the join waits at most 500 ms for it.
		/// </summary>
		protected override void DisposeImpl()
		{
			worker.Join(TimeSpan.FromMilliseconds(500.0));
		}

		public bool NowTracking {
			get { return wndAttached != IntPtr.Zero; }
		}

		private void Form_ResizeEnd(object sender, EventArgs e)
		{
			AttachGroundWindow();
		}

		private void Form_Shown(object sender, EventArgs e)
		{
			AttachGroundWindow();
		}

		public void AttachGroundWindow()
		{
			wndSelf = form.Handle;
			Rectangle rectSelf = form.Bounds;
			IntPtr wndNext = IntPtr.Zero;
			Rectangle rectNext = Rectangle.Empty;
			// EnumWindows walks top-level windows from the top of the z-order down. The callback
			// stops at the first window, other than the form, that is visible, has a title and
			// overlaps the form; its rectangle stays in rectNext.
			User32.EnumWindows(delegate(IntPtr hwnd) {
				if( hwnd == wndSelf ) {
					return true;
				}
				if( !User32.IsWindowVisible(hwnd) ) {
					return true;
				}
				if( User32.GetWindowTextLength(hwnd) == 0 ) {
					return true;
				}
				rectNext = User32.GetWindowRect(hwnd);
				if( !rectNext.IntersectsWith(rectSelf) ) {
					return true;
				}
				wndNext = hwnd;
				return false;
			});
			// Cleared first so that every early return below leaves the tracker detached.
			wndAttached = IntPtr.Zero;
			if( wndNext == IntPtr.Zero ) {
				return;
			}
			// The candidate must fully contain the form and must be neither the desktop window nor
			// the window with the title checked below.
			if( !rectNext.Contains(rectSelf) ) {
				return;
			}
			if( wndNext == User32.GetDesktopWindow() ) {
				return;
			}
			if( User32.GetWindowText(wndNext) == "Program Manager" ) {
				return;
			}
			// Narrows the choice to the first visible descendant whose rectangle also contains the
			// form, so the overlay follows a child pane that covers it. If no child does, the
			// top-level window is kept.
			User32.EnumChildWindows(wndNext, delegate(IntPtr hwnd) {
				if( !User32.IsWindowVisible(hwnd) ) {
					return true;
				}
				Rectangle rcNext = User32.GetWindowRect(hwnd);
				if( !rcNext.Contains(rectSelf) ) {
					return true;
				}
				wndNext = hwnd;
				rectNext = rcNext;
				return false;
			});
			unchecked {
				try {
					// Margins from each edge in pixels. Example: a form at (110,120) sized 200x150
					// over a window at (100,100) sized 400x300 gives pl 10, pr 190, pt 20, pb 130,
					// stored as L 0.025, R 0.475, T 0.0667, B 0.4333.
					int pl = rectSelf.Left - rectNext.Left;
					int pr = rectNext.Right - rectSelf.Right;
					int pt = rectSelf.Top - rectNext.Top;
					int pb = rectNext.Bottom - rectSelf.Bottom;
					// Handlers run while wndAttached is still zero, so NowTracking reads false
					// inside them.
					if( OnAttached != null ) {
						OnAttached(this);
					}
					rectAttached = rectNext;
					relative.L = (double)pl / rectNext.Width;
					relative.R = (double)pr / rectNext.Width;
					relative.T = (double)pt / rectNext.Height;
					relative.B = (double)pb / rectNext.Height;
					// Set last, so the polling thread never places the form from fractions not
					// yet stored.
					wndAttached = wndNext;
				}
				catch {
				}
			}
		}

		private void DoTrackWindow()
		{
			Thread.CurrentThread.Name = "Tracker";
			Thread.CurrentThread.IsBackground = true;
			while( !Disposed ) {
				UpdateWindowLocation();
				// Polls every 50 ms while attached and every 200 ms otherwise.
				Chronos.Sleep(NowTracking ? 50 : 200);
			}
		}

		public void UpdateWindowLocation()
		{
			if( !Enabled ) {
				return;
			}
			IntPtr wndself = wndSelf;
			if( wndAttached == IntPtr.Zero ) {
				// Not attached: if GetOverlayingWindows reports any windows for the form, the form
				// is pushed back to the top of the topmost band without moving or resizing.
				IntPtr[] overlaying = User32.GetOverlayingWindows(wndself);
				if( overlaying.Length == 0 ) {
					return;
				}
				User32.SetWindowPos(wndself, User32.HWND_TOPMOST, 0, 0, 0, 0, User32.SWP_NOMOVE | User32.SWP_NOSIZE);
				return;
			}
			unchecked {
				try {
					Rectangle pos = User32.GetWindowRect(wndAttached);
					// An unchanged rectangle means no move is needed, only the same topmost check
					// as in the detached case.
					if( pos == rectAttached ) {
						IntPtr[] overlaying = User32.GetOverlayingWindows(wndself);
						if( overlaying.Length == 0 ) {
							return;
						}
						User32.SetWindowPos(wndself, User32.HWND_TOPMOST, 0, 0, 0, 0, User32.SWP_NOMOVE | User32.SWP_NOSIZE);
						return;
					}
					else if( User32.IsIconic(wndAttached) ) {
						// Detaching here sends later polls down the unattached branch instead of
						// resizing the form to follow the window.
						wndAttached = IntPtr.Zero;
						rectAttached = Rectangle.Empty;
						return;
					}
					// Continuing the example, if the window moves to (200,100) at the same 400x300
					// size, the result is (210,120) sized 200x150: the form keeps its offsets and
					// size.
					Rectangle rect = relative.GetAbsoluteRect(pos);
					int x1 = rect.Left;
					int x2 = rect.Right;
					int y1 = rect.Top;
					int y2 = rect.Bottom;
					// Recording pos makes later polls take the unchanged branch until the window
					// moves again.
					rectAttached = pos;
					User32.SetWindowPos(wndself, User32.HWND_TOPMOST, x1, y1, x2 - x1, y2 - y1, 0U);
				}
				catch {
					// Any exception detaches the tracker.
					wndAttached = IntPtr.Zero;
				}
			}
		}
	}
}
