using System.Drawing;

namespace Ixrodor.Overlay
{
	/// <summary>
	/// Margins stored as fractions of a rectangle's width and height. GetAbsoluteRect applies them
	/// to a new rectangle and truncates each coordinate toward zero.
	/// </summary>
	public struct RelativeRectange
	{
		public double L;
		public double T;
		public double R;
		public double B;

		public Rectangle GetAbsoluteRect(Rectangle rc)
		{
			unchecked {
				double x1 = rc.Left + rc.Width * L;
				double x2 = rc.Right - rc.Width * R;
				double y1 = rc.Top + rc.Height * T;
				double y2 = rc.Bottom - rc.Height * B;
				return new Rectangle((int)x1, (int)y1, (int)x2 - (int)x1, (int)y2 - (int)y1);
			}
		}
	}
}
