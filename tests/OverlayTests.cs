/*
 * These tests drive the overlay stack: a LayeredForm whose root visualet is painted by an
 * OverlayAnimator on its own thread, window-message decoding, OverlayContext presenting,
 * OverlayTracker following the window beneath, PerformanceWatch timing and size alignment.
 * RecordingVisualet records canvas sizes, painted frames, disposal and the last mouse point, and
 * passes each call on to the base class. Forms live on STA threads started by RunForm, and the
 * tests reach them only through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Ixrodor.Gfx;
using Ixrodor.Overlay;
using Ixrodor.Visualite;
using NUnit.Framework;

namespace Ixrodor.Tests {
	public class OverlayTests {
		class RecordingVisualet : Visualet {
			public readonly List<Size> Canvases = new List<Size>();
			public int Frames;
			public bool Gone;

			public override void Bind(Device device, Canvas canvas, Surface surface) {
				// Bind can be called with a null canvas, and only real canvases are recorded. The
				// list is locked because the test thread reads it while binding happens elsewhere.
				if (canvas != null) lock (Canvases) Canvases.Add(canvas.Size);
				base.Bind(device, canvas, surface);
			}
			public override void Paint(Device device, Canvas canvas, Surface surface, PointF offset, Point cursor, long time, bool alpha) {
				// Paint runs on the animator thread, so the counter is incremented atomically.
				Interlocked.Increment(ref Frames);
				base.Paint(device, canvas, surface, offset, cursor, time, alpha);
			}
			public override void Dispose() {
				Gone = true;
				base.Dispose();
			}
			public Point Mouse;
			public override bool ProcessMouseMessage(Form form, int x, int y, ref Message m) {
				// Keeps the client coordinates the form decoded, for the test to compare.
				Mouse = new Point(x, y);
				return true;
			}
		}

		class ProbedForm : LayeredForm {
			public ProbedForm(Visualet motherlet) : base(motherlet) { }
			/// <summary>
			/// Send hands a message straight to the protected WndProc with no window handle, so
			/// coordinate decoding can be tested without showing a form.
			/// </summary>
			public void Send(int msg, long lParam) {
				Message m = Message.Create(IntPtr.Zero, msg, IntPtr.Zero, new IntPtr(lParam));
				WndProc(ref m);
			}
		}

		/// <summary>Runs the form's message loop on its own thread and returns once it is shown.</summary>
		static Thread RunForm(Func<Form> create) {
			var shown = new ManualResetEvent(false);
			// The form is created on the new thread so that thread owns it. Application.Run pumps
			// its messages until the form closes.
			var ui = new Thread(() => {
				Form form = create();
				form.Shown += (s, e) => shown.Set();
				Application.Run(form);
			});
			// Windows Forms needs UI threads in a single-threaded apartment.
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			Assert.IsTrue(shown.WaitOne(20000), "the form was not shown");
			return ui;
		}

		[Test]
		public void AnimatorPresentsFramesOnAnAlignedCanvasUntilTheFormCloses() {
			var motherlet = new RecordingVisualet();
			var device = new Device();
			LayeredForm form = null;
			OverlayAnimator animator = null;
			Thread ui = RunForm(() => {
				form = new LayeredForm(motherlet);
				animator = new OverlayAnimator(form, device, motherlet);
				return form;
			});
			// The size is set on the form's own thread through Invoke.
			form.Invoke((MethodInvoker)(() => form.Size = new Size(641, 480)));
			// The canvas is the form size rounded up to multiples of 64: 641x480 becomes 704x512.
			Assert.That(() => motherlet.Canvases.Contains(new Size(704, 512)), Is.True.After(5000, 50));
			Assert.That(() => motherlet.Frames, Is.GreaterThan(0).After(3000, 50));
			animator.FrameRate = 20;
			string callbackThread = null;
			// Callbacks passed to InvokeAsync run on the animator's thread, which is named
			// "Animator".
			animator.InvokeAsync((controller, d) => callbackThread = Thread.CurrentThread.Name);
			Assert.That(() => callbackThread, Is.EqualTo("Animator").After(3000, 50));
			// The first two-second window has no measured present time yet, so it runs unpaced.
			Thread.Sleep(2500);
			int before = motherlet.Frames;
			Thread.Sleep(1000);
			// At 20 frames per second, one second should give about 20 frames. The range 10 to 30
			// allows for timer jitter.
			Assert.That(motherlet.Frames - before, Is.InRange(10, 30));
			// The background image keeps the form's exact size, not the aligned canvas size.
			Assert.That(() => form.BackgroundImage != null && form.BackgroundImage.Size == new Size(641, 480), Is.True.After(2000, 50));
			form.Invoke((MethodInvoker)form.Close);
			Assert.IsTrue(ui.Join(5000));
			// Closing the form must dispose the animator, the root visualet and the device
			// together.
			Assert.IsTrue(animator.Disposed && motherlet.Gone && device.Disposed);
		}

		[Test]
		public void MouseMessagesReachTheMotherletWithSignedClientCoordinates() {
			var motherlet = new RecordingVisualet();
			using (var form = new ProbedForm(motherlet)) {
				// 0x0200 is WM_MOUSEMOVE, which packs x in the low 16 bits and y in the high 16.
				// Read as signed values, 0xFFF0 is -16 and 0xFFFE is -2.
				form.Send(0x0200, 0xFFFEFFF0L);
				Assert.AreEqual(new Point(-16, -2), motherlet.Mouse);
			}
		}

		[Test]
		public void PresentingWithoutAWindowReleasesTheDrawing() {
			using (var device = new Device())
			using (Canvas canvas = device.CreateCanvas(64, 64))
			using (var context = new OverlayContext()) {
				Surface surface = canvas.CreateSurface();
				// Prepares with a zero window handle, so the Exec call that follows reports false.
				context.UpdateOverlayPrep(IntPtr.Zero, surface);
				Assert.IsFalse(context.UpdateOverlayExec(new Rectangle(0, 0, 64, 64)));
			}
		}

		[Test]
		public void TrackerKeepsTheFormAtItsMarginsOverTheWindowBeneath() {
			Form ground = null;
			LayeredForm overlay = null;
			OverlayTracker tracker = null;
			Thread ui = RunForm(() => {
				ground = new Form { Text = "ground", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 400, 300) };
				ground.Show();
				overlay = new LayeredForm { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(110, 120, 200, 150) };
				// Tracking is enabled before the form is shown.
				tracker = new OverlayTracker(overlay) { Enabled = true };
				return overlay;
			});
			Assert.That(() => tracker.NowTracking, Is.True.After(3000, 50));
			ground.Invoke((MethodInvoker)(() => ground.Location = new Point(200, 100)));
			// Moving the ground window 100 pixels right moves the overlay the same way, keeping
			// its (10, 20) offset from the ground.
			Assert.That(() => overlay.Bounds, Is.EqualTo(new Rectangle(210, 120, 200, 150)).After(3000, 50));
			overlay.Invoke((MethodInvoker)overlay.Close);
			ui.Join(5000);
			tracker.Dispose();
		}

		[Test]
		public void PerformanceWatchEstimatesTheMeanOfAverageAndMinimumWithoutPauses() {
			// Configured with a 300 ms starting value and a count of 50.
			var watch = new PerformanceWatch(TimeSpan.FromMilliseconds(300), 50);
			long ms = Stopwatch.Frequency / 1000;
			watch.Start();
			// Before any frame has finished, CurrentPerformance is the starting 300 ms, expressed
			// in Stopwatch ticks.
			Assert.AreEqual(300 * ms, watch.CurrentPerformance);
			Thread.Sleep(20);
			watch.Pause();
			// The 60 ms paused span does not count, so this frame measures about 20 ms.
			Thread.Sleep(60);
			watch.Resume();
			watch.Finish();
			watch.Start();
			Thread.Sleep(60);
			watch.Finish();
			Thread.Sleep(250);
			watch.Start();
			// Frames of about 20 and 60 ms give an average of 40 and a minimum of 20. Their mean
			// is about 30 ms, and 26 to 50 allows for sleep overshoot.
			Assert.That(watch.CurrentPerformance, Is.InRange(26 * ms, 50 * ms));
		}

		[Test]
		public void CeilSizeRoundsUpToTheAlignment() {
			Assert.AreEqual(new Size(704, 512), OverlayUtil.CeilSize(new Size(641, 480), 64));
			// Zero stays zero, and an exact multiple such as 640 is unchanged.
			Assert.AreEqual(new[] { 0, 640 }, new[] { OverlayUtil.CeilSize(0, 64), OverlayUtil.CeilSize(640, 64) });
		}
	}
}
