/*
 * Renders a Visualet into a layered window on a dedicated animator thread. Form events drive it:
 * Load starts the thread, a size change posts a new DrawContext and wakes the thread, a
 * composition change refreshes alphaCapable, and closing disposes everything. Each frame the
 * thread takes the latest size, runs queued callbacks, paints the motherlet into a surface and
 * presents it through OverlayContext. Frames are paced by DwmFlush when Vsync is on and
 * composition is enabled, or else by a timed wait based on FrameRate. State crossing threads
 * includes newcontext (swapped atomically), the locked callback list, signalAnimate and the
 * setting fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using Ixrodor.Win32;
using Ixrodor.Visualite;
using Ixrodor.Gfx;

using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Ixrodor.Overlay
{
	public delegate void CallbackHandler(OverlayAnimator controller, Device device);

	public sealed class OverlayAnimator : DisposableImpl
	{
		private readonly LayeredForm form;
		private readonly Device device;
		private readonly Visualet motherlet;
		private readonly Thread animator;
		/// <summary>
		/// Auto-reset, so each Set wakes one wait: either the idle wait for a surface or the frame
		/// wait in WaitAt.
		/// </summary>
		private readonly EventWaitHandle signalAnimate = Chronos.CreateAutoResetEvent(false);
		private readonly List<CallbackHandler> callbacks = new List<CallbackHandler>();
		private class DrawContext
		{
			public readonly Size wndsize;

			public DrawContext(Size sz)
			{
				wndsize = sz;
			}
		}
		/// <summary>
		/// The latest size posted by the UI thread. The animator swaps it out for null, so only the
		/// newest size between frames is applied.
		/// </summary>
		private DrawContext newcontext;
		private volatile bool alphaEnabled = true;
		private volatile bool alphaCapable;
		private bool vsync;
		private int framerate = 60;
		/// <summary>
		/// Milliseconds at the end of each frame wait that are spent busy-polling the counter
		/// instead of blocking; zero means no spinning.
		/// </summary>
		private int spinslice;

		public OverlayAnimator(LayeredForm form, Device device, Visualet motherlet)
		{
			this.form = form;
			this.device = device;
			this.motherlet = motherlet;
			this.form.Load += OverlayForm_Load;
			this.form.FormClosed += OverlayForm_FormClosed;
			this.form.WindowSizeChanged += OverlayForm_WindowSizeChanged;
			this.form.WindowCompositionChanged += OverlayForm_WindowCompositionChanged;
			animator = Chronos.CreateThread(DoAnimate);
		}

		protected override void DisposeImpl()
		{
			Console.WriteLine("OverlayController.DisposeImpl");
			// The thread uses motherlet and device until it exits, so it is handled before both
			// are disposed.
			Utility.JoinSafely(animator, signalAnimate, this);
			motherlet.Dispose();
			device.Dispose();
		}

		private void OverlayForm_Load(object sender, EventArgs e)
		{
			if( DwmApi.Available ) {
				DwmApi.DwmEnableMMCSS_NoThrow(true);
				// Reads the current composition state once, because the change message arrives
				// only on later changes.
				OverlayForm_WindowCompositionChanged();
			}
			animator.Start();
		}

		private void OverlayForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			Console.WriteLine("OverlayController.FormClosed");
			// Closing the form is the normal end of the animator's life.
			this.Dispose();
		}

		public Visualet Motherlet {
			get { return motherlet; }
		}

		public bool AlphaBlendingEnabled {
			get { return alphaEnabled; }
			set { alphaEnabled = value; }
		}

		public bool Vsync {
			get { return vsync; }
			set { vsync = value; }
		}

		public int FrameRate {
			get { return framerate; }
			set {
				if( value <= 0 ) {
					throw new ArgumentOutOfRangeException("value");
				}
				framerate = value;
			}
		}

		public int SpinSlice {
			get { return spinslice; }
			set {
				if( value < 0 ) {
					throw new ArgumentOutOfRangeException();
				}
				spinslice = value;
			}
		}

		private void OverlayForm_WindowCompositionChanged()
		{
			alphaCapable = DwmApi.IsCompositionEnabled();
		}

		private void OverlayForm_WindowSizeChanged(Size size)
		{
			// Replaces any size the animator has not yet taken.
			Interlocked.Exchange(ref newcontext, new DrawContext(size));
			UpdateImmediately();
		}

		public void InvokeAsync(CallbackHandler handler)
		{
			lock( callbacks ) {
				callbacks.Add(handler);
			}
			// Callbacks run on the animator thread at the start of its next frame, after any
			// pending size is applied.
			UpdateImmediately();
		}

		public void UpdateImmediately()
		{
			// Checked under the lock so that no signal is sent once disposed.
			lock( this ) {
				if( Disposed ) {
					return;
				}
				signalAnimate.Set();
			}
		}

		private void DoAnimate()
		{
			Thread.CurrentThread.Name = "Animator";
			Thread.CurrentThread.IsBackground = true;

			SystemInfo si = default(SystemInfo);
			Kernel32.GetSystemInfo(ref si);
			// Priority is raised only when at least two processors are reported. The native call
			// then lifts it to time-critical, and a failure is only logged.
			if( si.dwNumberOfProcessors >= 2 ) {
				Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Highest;
				if( !Kernel32.SetThreadPriority(Kernel32.GetCurrentThread(), Ixrodor.Win32.ThreadPriority.THREAD_PRIORITY_TIME_CRITICAL) ) {
					Console.WriteLine("FAILED TO CALL SetThreadPriority: Error = 0x{0:X}", Marshal.GetLastWin32Error());
				}
			}

			Canvas canvas = null;
			Surface surface = null;
			OverlayContext overlayctx = null;
			try {
				unchecked {
					long clkPerSec = Kernel32.PerformanceFrequency;
					// periodDetector times whole frames and starts at 50 ticks; procDetector times
					// the present step. Both re-estimate every 2 seconds.
					PerformanceWatch periodDetector = new PerformanceWatch(TimeSpan.FromSeconds(2.0), 50);
					PerformanceWatch procDetector   = new PerformanceWatch(TimeSpan.FromSeconds(2.0), 1);
					overlayctx = new OverlayContext();
					// Set when the last present failed; the next frame then targets the measured
					// period and skips the wait.
					bool processSlip = false;
					Ixrodor.Win32.Dwm.DWM_TIMING_INFO timingInfo = new Ixrodor.Win32.Dwm.DWM_TIMING_INFO();
					timingInfo.cbSize = Marshal.SizeOf(timingInfo);
					while( !Disposed ) {
						// Sampled once per frame, so a change made mid-frame takes effect on the
						// next one.
						bool alphaUpdate = alphaEnabled && alphaCapable;

						periodDetector.Start();

						long t0;
						Kernel32.QueryPerformanceCounter(out t0);

						AcceptUpdatedObjects(device, ref canvas, ref surface);

						ProcessAsyncCallbacks(device);
						
						// No surface exists until a size has arrived, so the loop idles, waking
						// after 20 ms or on a signal.
						if( surface == null ) {
							signalAnimate.WaitOne(TimeSpan.FromMilliseconds(20));
						}
						else if( vsync && alphaCapable ) {
							DwmApi.DwmGetCompositionTimingInfo(IntPtr.Zero, ref timingInfo);
							// The time handed to painting is the next composition: the last
							// compose time plus one refresh period, in counter ticks.
							long t2 = (long)(timingInfo.qpcCompose + timingInfo.qpcRefreshPeriod);
							motherlet.AcceptNewChildren(device, canvas, surface);
							RenderSurface(device, canvas, surface, t2, alphaUpdate);
							overlayctx.UpdateOverlayPrep(form.CachedHandle, surface);
							overlayctx.UpdateOverlayExec(form.CachedBounds);

							// Time blocked in DwmFlush is excluded from the frame measurement. A
							// failing flush turns Vsync off, so later frames use the timed path.
							periodDetector.Pause();
							var hr = DwmApi.DwmFlush_NoThrow();
							periodDetector.Resume();
							if( hr != HRESULT.S_OK ) {
								vsync = false;
							}
						}
						else {
							long t2;
							if( processSlip ) {
								t2 = t0 + periodDetector.CurrentPerformance;
							}
							else {
								// The deadline is one frame period after the frame began: with
								// 10,000,000 ticks per second and FrameRate 60, that is 166,666
								// ticks.
								t2 = t0 + clkPerSec / framerate;
							}

							motherlet.AcceptNewChildren(device, canvas, surface);
							RenderSurface(device, canvas, surface, t2, alphaUpdate);
							overlayctx.UpdateOverlayPrep(form.CachedHandle, surface);

							if( !processSlip ) {
								// Ends the wait early by the expected present time, so the window
								// update lands near t2.
								t2 -= procDetector.CurrentPerformance;
								periodDetector.Pause();
								WaitAt(t2, clkPerSec);
								periodDetector.Resume();
							}

							procDetector.Start();
							// Prep and Exec are split so that the wait sits between drawing and
							// presenting and only the window update itself is timed.
							processSlip = overlayctx.UpdateOverlayExec(form.CachedBounds);
							procDetector.Finish();
						}

						periodDetector.Finish();
					}
				}
			}
			catch( Exception ex ) {
				Console.WriteLine("UNEXPECTED EXCEPTION!!! OBJECT LEAKED!!!!");
				Console.Write(ex);
			}
			finally {
				// Unbinds the motherlet before disposing the canvas, surface and overlay context
				// this thread created.
				motherlet.Bind(null, null, null);
				Utility.DisposeIfNotNull(surface);
				Utility.DisposeIfNotNull(canvas);
				Utility.DisposeIfNotNull(overlayctx);
			}
		}

		private void AcceptUpdatedObjects(Device device, ref Canvas curcanvas, ref Surface cursurface)
		{
			DrawContext context = Interlocked.Exchange(ref newcontext, null);
			if( context == null ) {
				return;
			}
			// Rounds the buffer up in 64-pixel steps. A 641x480 window gets a 704x512 canvas, and
			// a later 650x500 fits the same canvas without reallocation.
			Size newsize = OverlayUtil.CeilSize(context.wndsize, 64);
			if( cursurface == null || curcanvas.Size != newsize ) {
				Utility.DisposeIfNotNull(cursurface);
				Utility.DisposeIfNotNull(curcanvas);
				curcanvas = device.CreateCanvas(newsize.Width, newsize.Height);
				cursurface = curcanvas.CreateSurface();
				// Only a new canvas rebinds the motherlet; SizeTo below always receives the exact
				// window size.
				motherlet.Bind(device, curcanvas, cursurface);
			}
			motherlet.SizeTo(context.wndsize.Width, context.wndsize.Height);
		}

		private void ProcessAsyncCallbacks(Device device)
		{
			// The unlocked count check skips the flush in the common empty case. Callbacks run
			// here, between frames, with the device.
			if( callbacks.Count == 0 ) {
				return;
			}
			foreach( CallbackHandler callback in Utility.FlushLocked(callbacks) ) {
				callback(this, device);
			}
		}

		private void RenderSurface(Device device, Canvas canvas, Surface surface, long time, bool alpha)
		{
			// The cursor position is made relative to the overlay's cached top-left corner before
			// painting.
			Point sp = System.Windows.Forms.Cursor.Position;
			Point wl = form.CachedBounds.Location;
			sp.X -= wl.X;
			sp.Y -= wl.Y;
			try {
				motherlet.Paint(device, canvas, surface, PointF.Empty, sp, time, alpha);
			}
			catch( InvalidOperationException ex ) {
				Console.Error.Write(ex.ToString());
			}
		}

		private void WaitAt(long t2, long freq)
		{
			unchecked {
				long t1;
				Kernel32.QueryPerformanceCounter(out t1);
				// Remaining time in ms: with freq 10,000,000 and 150,000 ticks left, that is 15.
				// With SpinSlice 2 the method blocks for 13 ms, then polls the counter until t2. A
				// deadline already past returns at once.
				int delayLeft = (int)((t2 - t1) * 1000L / freq);
				if( delayLeft >= 0 ) {
					int spin = spinslice;
					if( delayLeft > spin ) {
						// The 1 ms timer resolution lets the blocking wait end close to its
						// timeout; a signal can end it early.
						Winmm.timeBeginPeriod(1);
						signalAnimate.WaitOne(delayLeft - spin);
						Winmm.timeEndPeriod(1);
					}
					if( spin > 0 ) {
						do {
							Kernel32.QueryPerformanceCounter(out t1);
						} while( t1 < t2 );
					}
				}
			}
		}
	}

	public static class OverlayUtil
	{
		public static int CeilSize(int value, int align)
		{
			// Integer round-up to a multiple: (641 + 63) / 64 * 64 = 704. Exact multiples and 0
			// are unchanged.
			return (value + align - 1) / align * align;
		}

		public static Size CeilSize(Size sz, int align)
		{
			return new Size(CeilSize(sz.Width, align), CeilSize(sz.Height, align));
		}
	}

	/// <summary>
	/// Presents a Surface to a layered window with per-pixel alpha. UpdateOverlayPrep begins
	/// drawing on the surface and takes its DC. UpdateOverlayExec pushes that DC with
	/// UpdateLayeredWindow, releases it and disposes the draw context, so each Prep must be
	/// followed by one Exec.
	/// </summary>
	public sealed class OverlayContext : DisposableImpl
	{
		private static BlendFunction AlphaBlendFunction;

		static OverlayContext()
		{
			unchecked {
				AlphaBlendFunction.BlendOp             = BlendFunction.AC_SRC_OVER;
				AlphaBlendFunction.BlendFlags          = 0;
				// Full constant alpha combined with AC_SRC_ALPHA means the surface's own per-pixel
				// alpha alone sets the transparency.
				AlphaBlendFunction.SourceConstantAlpha = 0xFF;
				AlphaBlendFunction.AlphaFormat         = BlendFunction.AC_SRC_ALPHA;
			}
		}

		private readonly IntPtr dcScreen;
		private readonly IntPtr dcMemory;
		private Surface surface;
		private Context context;
		private IntPtr wndhandle;
		private IntPtr devcontext;

		public OverlayContext()
		{
			// A screen DC and a compatible memory DC are held for the object's lifetime and
			// released in DisposeImpl.
			dcScreen = User32.GetDC(IntPtr.Zero);
			dcMemory = Gdi32.CreateCompatibleDC(dcScreen);
		}

		protected override void DisposeImpl()
		{
			Gdi32.DeleteDC(dcMemory);
			User32.ReleaseDC(IntPtr.Zero, dcScreen);
		}

		public bool UpdateOverlayPrep(IntPtr hwnd, Surface surface)
		{
			this.surface = surface;
			context = this.surface.BeginDraw();
			wndhandle = hwnd;
			if( wndhandle == IntPtr.Zero ) {
				context.Dispose();
				context = null;
				devcontext = IntPtr.Zero;
			}
			else {
				// With a valid handle, the DC is taken now and stays in use until Exec releases
				// it.
				devcontext = context.GetDC();
			}
			return true;
		}

		public bool UpdateOverlayExec(Rectangle wndBounds)
		{
			bool slip = false;
			if( wndhandle != IntPtr.Zero ) {
				Ixrodor.Win32.Point ptZero = Ixrodor.Win32.Point.Zero;
				// The size comes from the window bounds, not the surface, so only the top-left
				// part of a 64-aligned surface is shown. A null position leaves the window where
				// it is.
				Ixrodor.Win32.Size szWin = new Ixrodor.Win32.Size(wndBounds.Size);

				bool updated = User32.UpdateLayeredWindow(
					wndhandle,		// Window to update
					IntPtr.Zero,	// New screen DC
					IntPtr.Zero,	// New window position
					ref szWin,		// New window size
					devcontext,		// Surface
					ref ptZero,		// Source location <- (0, 0)
					0,				// Colour key
					ref AlphaBlendFunction, // Blend settings
					User32.ULW_ALPHA
				);
				if( !updated ) {
					Console.WriteLine("ULW failed");
				}
				// True when the update failed; the animator uses this to switch to its slip path.
				slip |= !updated;

				context.ReleaseDC();
			}
			Utility.DisposeIfNotNull(context);
			return slip;
		}
	}
}
