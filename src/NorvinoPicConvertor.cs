using System.Drawing;

namespace LordeNo
{
    /// <summary>
    /// Turns a .png/.jpg include into ZX screen data: each 8x8 cell gets the two ZX colours most
    /// of its pixels are nearest to (ink and paper, one BRIGHT for both), every pixel the nearer
    /// of the two. Mode 0 gives pixels then attributes, 1 pixels only, 2 attributes only. A
    /// 256x192 image gets the ZX screen line order, any other size plain rows of width/8 bytes.
    /// DarkerFirst makes the darker colour the ink; CompressData packs the result.
    /// </summary>
    class NorvinoPicConvertor
    {
        public short Mode;
        public bool DarkerFirst, CompressData;
        public Image image;
        public byte[] ZXdata;

        public void Image2ZX()
        {
            Bitmap bmp = new Bitmap(image);
            int w = bmp.Width / 8, h = (bmp.Height + 7) / 8;
            byte[] pix = new byte[w * bmp.Height], attr = new byte[w * h];
            bool screen = bmp.Width == 256 && bmp.Height == 192;

            for (int cy = 0; cy < h; cy++)
                for (int cx = 0; cx < w; cx++)
                {
                    int[] cnt = new int[16];
                    for (int y = 0; y < 8 && cy * 8 + y < bmp.Height; y++)
                        for (int x = 0; x < 8; x++)
                            cnt[Nearest(bmp.GetPixel(cx * 8 + x, cy * 8 + y))]++;
                    int a = 0, b = -1;
                    for (int i = 1; i < 16; i++) if (cnt[i] > cnt[a]) a = i;
                    // the second colour must share a's BRIGHT (black counts as both)
                    for (int i = 0; i < 16; i++)
                        if (i != a && cnt[i] > 0 && (((i ^ a) & 8) == 0 || (i & 7) == 0 || (a & 7) == 0) && (b == -1 || cnt[i] > cnt[b])) b = i;
                    if (b == -1) b = a;
                    int ink = a, paper = b;
                    if (DarkerFirst == (Luma(a) > Luma(b))) { ink = b; paper = a; }
                    attr[cy * w + cx] = (byte)(((ink | paper) & 8) << 3 | (paper & 7) << 3 | ink & 7);

                    for (int y = 0; y < 8 && cy * 8 + y < bmp.Height; y++)
                    {
                        int py = cy * 8 + y, v = 0;
                        for (int x = 0; x < 8; x++)
                        {
                            Color c = bmp.GetPixel(cx * 8 + x, py);
                            if (Dist(c, ink) < Dist(c, paper)) v |= 128 >> x;
                        }
                        int row = screen ? (py & 0xC0) | (py & 7) << 3 | (py & 0x38) >> 3 : py;
                        pix[row * w + cx] = (byte)v;
                    }
                }

            byte[] data;
            if (Mode == 1) data = pix;
            else if (Mode == 2) data = attr;
            else
            {
                data = new byte[pix.Length + attr.Length];
                pix.CopyTo(data, 0);
                attr.CopyTo(data, pix.Length);
            }
            ZXdata = CompressData ? LnxArchive.LnxCompressor.LnxZxCompressV3(data) : data;
        }

        static Color Zx(int i)
        {
            int l = (i & 8) != 0 ? 255 : 215;
            return Color.FromArgb((i & 2) != 0 ? l : 0, (i & 4) != 0 ? l : 0, (i & 1) != 0 ? l : 0);
        }

        static int Dist(Color c, int i)
        {
            Color z = Zx(i);
            int r = c.R - z.R, g = c.G - z.G, b = c.B - z.B;
            return r * r * 3 + g * g * 4 + b * b * 2;
        }

        static int Luma(int i)
        {
            Color z = Zx(i);
            return z.R * 3 + z.G * 6 + z.B;
        }

        static int Nearest(Color c)
        {
            int best = 0;
            for (int i = 1; i < 16; i++) if (Dist(c, i) < Dist(c, best)) best = i;
            return best;
        }
    }
}
