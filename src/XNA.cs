using System;

namespace LordeNo
{
    /// <summary>
    /// Presenter of the emulated picture. ULA draws into the buffers below (pixels 0xAABBGGRR, red
    /// in the low byte); at each frame start VideoSync builds the frame of the current graphics
    /// mode, lays the Element's sprite layers over it and hands a copy to the window through
    /// Present. Also the on-screen message, the activity LEDs and the remote keyboard.
    /// </summary>
    public static class XNA
    {
        /// <summary>ZX and HGFX 640-wide modes: one row per ULA line, 240 rows (paper at 64,24).</summary>
        public static uint[] colorData = new uint[640 * 240];
        /// <summary>HGFX mode 5, 640 x 480: ULA draws into the temp buffer, VideoSync copies it here.</summary>
        public static uint[] colorDataUHD = new uint[640 * 480];
        public static uint[] colorDataUHDtemp = new uint[640 * 480];
        /// <summary>HGFX modes 6-9, 720 x 576 (6: 720 x 546; 8/9: 360 x 288 in the left half of each row).</summary>
        public static uint[] colorDataPALtemp = new uint[720 * 576];
        /// <summary>1 where the picture has a non-background pixel, indexed like the mode's buffer.</summary>
        public static byte[] BgCover = new byte[720 * 576];

        public static bool Flash = false;
        public static bool Multicolor_pageB = false;
        public static bool Multicolor_change = false;

        public static string Message = "";
        public static string RemoteKeyboard = "";
        /// <summary>Activity LEDs: set to 2 on access, counted down by the window.</summary>
        public static int indicatorTimer_IDEr, indicatorTimer_IDEw, indicatorTimer_SDr, indicatorTimer_SDw, FDMA_indicatorTimer;

        /// <summary>Set by the window: receives a fresh copy of each frame (pixels, width, height).</summary>
        public static Action<uint[], int, int> Present;

        /// <summary>Start-up: fills ULA.ZXColorsUINT from ULA.ZXColors and ULA.VideoAdressTable (screen line to bitmap offset).</summary>
        public static void InitTables()
        {
            for (int i = 0; i < 16; i++)
            {
                System.Drawing.Color c = ULA.ZXColors[i];
                ULA.ZXColorsUINT[i] = 0xFF000000 | ((uint)c.B << 16) | ((uint)c.G << 8) | c.R;
            }
            for (int y = 0; y < 192; y++)
                ULA.VideoAdressTable[y] = ((y & 0xC0) << 5) | ((y & 0x07) << 8) | ((y & 0x38) << 2);
        }

        public static void Info(string Text)
        {
            Message = Text;
        }

        /// <summary>Frame start: GigaScreen page flip, then the finished frame goes to the window.</summary>
        public static void VideoSync()
        {
            if (Multicolor_change)
            {
                Multicolor_pageB = !Multicolor_pageB;
                Multicolor_change = false;
            }
            Action<uint[], int, int> p = Present;
            if (p == null) return;

            int w, h;
            uint[] pic = Picture(ULA.GraphicsMode, out w, out h);
            if (ULA.SelectedModel == ULA.ModelElement && Sprites.ShowValid)
            {
                int x0, y0, sw, sh;
                Sprites.ShownRect(Sprites.ShowHgfxMode, out x0, out y0, out sw, out sh);
                if (sw == w && sh == h)
                {
                    p(Compose(pic, x0, y0, w, h), Sprites.W, Sprites.H);
                    return;
                }
            }
            p(pic, w, h);
        }

        /// <summary>BgCover in the layout of the last Picture.</summary>
        private static readonly byte[] Cover = new byte[720 * 576];

        /// <summary>Copy of the mode's picture with opaque alpha, the 240-line and chunky modes doubled; Cover gets BgCover in the same layout.</summary>
        private static uint[] Picture(int Mode, out int w, out int h)
        {
            uint[] f;
            switch (Mode)
            {
                case 5:
                    Array.Copy(colorDataUHDtemp, colorDataUHD, colorDataUHD.Length);
                    w = 640; h = 480;
                    f = new uint[w * h];
                    for (int i = 0; i < f.Length; i++) { f[i] = colorDataUHD[i] | 0xFF000000; Cover[i] = BgCover[i]; }
                    return f;
                case 6:
                case 7:
                    w = 720; h = Mode == 6 ? 546 : 576;
                    f = new uint[w * h];
                    for (int i = 0; i < f.Length; i++) { f[i] = colorDataPALtemp[i] | 0xFF000000; Cover[i] = BgCover[i]; }
                    return f;
                case 8:
                case 9:
                    w = 720; h = 576;
                    f = new uint[w * h];
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            int s = (y >> 1) * 720 + (x >> 1);
                            f[y * w + x] = colorDataPALtemp[s] | 0xFF000000;
                            Cover[y * w + x] = BgCover[s];
                        }
                    return f;
                default:
                    w = 640; h = 480;
                    f = new uint[w * h];
                    for (int y = 0; y < h; y++)
                    {
                        int s = (y >> 1) * 640;
                        for (int x = 0; x < 640; x++)
                        {
                            f[y * 640 + x] = colorData[s + x] | 0xFF000000;
                            Cover[y * 640 + x] = BgCover[s + x];
                        }
                    }
                    return f;
            }
        }

        /// <summary>
        /// The 720 x 576 sprite frame: the picture at (X0, Y0); front sprites over it, priority
        /// (back) sprites only where the picture shows background.
        /// </summary>
        private static uint[] Compose(uint[] Pic, int X0, int Y0, int W, int H)
        {
            uint[] f = new uint[Sprites.W * Sprites.H];
            for (int y = 0; y < Sprites.H; y++)
                for (int x = 0; x < Sprites.W; x++)
                {
                    int i = y * Sprites.W + x;
                    uint c = Sprites.FrontShow[i];
                    if (c == 0)
                    {
                        int px = x - X0, py = y - Y0;
                        bool inPic = px >= 0 && py >= 0 && px < W && py < H;
                        if (inPic && Cover[py * W + px] != 0) c = Pic[py * W + px];
                        else if (Sprites.BackShow[i] != 0) c = Sprites.BackShow[i];
                        else c = inPic ? Pic[py * W + px] : 0xFF000000;
                    }
                    f[i] = c | 0xFF000000;
                }
            return f;
        }

        // Remote keyboard: RemoteKeyboard is typed one key at a time, each held for KeyFrames frames
        // and released for as many. Digits, capital letters and ' ' are their keys; lower-case 'e' is
        // ENTER, 'x' SYMBOL SHIFT, and 'q' holds CAPS SHIFT with the next key ("qx" = extended mode).
        private const int KeyFrames = 3;
        // Typing waits for a ROM that has read the keyboard (ULA marks KeyboardRead on a port 0xFE
        // read) in StartFrames frames since the reset: a ROM scans it from its first interrupt on,
        // but a key taken while it still prints its start-up screen is dropped.
        private const int StartFrames = 2 * KeyFrames;
        internal static bool KeyboardRead;
        internal static int KeyboardReadFrames;
        internal const char CapsShift = '\u0001', SymbolShift = '\u0002';
        private static readonly string[] KeyRows = { CapsShift + "ZXCV", "ASDFG", "QWERT", "12345", "09876", "POIUY", "\rLKJH", " " + SymbolShift + "MNB" };
        private static int RemoteTimer = 0;
        private static int HeldShift = -1, HeldKey = -1;

        /// <summary>Called once per frame (ULA.UlaSync).</summary>
        public static void Remote()
        {
            if (KeyboardRead && KeyboardReadFrames < StartFrames) KeyboardReadFrames++;
            KeyboardRead = false;
            if (RemoteTimer > 0) { RemoteTimer--; return; }
            if (HeldKey >= 0)
            {
                SetKey(HeldKey, false);
                if (HeldShift >= 0) SetKey(HeldShift, false);
                HeldKey = HeldShift = -1;
                RemoteTimer = KeyFrames;
                return;
            }
            string s = RemoteKeyboard;
            if (string.IsNullOrEmpty(s) || KeyboardReadFrames < StartFrames) return;
            int used = 1;
            char ch = s[0];
            if (ch == 'q' && s.Length > 1)
            {
                HeldShift = KeyOf(CapsShift);
                ch = s[1];
                used = 2;
            }
            HeldKey = KeyOf(ch == 'e' ? '\r' : ch == 'x' ? SymbolShift : char.ToUpperInvariant(ch));
            RemoteKeyboard = s.Substring(used);
            if (HeldKey < 0) { HeldShift = -1; return; }
            if (HeldShift >= 0) SetKey(HeldShift, true);
            SetKey(HeldKey, true);
            RemoteTimer = KeyFrames;
        }

        /// <summary>Matrix position of a key: row * 8 + bit, -1 when it has none.</summary>
        internal static int KeyOf(char Key)
        {
            for (int r = 0; r < 8; r++)
            {
                int b = KeyRows[r].IndexOf(Key);
                if (b >= 0) return r * 8 + b;
            }
            return -1;
        }

        private static void SetKey(int Key, bool Down)
        {
            byte m = (byte)(1 << (Key & 7));
            switch (Key >> 3)
            {
                case 0: ULA.Keyb_FE = Down ? (byte)(ULA.Keyb_FE & ~m) : (byte)(ULA.Keyb_FE | m); break;
                case 1: ULA.Keyb_FD = Down ? (byte)(ULA.Keyb_FD & ~m) : (byte)(ULA.Keyb_FD | m); break;
                case 2: ULA.Keyb_FB = Down ? (byte)(ULA.Keyb_FB & ~m) : (byte)(ULA.Keyb_FB | m); break;
                case 3: ULA.Keyb_F7 = Down ? (byte)(ULA.Keyb_F7 & ~m) : (byte)(ULA.Keyb_F7 | m); break;
                case 4: ULA.Keyb_EF = Down ? (byte)(ULA.Keyb_EF & ~m) : (byte)(ULA.Keyb_EF | m); break;
                case 5: ULA.Keyb_DF = Down ? (byte)(ULA.Keyb_DF & ~m) : (byte)(ULA.Keyb_DF | m); break;
                case 6: ULA.Keyb_BF = Down ? (byte)(ULA.Keyb_BF & ~m) : (byte)(ULA.Keyb_BF | m); break;
                default: ULA.Keyb_7F = Down ? (byte)(ULA.Keyb_7F & ~m) : (byte)(ULA.Keyb_7F | m); break;
            }
        }
    }
}
