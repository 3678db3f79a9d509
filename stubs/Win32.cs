/*
 * Stand-in for the Windows API that the overlay calls (kernel32, user32, gdi32, dwmapi, winmm),
 * which this machine does not have. Timing comes from Stopwatch, DWM is reported as unavailable,
 * window calls are answered from this program's own forms, and UpdateLayeredWindow shows the
 * frame as the form's background image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Ixrodor.Win32 {
	public delegate bool EnumWindowsProc(IntPtr hwnd);

	public enum HRESULT : int {
		S_OK = 0,
		DWM_E_COMPOSITIONDISABLED = unchecked((int)0x80263001),
	}

	public enum ThreadPriority : int {
		THREAD_PRIORITY_TIME_CRITICAL = 15,
	}

	public struct SystemInfo {
		public int dwNumberOfProcessors;
	}

	public struct BlendFunction {
		public const byte AC_SRC_OVER = 0;
		public const byte AC_SRC_ALPHA = 1;
		public byte BlendOp;
		public byte BlendFlags;
		public byte SourceConstantAlpha;
		public byte AlphaFormat;
	}

	public struct Point {
		public static readonly Point Zero = new Point();
		public int X;
		public int Y;
	}

	public struct Size {
		public int cx;
		public int cy;

		public Size(System.Drawing.Size size) {
			cx = size.Width;
			cy = size.Height;
		}
	}

	public static class Dwm {
		public struct DWM_TIMING_INFO {
			public int cbSize;
			public ulong qpcRefreshPeriod;
			public ulong qpcCompose;
		}
	}

	public static class Kernel32 {
		public static long PerformanceFrequency {
			get { return Stopwatch.Frequency; }
		}

		public static bool QueryPerformanceCounter(out long count) {
			count = Stopwatch.GetTimestamp();
			return true;
		}

		public static void GetSystemInfo(ref SystemInfo info) {
			info.dwNumberOfProcessors = Environment.ProcessorCount;
		}

		/// <summary>The pseudo handle that stands for the calling thread.</summary>
		public static IntPtr GetCurrentThread() {
			return new IntPtr(-2);
		}

		/// <summary>The managed priority set by the caller is all this machine offers.</summary>
		public static bool SetThreadPriority(IntPtr thread, ThreadPriority priority) {
			// Unlike Windows, which sets the priority of the thread given, this stub changes
			// nothing and ignores the priority; it succeeds only for the pseudo handle of the
			// calling thread.
			return thread == GetCurrentThread();
		}
	}

	public static class Winmm {
		/// <summary>
		/// Returns success without changing the system timer resolution, as the real call would.
		/// </summary>
		public static uint timeBeginPeriod(uint period) {
			return 0;
		}

		public static uint timeEndPeriod(uint period) {
			return 0;
		}
	}

	/// <summary>No desktop composition here, so the animator takes its timed path.</summary>
	public static class DwmApi {
		public static bool Available {
			get { return false; }
		}

		public static bool IsCompositionEnabled() {
			return false;
		}

		public static void DwmEnableMMCSS_NoThrow(bool enable) {
		}

		public static HRESULT DwmFlush_NoThrow() {
			return HRESULT.DWM_E_COMPOSITIONDISABLED;
		}

		public static HRESULT DwmGetCompositionTimingInfo(IntPtr hwnd, ref Dwm.DWM_TIMING_INFO info) {
			return HRESULT.DWM_E_COMPOSITIONDISABLED;
		}
	}

	public static class Windowsx {
		public static int GET_X_LPARAM(Message m) {
			return (short)((long)m.LParam & 0xFFFF);
		}

		public static int GET_Y_LPARAM(Message m) {
			return (short)(((long)m.LParam >> 16) & 0xFFFF);
		}
	}

	/// <summary>
	/// Device contexts are handles that stand for a bitmap; the screen's has none.
	/// </summary>
	public static class Gdi32 {
		static readonly Dictionary<IntPtr, Bitmap> contexts = new Dictionary<IntPtr, Bitmap>();
		static long next = 0x1000;

		internal static IntPtr Select(Bitmap bitmap) {
			lock (contexts) {
				var dc = new IntPtr(++next);
				contexts[dc] = bitmap;
				return dc;
			}
		}

		internal static Bitmap Selected(IntPtr dc) {
			lock (contexts) {
				Bitmap bitmap;
				return contexts.TryGetValue(dc, out bitmap) ? bitmap : null;
			}
		}

		public static IntPtr CreateCompatibleDC(IntPtr dc) {
			return Select(null);
		}

		public static bool DeleteDC(IntPtr dc) {
			lock (contexts) {
				return contexts.Remove(dc);
			}
		}
	}

	public static class User32 {
		public const int WS_EX_LAYERED = 0x00080000;
		public const int WM_NCHITTEST = 0x0084;
		public const int WM_DWMCOMPOSITIONCHANGED = 0x031E;
		public const uint ULW_ALPHA = 0x02;
		public const uint SWP_NOSIZE = 0x0001;
		public const uint SWP_NOMOVE = 0x0002;
		public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

		static Form FormOf(IntPtr hwnd) {
			return Control.FromHandle(hwnd) as Form;
		}

		/// <summary>The program's forms from the top of the z-order down: topmost ones first, later ones above earlier.</summary>
		static Form[] OpenForms() {
			Form[] forms = Application.OpenForms.Cast<Form>().Reverse().ToArray();
			return forms.Where(f => f.TopMost).Concat(forms.Where(f => !f.TopMost)).ToArray();
		}

		public static IntPtr GetDC(IntPtr hwnd) {
			return Gdi32.Select(null);
		}

		public static int ReleaseDC(IntPtr hwnd, IntPtr dc) {
			return Gdi32.DeleteDC(dc) ? 1 : 0;
		}

		public static IntPtr GetDesktopWindow() {
			// Gives a zero handle, where Windows returns the real handle of the desktop window.
			return IntPtr.Zero;
		}

		/// <summary>
		/// Visits only this program's open forms, where Windows enumerates every top-level window
		/// on the desktop.
		/// </summary>
		public static bool EnumWindows(EnumWindowsProc callback) {
			foreach (Form form in OpenForms()) {
				if (!callback(form.Handle)) break;
			}
			return true;
		}

		public static bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback) {
			Control control = Control.FromHandle(parent);
			var pending = new Stack<Control>(control != null ? control.Controls.Cast<Control>().Reverse() : new Control[0]);
			while (pending.Count > 0) {
				Control child = pending.Pop();
				if (!callback(child.Handle)) break;
				foreach (Control grandchild in child.Controls.Cast<Control>().Reverse()) pending.Push(grandchild);
			}
			return true;
		}

		public static bool IsWindowVisible(IntPtr hwnd) {
			Control control = Control.FromHandle(hwnd);
			return control != null && control.Visible;
		}

		public static bool IsIconic(IntPtr hwnd) {
			Form form = FormOf(hwnd);
			return form != null && form.WindowState == FormWindowState.Minimized;
		}

		public static string GetWindowText(IntPtr hwnd) {
			Control control = Control.FromHandle(hwnd);
			return control != null ? control.Text : "";
		}

		public static int GetWindowTextLength(IntPtr hwnd) {
			return GetWindowText(hwnd).Length;
		}

		public static Rectangle GetWindowRect(IntPtr hwnd) {
			Control control = Control.FromHandle(hwnd);
			if (control == null) throw new ArgumentException("no such window", "hwnd");
			return control is Form || control.Parent == null ? control.Bounds : control.Parent.RectangleToScreen(control.Bounds);
		}

		/// <summary>The program's topmost visible forms above the window that overlap it.</summary>
		public static IntPtr[] GetOverlayingWindows(IntPtr hwnd) {
			Form self = FormOf(hwnd);
			if (self == null) return new IntPtr[0];
			return OpenForms().TakeWhile(f => f != self)
				.Where(f => f.Visible && f.TopMost && f.Bounds.IntersectsWith(self.Bounds))
				.Select(f => f.Handle).ToArray();
		}

		public static bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags) {
			Form form = FormOf(hwnd);
			if (form == null) return false;
			// Runs later on the form's thread through BeginInvoke and returns true at once, so the
			// caller cannot see the new position or size right after this call, unlike the Windows
			// call.
			form.BeginInvoke((MethodInvoker)delegate {
				if ((flags & SWP_NOMOVE) == 0) form.Location = new System.Drawing.Point(x, y);
				if ((flags & SWP_NOSIZE) == 0) form.Size = new System.Drawing.Size(cx, cy);
				if (after == HWND_TOPMOST) {
					form.TopMost = true;
					form.BringToFront();
				}
			});
			return true;
		}

		/// <summary>Shows the given part of the source bitmap as the form's background image.</summary>
		public static bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dcDst, IntPtr pptDst, ref Size size, IntPtr dcSrc, ref Point pptSrc, uint crKey, ref BlendFunction blend, uint flags) {
			Form form = FormOf(hwnd);
			Bitmap source = Gdi32.Selected(dcSrc);
			if (form == null || source == null || size.cx <= 0 || size.cy <= 0) return false;
			Bitmap frame;
			lock (source) {
				frame = source.Clone(new Rectangle(pptSrc.X, pptSrc.Y, Math.Min(size.cx, source.Width - pptSrc.X), Math.Min(size.cy, source.Height - pptSrc.Y)), source.PixelFormat);
			}
			form.BeginInvoke((MethodInvoker)delegate {
				Image old = form.BackgroundImage;
				form.BackgroundImage = frame;
				if (old != null) old.Dispose();
			});
			return true;
		}
	}
}
