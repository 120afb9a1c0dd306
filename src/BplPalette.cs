/*
 * Stores a palette as packed RGB integers and turns each entry into a System.Drawing color.
 */
using System.Drawing;

namespace LordeNo
{
	internal class BplPalette
	{
		public string Key;
		public uint[] Rgb;
		public bool Transp0;

		public Color[] ToColors()
		{
			var o = new Color[Rgb.Length];
			for (int i = 0; i < Rgb.Length; i++)
				o[i] = Color.FromArgb(255, (int)(Rgb[i] >> 16) & 0xff, (int)(Rgb[i] >> 8) & 0xff, (int)Rgb[i] & 0xff);
			return o;
		}
	}
}
