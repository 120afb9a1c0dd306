/*
 * Packs window location and size into 32-bit values, and adjusts restored values so the window
 * stays on a connected screen.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LordeNo
{
	public static class WindowPositionHelper
	{
		public static uint EncodePosition(Point location)
		{
			// Casting X through short keeps negative coordinates: -8 is stored as 0xFFF8 and
			// decoded back to -8.
			return (uint)location.Y << 16 | (ushort)(short)location.X;
		}
		public static Point DecodePosition(uint packed)
		{
			return new Point(
				(int)(short)(packed & 0xFFFF),
				(int)(short)(packed >> 16)
			);
		}
		public static uint EncodeSize(Size size)
		{
			return (uint)(size.Height << 16 | size.Width);
		}
		public static Size DecodeSize(uint packed)
		{
			return new Size(
				(int)(packed & 0xFFFF),
				(int)(packed >> 16)
			);
		}

		public static Point GetSafeLocation(Point location, Size size)
		{
			// If no working area overlaps a strip at least 100 wide and 40 tall at the window's
			// corner, the window goes 60 pixels inside the primary screen.
			Rectangle area = new Rectangle(location.X, location.Y, Math.Max(size.Width, 100), 40);
			if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(area)))
				return location;
			Rectangle screen = Screen.PrimaryScreen.WorkingArea;
			return new Point(
				screen.X + 60,
				screen.Y + 60
			);
		}
		public static Size GetSafeSize(Point location, Size size, Size minSize)
		{
			if (size.Width < minSize.Width)
				size.Width = minSize.Width;
			if (size.Height < minSize.Height)
				size.Height = minSize.Height;

			Rectangle screen = Screen.FromPoint(location).WorkingArea;

			// The screen limit comes after the minimum, so it wins if the two conflict.
			if (size.Width > screen.Width)
				size.Width = screen.Width;
			if (size.Height > screen.Height)
				size.Height = screen.Height;

			return size;
		}
	}
}
