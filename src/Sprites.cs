using System;
using System.Runtime.CompilerServices;

namespace LordeNo;

// Timex HGFX sprite accelerator ([TSH2] section 7).
//
// Composites the 128 sprites over each HGFX screen line by line into a front and a back layer.
// Collision of non-transparent pixels of two sprites sets the flag register and the 128-bit
// collision map and, on the first collision of a frame, raises EINT source 7.
public static class Sprites {
    public const int W = 720;    // 720 pixels per line
    public const int H = 576;    // 576 lines

    // Register page types
    private const byte P_NONE = 0, P_REG = 1, P_TAB = 2, P_PAT = 3, P_PAL = 4;

    // Per-line geometry: sx pixels and sy lines per sprite pixel, ox, oy top-left of the
    // sprite area, clipL/R, clipT/B the clip rectangle.
    private static int sx, sy, ox, oy, clipL, clipR, clipT, clipB, patLimit;

    // [TSH2] 7.1 register page; a cleared bit 4-7 maps the corresponding region.
    public static int Mode = 0;
    public static int RegBase = 0x6100, TabBase = 0x6200, PatBase = 0x6A00, PalBase = 0x8A00;

    public static readonly byte[] Regs = new byte[64];
    public static readonly byte[] Table = new byte[2048];

    // Pattern memory: 32 KB for banks 0-3, the upper 32 KB (banks 4-7) only with extra patterns;
    // ScreenCopy loads into the upper half.
    public static readonly byte[] Patterns = new byte[65536];
    public static readonly byte[] Palette = new byte[768];

    private static readonly uint[] PalCache = new uint[256];
    private static bool PalCacheRGB = false;
    // The rebuild tests the RGB flag and the dirty flag.
    private static bool PalDirty = true;

    // Which page type a 256-byte page of the address space shows.
    public static readonly byte[] PageOwner = new byte[256];

    // Frame buffers. Front: sprite over the ULA layer; Back: sprite behind the layer
    // (priority bit set).
    public static readonly uint[] Front = new uint[W * H];
    public static readonly uint[] Back = new uint[W * H];

    // Stable copies after all lines rendered
    public static readonly uint[] FrontShow = new uint[W * H];
    public static readonly uint[] BackShow = new uint[W * H];
    public static volatile bool ShowValid = false;
    public static volatile int ShowHgfxMode = 0;
    public static volatile bool BackShowHasPixels = false;

    private static readonly bool[] LineDirty = new bool[H];
    private static bool FrameHadPixels = false; // any sprite pixel in the frame
    private static bool FrameHadBack = false; // any priority=on sprite pixel in the frame

    private static int NextLine = 0;
    private static int FrameHgfxMode = 0;

    // Collision flags and map, published at the end of the frame ([TSH2] 7.3.4).
    // CollWith = lowest-indexed sprite a sprite collided with.
    private static readonly byte[] CollMap = new byte[16];
    private static readonly byte[] CollWith = new byte[128];
    private static bool CollAny = false;

    // ---------- register access from the bus

    public static bool Enabled => (Mode & 0x01) != 0;

    public static void Reset() {
        Mode = 0;
        RegBase = 0x6100; TabBase = 0x6200; PatBase = 0x6A00; PalBase = 0x8A00;
        Array.Clear(Regs);
        Array.Clear(Table);
        PalDirty = true;
        RebuildPages();
        Array.Clear(CollMap);
        CollAny = false;
        ClearLayers();
        ShowValid = false;
        NextLine = 0;
    }

    private static void ClearLayers() {
        Array.Clear(Front);
        Array.Clear(Back);
        Array.Clear(LineDirty);
        FrameHadPixels = false;
    }

    public static void WritePort(int Port, int Value) {
        switch (Port) {
            case 0x70: Mode = Value & 0xFF; break;
            case 0x71: RegBase = (Value & 0xFF) << 8; break;
            case 0x72: TabBase = (Value & 0xFF) << 8; break;
            case 0x73: PatBase = (Value & 0xFF) << 8; break;
            case 0x74: PalBase = (Value & 0xFF) << 8; break;
            default: return;
        }
        RebuildPages();
    }

    private static void RebuildPages() {
        Array.Clear(PageOwner);
        if (!Enabled) return;
        // Later calls overwrite earlier ones, so where regions overlap the registers win over the
        // table, the table over patterns and patterns over the palette.
        if ((Mode & 0x10) == 0) SetPages(PalBase, 768, P_PAL);
        if ((Mode & 0x20) == 0) SetPages(PatBase, 8192, P_PAT);
        if ((Mode & 0x40) == 0) SetPages(TabBase, 2048, P_TAB);
        if ((Mode & 0x80) == 0) SetPages(RegBase, 256, P_REG);
    }

    private static void SetPages(int Base, int Size, byte Owner) {
        // Regions are cut at the top of the 64 KB address space.
        for (int a = Base; a < Base + Size && a < 65536; a += 256)
            PageOwner[a >> 8] = Owner;
    }

    // Register page read. Returns false when the cycle is not serviced and the memory
    // underneath answers (only the 64 defined registers are mapped within the register area).
    public static bool Read(int Adr, out byte Value) {
        Value = 0xFF;
        byte Owner = PageOwner[Adr >> 8];
        if (Owner == P_REG) {
            if ((Adr & 0xFF) >= 64) return false;
            Value = Regs[Adr & 0x3F];
            return true;
        }
        if (Owner == P_TAB) { // the attribute table is fully
            Value = Table[Adr - TabBase]; // page-mapped and readable.
            return true;
        }
        if (Owner == P_PAT) {
            // The window shows one 8 KB bank; bank 3 puts the window start at pattern offset
            // 0x6000.
            int Off = PatBankOffset(); Value = Off < 0 ? (byte)0 : Patterns[Off + Adr - PatBase];
            return true;
        }
        if (Owner == P_PAL) { // beyond 768 bytes the memory underneath answers
            int P = Adr - PalBase; if (P >= 768) return false;
            Value = Palette[P];
            return true;
        }
        return false;
    }
    public static bool Write(int Adr, byte Value) {
        byte Owner = PageOwner[Adr >> 8];
        if (Owner == P_REG) {
            if ((Adr & 0xFF) >= 64) return false;
            Regs[Adr & 0x3F] = Value;
            return true;
        }
        if (Owner == P_TAB) { Table[Adr - TabBase] = Value; return true; }
        if (Owner == P_PAT) { int Off = PatBankOffset(); if (Off >= 0) Patterns[Off + Adr - PatBase] = Value; return true; }
        if (Owner == P_PAL) { int P = Adr - PalBase; if (P >= 768) return false; Palette[P] = Value; PalDirty = true; return true; }
        return false;
    }

    // Bank select 0-3 always; >= 4 only with extra pattern memory, otherwise
    // reads and writes have no effect.
    private static int PatBankOffset() {
        int Bank = Regs[0x09] & 7;
        if (Bank >= 4 && !ExtraPatterns()) return -1;
        return Bank * 0x2000;
    }

    // Pattern loads into the upper 32 KB; ignored while extra patterns are active.
    public static void ScreenCopy(int Screen, int Adr, byte Value) {
        if ((Mode & 0x02) != 0 && ExtraPatterns()) return;
        if (Adr < 0 || Adr >= 0x4000) return;
        // Screen 0 lands at 0x8000 and screen 1 at 0xC000.
        Patterns[0x8000 + (Screen << 14) + Adr] = Value;
    }

    private static bool ExtraPatterns() {
        int M = HgfxMode();
        // Extra pattern memory needs mode bit 1 and HGFX mode 6 to 9.
        return (Mode & 0x02) != 0 && M >= 6 && M <= 9;
    }

    // HGFX mode index ([TSH2] Table 7.1): 0 outside HGFX without Video layer,
    // 3 or 4 for graphics mode 0, 5-9 the graphics mode, or -1.
    public static int HgfxMode() {
        if (!ULA.HGFX_On) {
            return (ULA.GraphicsMode == 0 && !ULA.TimexVideoEnable) ? 0 : -1;
        }
        int GM = ULA.GraphicsMode;
        return GM == 0 ? (ULA.HGFX_HiRes ? 4 : 3) : (GM >= 5 && GM <= 9 ? GM : -1);
    }

    private static void ModeOrigin(int HgfxMode, out int X, out int Y) {
        switch (HgfxMode) {
            case 0: case 3: case 4: case 5: X = 0x68; Y = 0x60; break;
            case 6: X = 0x0; Y = 0x0F; break;
            default: X = 0; Y = 0; break;                     // no hstart/vstart
        }
    }

    // Extent of the shown area in pixels, set by the HGFX mode.
    public static void ShownRect(int HgfxMode, out int X, out int Y, out int Wd, out int Ht) {
        switch (HgfxMode) {
            case 0: case 3: case 4: case 5: X = 40; Y = 48; Wd = 640; Ht = 480; break;
            case 6: X = 0; Y = 0x0F; Wd = W; Ht = 546; break;
            default: X = 0; Y = 0; Wd = W; Ht = H; break;
        }
    }

    public static bool Active() => Enabled && ULA.SelectedModel == 128 && HgfxMode() >= 0;

    // Frame renderer: render lines NextLine through Line (inclusive).
    public static void Advance(int Line) {
        if (Line >= H) Line = H - 1;
        // The HGFX mode is latched on the first line so every line of a frame uses the same origin
        // and shown area.
        if (NextLine == 0) FrameHgfxMode = HgfxMode();
        while (NextLine <= Line) {
            RenderLine(NextLine++);
        }
    }

    // End of frame: render up to the last line, publish shown area & collisions.
    public static void FrameEnd() {
        bool InHgfx = Active();
        if (InHgfx) {
            if (NextLine == 0) FrameHgfxMode = HgfxMode();
            while (NextLine < H) RenderLine(NextLine++);
        }

        // Collision flags: bit 0 of register 0x0F, map in registers 0x10-0x1F, collider in
        // byte 13 of each colliding sprite's attribute entry.
        Regs[0x0F] = (byte)((Regs[0x0F] & ~1) | (CollAny ? 1 : 0));
        for (int I = 0; I < 16; I++) Regs[0x10 + I] = CollMap[I];
        for (int I = 0; I < 128; I++)
            if (((CollMap[I >> 3] >> (I & 7)) & 1) != 0) Table[I * 16 + 13] = CollWith[I];
        // Cleared after publishing so the next frame collects collisions from scratch.
        Array.Clear(CollMap);
        CollAny = false;

        // Frames without any sprite pixel publish nothing and clear ShowValid, so stale copies are
        // not shown.
        if (InHgfx && FrameHadPixels) {
            Array.Copy(Front, FrontShow, Front.Length);
            Array.Copy(Back, BackShow, Back.Length);
            ShowHgfxMode = FrameHgfxMode;
            BackShowHasPixels = FrameHadBack;
            ShowValid = true;
        } else {
            ShowValid = false;
        }
        FrameHadPixels = false;
        FrameHadBack = false;
        NextLine = 0;
    }

    private static int Get16(byte[] B, int Off) => B[Off] | (B[Off + 1] << 8);
    /// <summary>
    /// Positions are signed 16-bit, so sprites can start left of or above the origin.
    /// </summary>
    private static int GetS16(byte[] B, int Off) => (short)(B[Off] | (B[Off + 1] << 8));

    // Palette RAM; the RGB flag selects whether an entry is stored as R,G,B or B,G,R.
    public static void SetColor(int I, int R, int G, int B) {
        int J = (I & 0xFF) * 3;
        bool Rgb = ULA.HGFX_RGB_palette;
        Palette[J] = (byte)(Rgb ? R : B);
        Palette[J + 1] = (byte)G;
        Palette[J + 2] = (byte)(Rgb ? B : R);
        PalDirty = true;
    }

    public static void GetColor(int I, out int R, out int G, out int B) {
        int J = (I & 0xFF) * 3;
        bool Rgb = ULA.HGFX_RGB_palette;
        R = Rgb ? Palette[J] : Palette[J + 2];
        G = Palette[J + 1];
        B = Rgb ? Palette[J + 2] : Palette[J];
    }

    private static void UpdatePalCache() {
        bool RGB = ULA.HGFX_RGB_palette;
        // The cache is rebuilt only after a palette write or a change of the RGB flag.
        if (!PalDirty && RGB == PalCacheRGB) return;
        for (int I = 0; I < 256; I++) {
            uint Word0 = Palette[I * 3], G = Palette[I * 3 + 1], Word2 = Palette[I * 3 + 2];
            uint R = RGB ? Word0 : Word2, B = RGB ? Word2 : Word0;
            // Packed with red in the low byte and alpha 0xFF in the top byte.
            PalCache[I] = 0xFF000000 | R | (G << 8) | (B << 16);
        }
        PalCacheRGB = RGB;
        PalDirty = false;
    }

    // Geometry of the current line; clip carries the sprite area (left, top, right, bottom).
    private static void SetupGeometry(int HgfxMode) {
        byte G0 = Regs[0x00];
        sx = (G0 & 0x04) != 0 ? 2 : 1;
        sy = (G0 & 0x08) != 0 ? 2 : 1;
        int HStart = 0, VStart = 0;
        if ((G0 & 0x10) != 0) ModeOrigin(HgfxMode, out HStart, out VStart);
        int X = GetS16(Regs, 0x01), Y = GetS16(Regs, 0x03);
        int LW = Get16(Regs, 0x05), LH = Get16(Regs, 0x07);
        ox = HStart; oy = VStart;
        // Bit 1 moves the sprite origin by the signed X,Y offset in sprite pixels, scaled by the
        // doubling.
        if ((G0 & 0x02) != 0) { ox += X * sx; oy += Y * sy; }
        clipL = 0; clipR = W; clipT = 0; clipB = H;
        // Bit 0 clips to the sprite area. Example: HStart 0x68 = 104, X = 10, sx = 2 gives clipL =
        // 124.
        if ((G0 & 0x01) != 0) {
            clipL = Math.Max(clipL, HStart + X * sx);
            clipT = Math.Max(clipT, VStart + Y * sy);
            clipR = Math.Min(clipR, HStart + (X + LW) * sx);
            clipB = Math.Min(clipB, VStart + (Y + LH) * sy);
        }
        // Without extra patterns, pattern addresses from 0x8000 up read as 0.
        patLimit = ExtraPatterns() ? 0x10000 : 0x8000;
    }

    private static void RenderLine(int Yy) {
        // With vertical doubling every odd line is a copy of the line above it.
        if (sy == 2 && (Yy & 1) == 1 && Yy > 0) { CopyLine(Yy - 1, Yy); return; }

        UpdatePalCache();
        SetupGeometry(FrameHgfxMode);
        int Off = Yy * W;
        // Lines are cleared lazily: only a line that received pixels is wiped before it is drawn
        // again, so empty lines cost nothing per frame.
        if (LineDirty[Yy]) { Array.Clear(Front, Off, W); Array.Clear(Back, Off, W); LineDirty[Yy] = false; }
        // The clear above must come first so that rows outside the clip rectangle end up empty
        // rather than keeping last frame's pixels.
        if (Yy < clipT || Yy >= clipB) return;

        // Build the visible row snapshots in ascending order of the sprite number
        int N = 0;
        for (int I = 0; I < 128; I++) {
            int O = I * 16; byte Flags = Table[O];
            if ((Flags & 1) == 0) continue;
            int Zoom = (Flags & 0x20) != 0 ? 2 : 1;
            // A height byte of 0 means 256 rows. Example: 16 rows, zoom 2, sy 2 gives 64 screen
            // lines.
            int Vv = Table[O + 7]; if (Vv == 0) Vv = 256;
            int Ty0 = oy + GetS16(Table, O + 4) * sy, Ht = Vv * Zoom * sy;
            if (Yy < Ty0 || Yy >= Ty0 + Ht) continue;
            int H1 = Table[O + 6]; if (H1 == 0) H1 = 256;
            int Tx0 = ox + GetS16(Table, O + 2) * sx, Wd = H1 * Zoom * sx;
            int L = Math.Max(Tx0, clipL), Rr = Math.Min(Tx0 + Wd, clipR);
            if (L >= Rr) continue;
            // Example: 10 lines into the sprite with sy = 2 and zoom 2 gives row 2.
            int Row = (Yy - Ty0) / sy / Zoom;
            if ((Flags & 0x08) != 0) Row = Vv - 1 - Row; // pattern stored upside down ([TSH2] 7.3.1)
            bool B4 = (Flags & 0x02) != 0;
            // In 4-bit mode two pixels share a byte and an odd width rounds up: width 5 takes 3
            // bytes per row.
            int ByteWidth = B4 ? (H1 + 1) >> 1 : H1;
            ref SprRow R = ref Rows[I];
            R.Left = L; R.Right = Rr; R.X0 = Tx0;
            R.RowAdr = Get16(Table, O + 8) + Row * ByteWidth;
            R.SizeX = H1; R.Zoom = Zoom; R.ColOff = Table[O + 1]; R.Flags = Flags;
            R.Bpp4 = B4; R.MirrorX = (Flags & 0x04) != 0; R.Transp = (Flags & 0x10) != 0;
            LineSprites[N++] = I;
        }
        if (N == 0) return;

        int SpanL = W, SpanR = 0;
        for (int I = 0; I < N; I++) { int St = LineSprites[I]; ref SprRow R = ref Rows[St]; if (R.Left < SpanL) SpanL = R.Left; if (R.Right > SpanR) SpanR = R.Right; }
        // Only the span covered by this line's sprites is reset; LineOwner outside it is never
        // read, so stale entries there do no harm.
        for (int I = SpanL; I < SpanR; I++) LineOwner[I] = -1;
        // Sprites are drawn in ascending number and each opaque pixel overwrites the last, so the
        // highest-numbered sprite owns a contested pixel.
        for (int I = 0; I < N; I++) {
            int St = LineSprites[I];
            ref SprRow R = ref Rows[St];
            for (int X = R.Left; X < R.Right; X++) {
                int V = PixelValue(ref R, X);
                if (V < 0) continue;
                LineColor[X] = PalCache[V];
                LineOwner[X] = (short)St;
            }
        }
        bool Any = false;
        for (int X = SpanL; X < SpanR; X++) {
            int St = LineOwner[X];
            if (St >= 0) {
                // The owning sprite's priority bit (0x40) alone picks the layer; a lower sprite
                // hidden under it leaves no trace in either layer.
                if ((Table[St * 16] & 0x40) != 0) { Back[Off + X] = LineColor[X]; FrameHadBack = true; }
                else Front[Off + X] = LineColor[X];
                Any = true;
            }
        }
        if (Any) { LineDirty[Yy] = true; FrameHadPixels = true; }
        if (N > 1) TestCollisions(N);
    }

    private static int PixelValue(ref SprRow R, int X) {
        // Example: 9 pixels from the left edge with sx = 2 and zoom 2 gives pattern column 2.
        int Mx = (X - R.X0) / sx / R.Zoom;
        if (R.MirrorX) Mx = R.SizeX - 1 - Mx;
        if (R.Bpp4) {
            // Addresses wrap at 64 KB; beyond patLimit the byte reads as 0, which is transparent
            // when the flag is set.
            int Address = (R.RowAdr + (Mx >> 1)) & 0xFFFF;
            byte B = Address < patLimit ? Patterns[Address] : (byte)0;
            // The high nibble holds the even (left) pixel.
            int Nib = (Mx & 1) == 0 ? B >> 4 : B & 0xF;
            if (Nib == 0 && R.Transp) return -1;
            // The colour offset shifts the nibble into the palette, wrapping at 256.
            return (R.ColOff + Nib) & 0xFF;
        } else {
            int Address = (R.RowAdr + Mx) & 0xFFFF;
            byte B = Address < patLimit ? Patterns[Address] : (byte)0;
            if (B == 0 && R.Transp) return -1;
            return B;
        }
    }

    // Collision detection with EINT generation ([TSH2] 7.3.4) covering
    // non-transparent pixels of the current line.
    private static void TestCollisions(int Count) {
        for (int I = 0; I < Count; I++) {
            int St = LineSprites[I];
            int E = St * 16;
            int M = Table[E + 12];
            int My = Table[E + 11];
            // Byte 12 is this sprite's collision mask and byte 11 its group; either being zero
            // takes the sprite out of collision testing.
            if (M == 0 || My == 0) continue;
            // A sprite already recorded as colliding with sprite 0 cannot find a lower collider,
            // so it is skipped.
            if ((CollMap[St >> 3] >> (St & 7) & 1) != 0 && CollWith[St] == 0) continue;
            ref SprRow R = ref Rows[St];
            for (int Jj = 0; Jj < Count; Jj++) {
                int Oo = LineSprites[Jj];
                if (Oo == St) continue;
                // LineSprites is ascending, so once Oo reaches the recorded collider no
                // lower-numbered partner can follow on this line.
                if ((CollMap[St >> 3] >> (St & 7) & 1) != 0 && Oo >= CollWith[St]) break;
                if ((M & Table[Oo * 16 + 11]) == 0) continue;
                ref SprRow Sr = ref Rows[Oo];
                int L = Math.Max(R.Left, Sr.Left), Rr = Math.Min(R.Right, Sr.Right);
                bool Real = false;
                // A hit needs at least one shared column where both pixels are opaque; a sprite
                // without the transparency flag counts every column as opaque.
                for (int X = L; X < Rr && !Real; X++)
                    Real = (!R.Transp || PixelValue(ref R, X) >= 0) && (!Sr.Transp || PixelValue(ref Sr, X) >= 0);
                if (!Real) continue;
                // CollAny is only cleared in FrameEnd, so EINT source 7 is raised at most once per
                // frame.
                if (!CollAny) EINT.Raise(7);
                CollAny = true;
                // Keeps the lowest-numbered collider across all lines of the frame.
                if ((CollMap[St >> 3] >> (St & 7) & 1) == 0 || Oo < CollWith[St]) CollWith[St] = (byte)Oo;
                CollMap[St >> 3] |= (byte)(1 << (St & 7));
                break;
            }
        }
    }

    // Copy a rendered line to the current line (odd lines with vertical doubling);
    // a clean source line clears the target only when it is dirty.
    private static void CopyLine(int From, int To) {
        int O1 = From * W, O2 = To * W;
        if (LineDirty[From]) {
            // A copied line holds pixels, so the target must be marked dirty for the next lazy
            // clear.
            Array.Copy(Front, O1, Front, O2, W); Array.Copy(Back, O1, Back, O2, W);
            LineDirty[To] = true;
        } else ClearLineFast(To);
    }

    private static void ClearLineFast(int Yy) {
        if (!LineDirty[Yy]) return;
        Array.Clear(Front, Yy * W, W); Array.Clear(Back, Yy * W, W);
        LineDirty[Yy] = false;
    }

    // Per-line sprite rows, indexed by sprite number.
    private struct SprRow {
        public int Left, Right, X0, RowAdr, SizeX, Zoom, ColOff, Flags;
        public bool Bpp4, MirrorX, Transp;
    }
    private static readonly uint[] LineColor = new uint[W];
    /// <summary>
    /// short so that -1 can mark a pixel with no owner.
    /// </summary>
    private static readonly short[] LineOwner = new short[W];
    private static readonly int[] LineSprites = new int[128];
    private static readonly SprRow[] Rows = new SprRow[128];
}
