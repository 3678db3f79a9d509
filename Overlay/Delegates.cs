/*
 * Delegate signatures for hit testing, integer, point and size change notifications, and hooks
 * that may handle a form's window message.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Ixrodor.Overlay
{
	public delegate int HitTestHandler(int x, int y);

	public delegate void IntValueChangedHandler(int value);

	public delegate void PointValueChangedHandler(Point location);

	public delegate void SizeValueChangedHandler(Size size);

	public delegate bool WndMsgHandler(Form form, ref Message msg);
}
