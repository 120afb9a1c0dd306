using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace LordeNo
{
    /// <summary>
    /// #bpl: images to HGFX bit-planes. Pass 1 converts each "#bpl file params" line (Prepare) into
    /// an HGFXBPLdata entry found by file name and DataKey; PassN then writes it. "#bpl lp files iN
    /// [t0]" makes a shared palette of N colours (a .pal file, an indexed image's palette, or the
    /// commonest colours of the images; t0 keeps entry 0 free for transparency) that later images
    /// are matched to, "#bpl rp" drops it. Without a shared palette an indexed PNG keeps its own
    /// indexes and palette, an RGB image gets its commonest colours. "ham8" makes one HAM8 byte a
    /// pixel (8 planes, or chunky with "ch"): 00iiiiii a colour of the first 64 of the palette,
    /// 10/11/01vvvvvv the red/green/blue byte of the colour on its left set to v * 4; each row of
    /// a sprite starts from the palette. "dit" spreads each pixel's error to its neighbours
    /// (Floyd-Steinberg), to the palette or to HAM8.
    /// </summary>
    static class BplTools
    {
        static readonly Dictionary<string, BplPalette> Palettes = new Dictionary<string, BplPalette>();
        static readonly Dictionary<string, DateTime> Converted = new Dictionary<string, DateTime>();
        static BplPalette Shared;
        static Color[] Current;

        public static HGFXBPLconvertor_def LastEntry { private get; set; }

        public static void ResetState()
        {
            Shared = null;
            Current = null;
        }

        public static Color[] CurrentPalette()
        {
            return Shared != null ? Shared.ToColors() : Current;
        }

        /// <summary>
        /// After an image the "#bpl pal" lines write its palette, unless a shared one is loaded.
        /// </summary>
        public static void AfterImage(string[] tokens)
        {
            Current = LastEntry.Palette;
        }

        /// <summary>
        /// The conversion parameters of an image line and the shared palette in force: the key
        /// under which its converted data is kept. Output-only parameters (pal, palbgr, aN-N) are
        /// not part of it.
        /// </summary>
        public static string DataKey(string[] tokens)
        {
            var p = tokens.Skip(2).Select(t => t.ToLower()).Where(t => t != "pal" && t != "palbgr" && !(t.Left(1) == "a" && t.Contains("-")));
            return string.Join(" ", p) + "|" + (Shared == null ? "" : Shared.Key);
        }

        /// <summary>
        /// "#bpl lp ..." loads the shared palette, "#bpl rp" drops it. Pass 1 (build) makes the
        /// palette; the later passes take it from the cache.
        /// </summary>
        public static bool Lp(string[] tokens, bool build, out string err)
        {
            err = "";
            if (tokens[1].ToLower() == "rp")
            {
                Shared = null;
                return true;
            }
            string key = string.Join(" ", tokens.Skip(2)).ToLower();
            if (!build && Palettes.TryGetValue(key, out Shared)) return true;

            int count = 256;
            bool transp0 = false;
            var files = new List<string>();
            foreach (string t in tokens.Skip(2))
            {
                string l = t.ToLower();
                if (l == "t0") transp0 = true;
                else if (l.Length > 1 && l[0] == 'i' && int.TryParse(l.Substring(1), out int n) && n > 0 && n <= 256) count = n;
                else files.Add(t.Trim('"'));
            }
            if (files.Count == 0)
            {
                err = "#bpl lp: no palette file";
                return false;
            }
            uint[] rgb;
            try
            {
                if (files[0].ToLower().EndsWith(".pal"))
                    rgb = ReadPal(File.ReadAllBytes(Resolve(files[0])));
                else
                {
                    BplImage[] im = files.Select(f => Load(Resolve(f))).ToArray();
                    rgb = im.Length == 1 && im[0].Indexed ? im[0].PalArgb.Select(c => c & 0xffffff).ToArray()
                        : Commonest(im.SelectMany(x => x.Argb), count - (transp0 ? 1 : 0));
                    if (transp0 && !(im.Length == 1 && im[0].Indexed)) rgb = new uint[] { 0 }.Concat(rgb).ToArray();
                }
            }
            catch (Exception e)
            {
                err = "#bpl lp: " + e.Message;
                return false;
            }
            Shared = new BplPalette { Key = key, Rgb = rgb.Take(count).ToArray(), Transp0 = transp0 };
            Palettes[key] = Shared;
            return true;
        }

        /// <summary>
        /// Pass 1: converts the image of a "#bpl file params" line into HGFXBPLdata, again only
        /// when the file or the key has changed since the last time.
        /// </summary>
        public static bool Prepare(string[] tokens, out string err)
        {
            err = "";
            string key = DataKey(tokens), file = tokens[1], path = Resolve(file);
            if (!File.Exists(path))
            {
                err = "Image \"" + file + "\" not exist.";
                return false;
            }
            int entry = AssemblerEditor.HGFXBPL_SearchByNameKey(file, key);
            if (entry != -1 && Converted.TryGetValue(path + "|" + key, out DateTime d) && d == File.GetLastWriteTime(path)) return true;

            var h = new HGFXBPLconvertor_def { File = file, PalKey = key, BPL = -1 };
            bool all = false, ham8 = false, dit = false;
            foreach (string t in tokens.Skip(2).Select(x => x.ToLower()))
            {
                int n = -1;
                if (t.Length > 1 && char.IsDigit(t[1])) int.TryParse(t.Substring(1), out n);
                switch (t == "pal" || t == "palbgr" || (t.Left(1) == "a" && t.Contains("-")) ? "" : n >= 0 ? t.Left(1) : t)
                {
                    case "": break;
                    case "p": h.BPL = Math.Min(n, 8); break;
                    case "w": h.SpriteW = n; break;
                    case "h": h.SpriteH = n; break;
                    case "t": h.Transparency = n; break;
                    case "mask": h.Mask = true; break;
                    case "fl": h.hFill256 = true; break;
                    case "ch": h.BPL = 0; break;
                    case "rev": h.ReverseBPL = true; break;
                    case "c": all = true; break;
                    case "cb": h.CompressBpl = true; break;
                    case "ham8": ham8 = true; break;
                    case "dit": dit = true; break;
                    default:
                        err = "#bpl: parameter \"" + t + "\" not supported";
                        return false;
                }
            }

            BplImage im;
            try { im = Load(path); }
            catch (Exception e)
            {
                err = "Image \"" + file + "\": " + e.Message;
                return false;
            }
            if (ham8 && h.BPL != 0) h.BPL = 8;
            if (h.SpriteW == 0) h.SpriteW = im.W;
            if (h.SpriteH == 0) h.SpriteH = im.H;
            if (h.BPL != 0 && ((h.SpriteW & 7) != 0 || h.SpriteH == 0 || im.W % h.SpriteW != 0 || im.H % h.SpriteH != 0))
            {
                err = "Bad Bitplane Parameters (sprite size)";
                return false;
            }

            uint[] pal = Shared != null ? Shared.Rgb : im.Indexed && !ham8 ? im.PalArgb.Select(c => c & 0xffffff).ToArray()
                : Commonest(im.Argb, ham8 ? 64 : h.BPL > 0 ? 1 << h.BPL : 256);
            if (ham8) pal = pal.Take(64).ToArray();
            var exact = new Dictionary<uint, byte>();
            if (Shared == null && im.Indexed && !ham8)
                for (int i = im.PalArgb.Length - 1; i >= 0; i--) exact[im.PalArgb[i]] = (byte)i;
            byte[] px = new byte[im.Argb.Length];
            int[] spread = new int[px.Length * 3];
            uint prev = 0;
            for (int i = 0; i < px.Length; i++)
            {
                uint c = im.Argb[i];
                if (exact.TryGetValue(c, out byte x)) px[i] = x;
                else if (c >> 24 < 128) { px[i] = (byte)h.Transparency; prev = h.Transparency < pal.Length ? pal[h.Transparency] : 0; }
                else
                {
                    // The colour wanted here (with the error spread to it), then the nearest palette
                    // colour or, in HAM8, one byte of the colour on the left changed if that is nearer.
                    // k is the image's blue, green, red byte; HGFX colours are 0xBBGGRR, so blue takes 01.
                    uint want = 0;
                    for (int k = 0; k < 3; k++) want |= (uint)Math.Max(0, Math.Min(255, (int)(c >> 8 * k & 255) + spread[i * 3 + k])) << 8 * k;
                    px[i] = Nearest(want, pal, Shared != null && Shared.Transp0 ? 1 : 0);
                    uint got = pal[px[i]];
                    for (int k = 0; ham8 && i % im.W % h.SpriteW != 0 && k < 3; k++)
                    {
                        uint v = (uint)Math.Min(63, ((want >> 8 * k & 255) + 2) >> 2), ham = prev & ~(255u << 8 * k) | v << 8 * k + 2;
                        if (Dist(want, ham) < Dist(want, got)) { got = ham; px[i] = (byte)(new[] { 0x40, 0xC0, 0x80 }[k] | v); }
                    }
                    prev = got;
                    for (int k = 0; dit && k < 3; k++)
                    {
                        int e = (int)(want >> 8 * k & 255) - (int)(got >> 8 * k & 255), col = i % im.W;
                        if (col + 1 < im.W) spread[(i + 1) * 3 + k] += e * 7 / 16;
                        if (i + im.W >= px.Length) continue;
                        if (col > 0) spread[(i + im.W - 1) * 3 + k] += e * 3 / 16;
                        spread[(i + im.W) * 3 + k] += e * 5 / 16;
                        if (col + 1 < im.W) spread[(i + im.W + 1) * 3 + k] += e / 16;
                    }
                }
            }
            int used = px.Length == 0 ? 1 : px.Max() + 1;
            if (h.BPL == -1)
                for (h.BPL = 1; (1 << h.BPL) < used; h.BPL++) { }
            int colours = ham8 ? pal.Length : h.BPL == 0 ? used : 1 << h.BPL;
            h.Palette = Enumerable.Range(0, colours).Select(i => i < pal.Length ? Color.FromArgb(255, Color.FromArgb((int)pal[i])) : Color.Black).ToArray();
            h.Data = LnxCompiler.HGFX_BMP_Convert(h, px, im.W, im.H);
            if (all) h.Data = LnxArchive.LnxCompressor.LnxZxCompressV3(h.Data);

            if (LnxCompiler.HGFXBPLdata == null) LnxCompiler.HGFXBPLdata = new List<HGFXBPLconvertor_def>();
            if (entry != -1) LnxCompiler.HGFXBPLdata[entry] = h;
            else LnxCompiler.HGFXBPLdata.Add(h);
            Converted[path + "|" + key] = File.GetLastWriteTime(path);
            return true;
        }

        static string Resolve(string file)
        {
            return LnxCompiler.ResolveModulePath(LnxCompiler.ProjectPath, file.Trim('"'));
        }

        static BplImage Load(string path)
        {
            // Through a stream: libgdiplus opens a path itself, past MONO_IOMAP.
            using (var fs = File.OpenRead(path))
            using (var src = Image.FromStream(fs))
            using (var argb = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(argb)) g.DrawImage(src, 0, 0, src.Width, src.Height);
                var im = new BplImage { W = argb.Width, H = argb.Height, Argb = new uint[argb.Width * argb.Height] };
                for (int y = 0; y < im.H; y++)
                    for (int x = 0; x < im.W; x++)
                        im.Argb[y * im.W + x] = (uint)argb.GetPixel(x, y).ToArgb();
                using (Bitmap idx = LnxCompiler.TryRebuildIndexedPng(path, argb))
                    if (idx != null)
                    {
                        im.Indexed = true;
                        im.PalArgb = idx.Palette.Entries.Select(c => (uint)c.ToArgb()).ToArray();
                    }
                return im;
            }
        }

        /// <summary>
        /// JASC-PAL text ("JASC-PAL", version, count, then "r g b" lines) or plain RGB triples.
        /// </summary>
        static uint[] ReadPal(byte[] b)
        {
            string t = System.Text.Encoding.ASCII.GetString(b);
            if (t.StartsWith("JASC-PAL"))
                return t.Split('\n').Skip(3).Select(l => l.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(p => p.Length >= 3).Select(p => (uint)(int.Parse(p[0]) << 16 | int.Parse(p[1]) << 8 | int.Parse(p[2]))).ToArray();
            return Enumerable.Range(0, b.Length / 3).Select(i => (uint)(b[i * 3] << 16 | b[i * 3 + 1] << 8 | b[i * 3 + 2])).ToArray();
        }

        // The n commonest opaque colours, most used first.
        static uint[] Commonest(IEnumerable<uint> argb, int n)
        {
            return argb.Where(c => c >> 24 >= 128).GroupBy(c => c & 0xffffff).OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
                .Take(n).Select(g => g.Key).ToArray();
        }

        static byte Nearest(uint c, uint[] pal, int from)
        {
            int best = from, bestD = int.MaxValue;
            for (int i = from; i < pal.Length && i < 256; i++)
            {
                int d = Dist(c, pal[i]);
                if (d < bestD) { bestD = d; best = i; }
            }
            return (byte)best;
        }

        static int Dist(uint c, uint p)
        {
            int r = (int)(c >> 16 & 255) - (int)(p >> 16 & 255), g = (int)(c >> 8 & 255) - (int)(p >> 8 & 255), b = (int)(c & 255) - (int)(p & 255);
            return r * r * 3 + g * g * 4 + b * b * 2;
        }
    }
}
