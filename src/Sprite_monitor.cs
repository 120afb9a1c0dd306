/*
 * Polls the emulator's static sprite state every 200 ms and shows it in four parts: a status text
 * block, a list with one row per sprite, a pattern preview of the selected sprite and a 16x16
 * palette grid. UpdateAll runs on each timer tick and whenever a checkbox changes. It formats the
 * header from Sprites.Regs, rebuilds the list only when the set of rows changes, and rewrites only
 * the cells or colours that differ; it then calls UpdateDetail and DrawPalette. Both drawing
 * methods hash everything they read and redraw only when that signature changes. Sprites and ULA
 * state is only read, never written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LordeNo
{
    // Non-modal window reflecting the live sprite state: the ZXI 40h/60h/70h windows, the 128 internal sprite slots
    // and the pattern data (the same byte->pel mapping as Sprites.GetColor, whole-picture view, ignoring per-sprite
    // mirror/zoom, so the preview shows the raw pattern data).
    public class Sprite_monitor : Form
    {
        /// <summary>
        /// Side of the preview bitmap in pixels, and also the size used when a width or height byte
        /// in the table is zero, so a zero byte stands for 256.
        /// </summary>
        const int PatBox = 256;
        /// <summary>
        /// Pixel size of one palette swatch; the grid has 16 cells per side, so it is 224 pixels
        /// square.
        /// </summary>
        const int PalCell = 14;

        readonly Label           lblState   = new Label();
        readonly MonListView     lv         = new MonListView();
        readonly CheckBox        chkVisible = new CheckBox();
        readonly CheckBox        chkHex     = new CheckBox();
        readonly PictureBox      picPat     = new PictureBox();
        readonly PictureBox      picPal     = new PictureBox();
        readonly Label           lblDetail  = new Label();
        readonly Label           lblPalInfo = new Label();
        readonly Timer           timer      = new Timer();
        /// <summary>
        /// Signatures of the last drawn preview and palette; a tick whose signature matches skips
        /// the redraw.
        /// </summary>
        uint lastPatSig, lastPalSig;

        readonly List<int>       shown = new List<int>();     // sprite index behind each list row
        /// <summary>
        /// Kept even while the sprite is filtered out of the list, so its row is selected again
        /// when it reappears.
        /// </summary>
        int selected;                                         // last selected sprite index (0..127)

        public Sprite_monitor()
        {
            Text         = "Sprite Monitor";
            Size         = new Size(1060, 680);
            MinimumSize  = new Size(700, 400);
            Font         = new Font("Consolas", 9.0f);
            StartPosition = FormStartPosition.CenterScreen;

            var top = new Panel { Dock = DockStyle.Top, Height = 92 };
            lblState.SetBounds(6, 4, 1000, 64);
            lblState.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            chkVisible.Text = "Only visible";
            chkVisible.SetBounds(6, 68, 120, 20);
            // A checkbox change refreshes at once instead of waiting for the next tick.
            chkVisible.CheckedChanged += delegate { UpdateAll(); };
            chkHex.Text = "HEX";
            chkHex.Checked = true;
            chkHex.SetBounds(130, 68, 60, 20);
            chkHex.CheckedChanged += delegate { UpdateAll(); };
            top.Controls.Add(lblState);
            top.Controls.Add(chkVisible);
            top.Controls.Add(chkHex);

            var right = new Panel { Dock = DockStyle.Right, Width = 280, AutoScroll = true };
            picPat.SetBounds(8, 4, PatBox, PatBox);
            picPat.BorderStyle = BorderStyle.FixedSingle;
            lblDetail.SetBounds(8, 264, PatBox, 92);
            picPal.SetBounds(8, 360, PalCell * 16, PalCell * 16);
            picPal.BorderStyle = BorderStyle.FixedSingle;
            picPal.MouseMove += picPal_MouseMove;
            lblPalInfo.SetBounds(8, 360 + PalCell * 16 + 4, PatBox, 20);
            right.Controls.Add(picPat);
            right.Controls.Add(lblDetail);
            right.Controls.Add(picPal);
            right.Controls.Add(lblPalInfo);

            lv.Dock        = DockStyle.Fill;
            lv.View        = View.Details;
            lv.FullRowSelect = true;
            lv.HideSelection = false;
            lv.MultiSelect = false;
            foreach (var c in new[] { ("#", 40), ("V", 24), ("X", 60), ("Y", 60), ("Size", 70), ("Flags", 70), ("Pattern", 70),
                                      ("ColOff", 56), ("Group", 50), ("Mask", 50), ("Hit", 50) })
                lv.Columns.Add(c.Item1, c.Item2);
            // The row index is mapped through shown to a sprite index before the preview is
            // redrawn.
            lv.SelectedIndexChanged += delegate { if (lv.SelectedIndices.Count > 0) { selected = shown[lv.SelectedIndices[0]]; UpdateDetail(); } };
            Controls.Add(lv);
            Controls.Add(right);
            Controls.Add(top);
            // Docked controls are laid out from the back of the z-order, so bringing the Fill list
            // to the front makes it take only the space the top and right panels leave.
            lv.BringToFront();

            timer.Interval = 200;
            timer.Tick += delegate { UpdateAll(); };
            timer.Start();
            FormClosed += delegate { timer.Stop(); };
            UpdateAll();
        }

        /// <summary>
        /// XORs a whole int in one step rather than byte by byte, so it only serves as a change
        /// detector.
        /// </summary>
        static uint Mix(uint h, int v) { return (h ^ (uint)v) * 16777619u; }          // FNV-1a step, cheap dirty signature

        static void SetText(Control c, string s) { if (c.Text != s) c.Text = s; }     // avoid re-layout/flicker every tick

        /// <summary>
        /// In hex mode the value is masked to the given number of hex digits, so negatives appear
        /// in two's complement: N(-2, 4) gives -2 &amp; FFFFh = "FFFE". With 8 or more digits the
        /// mask is -1 and all 32 bits are kept. Decimal mode ignores the digit count.
        /// </summary>
        string N(int v, int digits) { return chkHex.Checked ? (v & (digits >= 8 ? -1 : (1 << (4 * digits)) - 1)).ToString("X" + digits) : v.ToString(); }

        static int S16(byte[] b, int o) { return (short)(b[o] | (b[o + 1] << 8)); }    // signed word LSB first
        /// <summary>
        /// Unsigned counterpart of S16, in the range 0..65535.
        /// </summary>
        static int U16(byte[] b, int o) { return b[o] | (b[o + 1] << 8); }

        /// <summary>
        /// Registers 16..31 hold one hit bit per sprite, eight sprites per byte, lowest bit first:
        /// sprite 10 is bit 2 of Regs[17].
        /// </summary>
        static bool Hit(int s) { return (Sprites.Regs[16 + (s >> 3)] & (1 << (s & 7))) != 0; }

        /// <summary>
        /// A negative mode means none, 0 is the ZX mode, and any other value is shown as HGFX with
        /// two digits, so 5 becomes "HGFX 05".
        /// </summary>
        static string ModeName(int m)
        {
            if (m < 0) return "no sprite mode";
            if (m == 0) return "ZX 00";
            return "HGFX " + m.ToString("00");
        }

        void UpdateAll()
        {
            // Ticks keep arriving while the window is hidden; returning here skips all work.
            if (!Visible) return;
            bool hex = chkHex.Checked;
            byte[] r = Sprites.Regs;
            int mode = Sprites.Mode, p = r[0];

            string txt = "";
            txt += "Sprites: " + (Sprites.Enabled ? "ON" : "OFF") + "   gZXI 70h=" + N(mode, 2) + (hex ? "h" : "") +
                   "   " + ModeName(Sprites.HgfxMode()) +
                   "   extra 32KB: " + ((mode & 0x02) != 0 ? "bit1=1" : "bit1=0") +
                   "   palette " + (ULA.HGFX_RGB_palette ? "RGB" : "BGR") + "\n";
            // Bits 7..4 of the 70h value each mark one window as off: 80h REG, 40h TAB, 20h PAT,
            // 10h PAL. The bank shown is the low three bits of Regs[9].
            txt += "Windows: REG " + N(Sprites.RegBase, 4) + ((mode & 0x80) != 0 ? "(off)" : "") +
                   "  TAB " + N(Sprites.TabBase, 4) + ((mode & 0x40) != 0 ? "(off)" : "") +
                   "  PAT " + N(Sprites.PatBase, 4) + ((mode & 0x20) != 0 ? "(off)" : "") +
                   " bank " + (r[9] & 7) + "  PAL " + N(Sprites.PalBase, 4) + ((mode & 0x10) != 0 ? "(off)" : "") +
                   (Sprites.Enabled ? "" : "   (windows closed: sprites off)") + "\n";
            // Bits of register 0: 4 and 8 double the X and Y scale, 16 selects the origin, 2 adds
            // the WW corner and 1 enables clipping. The WW rectangle is read from signed X and Y
            // words at 1 and 3 and unsigned W and H words at 5 and 7.
            txt += "Parameters " + N(p, 2) + (hex ? "h" : "") + ": scale " + ((p & 4) != 0 ? 2 : 1) + "x" + ((p & 8) != 0 ? 2 : 1) +
                   ", origin " + ((p & 16) != 0 ? "mode picture" : "HDMI corner") + ((p & 2) != 0 ? " + WW corner" : "") +
                   ", clip " + ((p & 1) != 0 ? "ON" : "off") +
                   "   WW X " + N(S16(r, 1), 4) + " Y " + N(S16(r, 3), 4) +
                   " W " + N(U16(r, 5), 4) + " H " + N(U16(r, 7), 4) + "\n";
            // Every hit sprite is counted, but only the first 12 are listed, followed by "..."
            // when there are more.
            int hitCount = 0; string hits = "";
            for (int s = 0; s < 128; s++) if (Hit(s)) { hitCount++; if (hitCount <= 12) hits += " " + N(s, 2); }
            txt += "Status " + N(r[15], 2) + (hex ? "h" : "") + ": " + ((r[15] & 1) != 0 ? "collision" : "no collision") +
                   "   reported by " + hitCount + (hitCount > 0 ? ":" + hits + (hitCount > 12 ? " ..." : "") : "");
            SetText(lblState, txt);

            // (Re)select the rows to show
            var now = new List<int>();
            // Each sprite owns a 16-byte table entry, and bit 0 of its first byte is the
            // visibility bit the filter tests.
            for (int s = 0; s < 128; s++)
                if (!chkVisible.Checked || (Sprites.Table[s * 16] & 1) != 0)
                    now.Add(s);
            // The row set is compared element by element, so a rebuild happens only when the count
            // or the order differs.
            bool rebuilt = now.Count != shown.Count;
            if (!rebuilt)
                for (int i = 0; i < now.Count; i++) if (now[i] != shown[i]) { rebuilt = true; break; }
            // Records whether BeginUpdate was called, by the rebuild or by the first changed row,
            // so EndUpdate runs exactly once.
            bool started = false;
            if (rebuilt)
            {
                lv.BeginUpdate();
                started = true;
                lv.Items.Clear();
                shown.Clear();
                shown.AddRange(now);
                // Rows start with 11 blank cells, matching the column count, and the fill loop
                // below writes their text.
                foreach (int s in shown) lv.Items.Add(new ListViewItem(new string[11]) { UseItemStyleForSubItems = true });
                int i = shown.IndexOf(selected);
                if (i >= 0) lv.Items[i].Selected = true;
            }

            // (Re)fill the rows - only the rows that actually changed, so the view never flickers
            for (int i = 0; i < shown.Count; i++)
            {
                int s = shown[i], o = s * 16;
                int a0 = Sprites.Table[o];
                // Width and height come from entry bytes 6 and 7.
                int w = (Sprites.Table[o + 6] != 0) ? Sprites.Table[o + 6] : PatBox;
                int h = (Sprites.Table[o + 7] != 0) ? Sprites.Table[o + 7] : PatBox;
                // The first character is the depth (bit 1 set gives 4 bits per pixel, else 8),
                // followed by mirror X, mirror Y, transparency, zoom and behind, with a dash when
                // a bit is clear. For a0 = 16h the result is "4X-T--".
                string flags = ((a0 & 2) != 0 ? "4" : "8") + ((a0 & 4) != 0 ? "X" : "-") + ((a0 & 8) != 0 ? "Y" : "-") +
                               ((a0 & 16) != 0 ? "T" : "-") + ((a0 & 32) != 0 ? "Z" : "-") + ((a0 & 64) != 0 ? "B" : "-");
                bool hit = Hit(s);
                // X and Y are signed words at offsets 2 and 4 and the pattern address is the word
                // at 8. The colour offset is byte 1, group is 11 and mask is 12. The partner at 13
                // is shown only while the sprite's hit bit is set.
                string[] row = {
                    N(s, 2),
                    (Sprites.Table[o] & 1) != 0 ? "*" : "",
                    N(S16(Sprites.Table, o + 2), 4),
                    N(S16(Sprites.Table, o + 4), 4),
                    N(w, 2) + "x" + N(h, 2),
                    flags,
                    N(U16(Sprites.Table, o + 8), 4),
                    N(Sprites.Table[o + 1], 2),
                    N(Sprites.Table[o + 11], 2),
                    N(Sprites.Table[o + 12], 2),
                    hit ? N(Sprites.Table[o + 13], 2) : ""
                };
                var li = lv.Items[i];
                // Hit rows are tinted and hidden sprites are greyed.
                var back = hit ? Color.MistyRose : SystemColors.Window;
                var fore = (a0 & 1) != 0 ? SystemColors.WindowText : Color.Gray;
                // Colours are checked first, then cells until the first difference, so an
                // unchanged row costs no writes.
                bool diff = li.BackColor != back || li.ForeColor != fore;
                for (int c = 0; c < row.Length && !diff; c++) diff = li.SubItems[c].Text != row[c];
                if (diff)
                {
                    if (!started) { lv.BeginUpdate(); started = true; }
                    for (int c = 0; c < row.Length; c++) if (li.SubItems[c].Text != row[c]) li.SubItems[c].Text = row[c];
                    if (li.BackColor != back) li.BackColor = back;
                    if (li.ForeColor != fore) li.ForeColor = fore;
                }
            }
            if (started) lv.EndUpdate();

            UpdateDetail();
            DrawPalette();
        }

        // --- Pattern preview of the selected sprite -------------------------------

        void UpdateDetail()
        {
            // Masking keeps the entry offset inside the 128-entry table.
            int s = selected & 127, o = s * 16;
            int a0 = Sprites.Table[o];
            int w = (Sprites.Table[o + 6] != 0) ? Sprites.Table[o + 6] : PatBox;
            int h = (Sprites.Table[o + 7] != 0) ? Sprites.Table[o + 7] : PatBox;
            bool ws = (a0 & 2) != 0, transp = (a0 & 16) != 0;
            bool hex = chkHex.Checked;
            int pat = U16(Sprites.Table, o + 8);
            int colo = Sprites.Table[o + 1];
            // In 4bpp mode two pixels share a byte and odd widths round up: a width of 5 takes 3
            // bytes per row.
            int bytesPerRow = ws ? (w + 1) / 2 : w;
            // This is the largest integer scale that fits the larger side into 256: a 16x32 sprite
            // gets 256/32 = 8, and any side above 128 gives 1.
            int zoom = Math.Max(1, PatBox / Math.Max(w, h));

            // Covers everything the preview and its label depend on. A match with an existing
            // image returns before the label is updated too.
            uint sig = 2166136261u;
            sig = Mix(sig, s); sig = Mix(sig, chkHex.Checked ? 1 : 0); sig = Mix(sig, ULA.HGFX_RGB_palette ? 1 : 0);
            for (int i = 0; i < 16; i++) sig = Mix(sig, Sprites.Table[o + i]);
            // Pattern addresses wrap at 64 KB, the same way as in the drawing loop.
            for (int i = 0, n = bytesPerRow * h; i < n; i++) sig = Mix(sig, Sprites.Patterns[(pat + i) & 0xFFFF]);
            for (int i = 0; i < 768; i++) sig = Mix(sig, Sprites.Palette[i]);
            sig = Mix(sig, Hit(s) ? 1 : 0);
            if (sig == lastPatSig && picPat.Image != null) return;
            lastPatSig = sig;
            var bmp = new Bitmap(PatBox, PatBox, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(SystemColors.Control);
                using (var b = new SolidBrush(Color.Black))
                    for (int row = 0; row < h; row++)
                        for (int x = 0; x < w; x++)
                        {
                            int idx;
                            if (ws)
                            {
                                int by = Sprites.Patterns[(pat + row * bytesPerRow + (x >> 1)) & 0xFFFF];
                                // The high nibble is the even, left-hand pixel.
                                int nib = (x & 1) == 0 ? (by >> 4) : (by & 0x0F);
                                // Transparency tests the raw nibble before the offset is added.
                                // The index wraps to 0..255: nibble 3 with offset FEh gives 1.
                                idx = (nib == 0 && transp) ? -1 : (nib + colo) & 0xFF;
                            }
                            else
                            {
                                int by = Sprites.Patterns[(pat + row * bytesPerRow + x) & 0xFFFF];
                                idx = (by == 0 && transp) ? -1 : by;
                            }
                            Color c;
                            if (idx < 0)
                                c = ((x ^ row) & 4) != 0 ? Color.Silver : Color.Gainsboro;      // transparent: checker
                            else
                            {
                                Sprites.GetColor(idx, out int rr, out int gg, out int bb);
                                c = Color.FromArgb(rr, gg, bb);
                            }
                            b.Color = c;
                            g.FillRectangle(b, x * zoom, row * zoom, zoom, zoom);
                        }
            }
            // The new image is assigned before the old one is disposed, so the PictureBox never
            // holds a disposed bitmap.
            var old = picPat.Image; picPat.Image = bmp; if (old != null) old.Dispose();

            // pat >> 13 gives the 8 KB bank number, so pattern 4000h is in bank 2.
            SetText(lblDetail, "Sprite " + N(s, 2) + ((a0 & 1) != 0 ? " visible" : " hidden") + "   " + N(w, 2) + "x" + N(h, 2) + (ws ? " 4bpp" : " 8bpp") +
                   "\npattern " + N(pat, 4) + (hex ? "h" : "") + " (bank " + (pat >> 13) + ")" + (ws ? "  coloff " + N(colo, 2) : "") +
                   "\nflags: " + ((a0 & 4) != 0 ? "mirrorX " : "") + ((a0 & 8) != 0 ? "mirrorY " : "") + ((a0 & 16) != 0 ? "transp " : "") +
                   ((a0 & 32) != 0 ? "zoom2 " : "") + ((a0 & 64) != 0 ? "behind" : "") +
                   "\ngroup " + N(Sprites.Table[o + 11], 2) + (hex ? "h" : "") + "  mask " + N(Sprites.Table[o + 12], 2) + (hex ? "h" : "") +
                   (Hit(s) ? "  hit -> #" + N(Sprites.Table[o + 13], 2) : "") +
                   "\n(preview without mirror/zoom, x" + zoom + ")");
        }

        // --- View of the sprite palette -------------------------------------------

        void DrawPalette()
        {
            // The hex setting is left out because the grid shows no text.
            uint sig = 2166136261u;
            sig = Mix(sig, ULA.HGFX_RGB_palette ? 1 : 0);
            for (int i = 0; i < 768; i++) sig = Mix(sig, Sprites.Palette[i]);
            if (sig == lastPalSig && picPal.Image != null) return;
            lastPalSig = sig;
            var bmp = new Bitmap(PalCell * 16, PalCell * 16, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            using (var b = new SolidBrush(Color.Black))
                for (int i = 0; i < 256; i++)
                {
                    Sprites.GetColor(i, out int r, out int gg, out int bb);
                    b.Color = Color.FromArgb(r, gg, bb);
                    // Colour i goes to column i & 15 and row i >> 4, so 1Fh lands at column 15 of
                    // row 1.
                    g.FillRectangle(b, (i & 15) * PalCell, (i >> 4) * PalCell, PalCell, PalCell);
                }
            var old = picPal.Image; picPal.Image = bmp; if (old != null) old.Dispose();
        }

        void picPal_MouseMove(object sender, MouseEventArgs e)
        {
            // Integer division maps a pixel to a cell; the bounds check drops positions past the
            // grid, such as e.X = 224, which gives cx = 16.
            int cx = e.X / PalCell, cy = e.Y / PalCell;
            if (cx < 0 || cx > 15 || cy < 0 || cy > 15) return;
            int i = cy * 16 + cx;
            Sprites.GetColor(i, out int r, out int g, out int b);
            SetText(lblPalInfo, "colour " + N(i, 2) + (chkHex.Checked ? "h" : "") + ": R " + N(r, 2) + " G " + N(g, 2) + " B " + N(b, 2));
        }
    }

    // ListView with double buffering - the table is rewritten every 200 ms while it is visible
    public class MonListView : ListView
    {
        /// <summary>
        /// DoubleBuffered and SetStyle are protected members of Control, so a subclass is needed to
        /// switch them on.
        /// </summary>
        public MonListView() { DoubleBuffered = true; SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true); }
    }
}
