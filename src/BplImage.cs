/*
 * Holds an image's size, pixels as ARGB values and an optional palette.
 */
using System.Drawing.Imaging;
namespace LordeNo
{
	internal class BplImage
	{
		public int W, H;
		public uint[] Argb;
		public bool Indexed;
		public uint[] PalArgb;
	}
}
