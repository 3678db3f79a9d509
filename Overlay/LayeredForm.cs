/*
 * A borderless, topmost, taskbar-less form that can be a layered window and routes input to a
 * Visualet. Built with a motherlet, it adds WS_EX_LAYERED and hands hit tests and mouse messages
 * to that motherlet; built without one, it behaves as a plain form. It caches its handle and
 * bounds on creation, move and resize so other threads can read them. It raises size, position and
 * composition-change events from its own message thread.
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
	public class LayeredForm : Form
	{
		/// <summary>
		/// Set only by the chosen constructor: true with a motherlet, false otherwise. CreateParams
		/// reads it when the window is created.
		/// </summary>
		private readonly bool layered;

		private readonly Visualet motherlet;
		private IntPtr handle;
		private Rectangle bounds;
		private SizeValueChangedHandler OnSizeChanged;
		private PointValueChangedHandler OnPosChanged;
		private MethodInvoker OnComposeChanged;

		public event SizeValueChangedHandler WindowSizeChanged {
			add { OnSizeChanged += value; }
			remove { OnSizeChanged -= value; }
		}

		public event PointValueChangedHandler WindowPositionChanged {
			add { OnPosChanged += value; }
			remove { OnPosChanged -= value; }
		}

		public event MethodInvoker WindowCompositionChanged {
			add { OnComposeChanged += value; }
			remove { OnComposeChanged -= value; }
		}

		public LayeredForm()
		{
			layered = false;
			InitializeComponent();
		}

		public LayeredForm(Visualet motherlet)
		{
			layered = true;
			this.motherlet = motherlet;
			InitializeComponent();
		}

		/// <summary>
		/// The field is set in CreateHandle and cleared in DestroyHandle, so the animator thread
		/// can read it without touching Form.Handle. It is zero while no window exists.
		/// </summary>
		public IntPtr CachedHandle {
			get { return handle; }
		}

		/// <summary>
		/// Refreshed by the Move and Resize handlers; it is Rectangle.Empty until the first of them
		/// runs. The field is read and written under the form's lock, so no torn mix is read.
		/// </summary>
		public Rectangle CachedBounds {
			get { lock( this ) { return bounds; } }
		}

		protected override void CreateHandle()
		{
			base.CreateHandle();
			handle = Handle;
		}

		protected override void DestroyHandle()
		{
			handle = IntPtr.Zero;
			base.DestroyHandle();
		}

		protected override CreateParams CreateParams {
			get {
				CreateParams cp = base.CreateParams;
				if( layered ) {
					cp.ExStyle |= User32.WS_EX_LAYERED;
				}
				return cp;
			}
		}

		private static bool IsMouseRelatedMessage(int msg)
		{
			// WM_MOUSEMOVE .. WM_XBUTTONDBLCLK
			if( 0x0200 <= msg && msg <= 0x020D ) {
				return true;
			}
			// WM_NCMOUSEMOVE .. WM_NCXBUTTONDBLCLK
			if( 0x00A0 <= msg && msg <= 0x00AD ) {
				return true;
			}
			switch( msg ) {
				case 0x0200: // WM_MOUSEMOVE
				case 0x02A1: // WM_MOUSEHOVER
					return true;
			}
			return false;
		}

		protected override void WndProc(ref Message m)
		{
			unchecked {
				switch( m.Msg ) {
					case User32.WM_NCHITTEST: {
						if( motherlet != null ) {
							int x = Windowsx.GET_X_LPARAM(m);
							int y = Windowsx.GET_Y_LPARAM(m);
							// The hit-test point arrives in screen coordinates, and subtracting
							// Location makes it form-relative. The motherlet's answer becomes the
							// message result, so the motherlet decides which parts of the window
							// take input.
							x -= Location.X;
							y -= Location.Y;
							m.Result = (IntPtr)motherlet.QueryInteractionTypeAt(x, y);
							break;
						}
						base.WndProc(ref m);
						break;
					}
					case User32.WM_DWMCOMPOSITIONCHANGED: {
						// Subscribers run before the default processing of the composition change.
						if( OnComposeChanged != null ) {
							OnComposeChanged();
						}
						base.WndProc(ref m);
						break;
					}
					default: {
						if( IsMouseRelatedMessage(m.Msg) && motherlet != null ) {
							// Client mouse messages pack x in the low word and y in the high word
							// of LParam; for 0x00200010 this gives x = 16 and y = 32. Non-client
							// messages carry screen coordinates and are passed on as they are.
							uint lparam = (uint)(long)m.LParam;
							int x = (short)lparam;
							int y = (short)(lparam >> 16);
							// A true return means the motherlet handled the message, so default
							// window processing is skipped; false falls through to base.WndProc.
							if( motherlet.ProcessMouseMessage(this, x, y, ref m) ) {
								break;
							}
						}
						base.WndProc(ref m);
						break;
					}
				}
			}
		}

		private void OverlayForm_Move(object sender, EventArgs e)
		{
			unchecked {
				lock( this ) { bounds = Bounds; }
				// The barrier makes the new bounds visible to the animator thread, which reads
				// CachedBounds, before listeners run.
				Thread.MemoryBarrier();
				if( OnPosChanged != null ) {
					OnPosChanged(bounds.Location);
				}
			}
		}

		private void OverlayForm_Resize(object sender, EventArgs e)
		{
			unchecked {
				lock( this ) { bounds = Bounds; }
				if( OnSizeChanged != null ) {
					OnSizeChanged(bounds.Size);
				}
			}
		}

		#region Windows Form Designer generated code
		private System.ComponentModel.IContainer components;

		protected override void Dispose(bool disposing)
		{
			if( disposing && components != null ) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			SuspendLayout();
			AutoScaleMode = AutoScaleMode.None;
			ClientSize = new System.Drawing.Size(640, 480);
			ControlBox = false;
			Font = new System.Drawing.Font("ＭＳ Ｐゴシック", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			FormBorderStyle = FormBorderStyle.None;
			Margin = new Padding(6);
			MinimizeBox = false;
			MinimumSize = new System.Drawing.Size(160, 120);
			Name = "OverlayForm";
			ShowIcon = false;
			ShowInTaskbar = false;
			SizeGripStyle = SizeGripStyle.Hide;
			Text = "OverlayForm";
			TopMost = true;
			Move += new EventHandler(OverlayForm_Move);
			Resize += new EventHandler(OverlayForm_Resize);
			ResumeLayout(false);
		}
		#endregion
	}
}
