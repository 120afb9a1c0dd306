/*
 * Shows a live view of copper state in a window. A timer calls UpdateAll every 200 ms, which
 * refreshes a state label, copies the Signal and Flags bits into two rows of eight checkboxes, and
 * redraws a list of disassembled words. Clicking a checkbox writes its bit back into Copper.Signal
 * or Copper.Flags, and the shared updating flag keeps the refresh from echoing its own writes
 * back. Per-row shadow arrays keep the last text and colours shown, so only changed rows are
 * touched and the list is cleared only when its row count changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LordeNo
{
    public class Copper_monitor : Form
    {
        readonly Label lblState = new Label();
        readonly MonListView lv = new MonListView();
        readonly CheckBox chkHex = new CheckBox();
        readonly CheckBox chkAll = new CheckBox();
        readonly CheckBox chkFollow = new CheckBox();
        /// <summary>
        /// Indexed by bit number, not by screen position; the constructor loop places bit 7
        /// leftmost.
        /// </summary>
        readonly CheckBox[] chkSig = new CheckBox[8];
        readonly CheckBox[] chkFlg = new CheckBox[8];
        readonly Timer timer = new Timer();
        /// <summary>
        /// Set while UpdateAll copies bits into the checkboxes, so the CheckedChanged handlers
        /// return without writing back.
        /// </summary>
        bool updating;
        /// <summary>
        /// rows is the item count currently in the list, and -1 forces the first refresh to build
        /// it; lastPc lets Follow PC scroll only when the program counter moves.
        /// </summary>
        int rows = -1, lastPc = -1;
        bool lastHex = true;
        /// <summary>
        /// Shadow copies of what each row shows; a null in shHex marks a row whose address column
        /// and backgrounds must be rewritten.
        /// </summary>
        readonly string[] shMark = new string[512], shHex = new string[512],
                          shText = new string[512];
        readonly Color[] shBack = new Color[512];    // row background
        readonly Color[] shSwatch = new Color[512];  // colour swatch column

        public Copper_monitor()
        {
            Text = "Copper Monitor";
            Size = new Size(900, 700);
            MinimumSize = new Size(600, 400);
            Font = new Font("Consolas", 9);
            StartPosition = FormStartPosition.CenterScreen;

            Panel top = new Panel { Dock = DockStyle.Top, Height = 140 };
            lblState.SetBounds(6, 4, 880, 64);
            lblState.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            top.Controls.Add(lblState);

            Label l1 = new Label { Text = "SIGNAL (copper->CPU, klik = set/clear)", AutoSize = true,
                                   Location = new Point(6, 72) };
            Label l2 = new Label { Text = "FLAGS (CPU->copper, klik = set/clear)", AutoSize = true,
                                   Location = new Point(6, 96) };
            top.Controls.Add(l1);
            top.Controls.Add(l2);
            for (int i = 0; i < 8; i++)
            {
                // The bit number runs from 7 at i = 0 down to 0, so bit 7 sits at x 300 and bit 0
                // at x 580; Tag carries the bit for the handlers.
                int b = 7 - i;
                chkSig[b] = new CheckBox { Text = b.ToString(), Tag = b,
                                           Location = new Point(300 + i * 40, 70), Width = 38 };
                chkFlg[b] = new CheckBox { Text = b.ToString(), Tag = b,
                                           Location = new Point(300 + i * 40, 94), Width = 38 };
                chkSig[b].CheckedChanged += Sig_Changed;
                chkFlg[b].CheckedChanged += Flg_Changed;
                top.Controls.Add(chkSig[b]);
                top.Controls.Add(chkFlg[b]);
            }

            chkHex.Text = "HEX"; chkHex.Checked = true;
            chkHex.SetBounds(6, 116, 60, 20);
            chkHex.CheckedChanged += (s, e) => UpdateAll();
            chkAll.Text = "All 512"; chkAll.SetBounds(70, 116, 80, 20);
            chkAll.CheckedChanged += (s, e) => UpdateAll();
            chkFollow.Text = "Follow PC"; chkFollow.Checked = true;
            chkFollow.SetBounds(154, 116, 100, 20);
            top.Controls.Add(chkHex); top.Controls.Add(chkAll); top.Controls.Add(chkFollow);

            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.HideSelection = false;
            lv.Columns.Add("", 34);
            lv.Columns.Add("Adr", 50);
            lv.Columns.Add("Hex", 84);
            lv.Columns.Add("", 24);
            lv.Columns.Add("Instruction", 560);

            Controls.Add(lv);
            Controls.Add(top);
            // The Fill-docked list is brought to the front so it takes the space left below the
            // Top panel instead of sliding under it.
            lv.BringToFront();

            timer.Interval = 200;
            timer.Tick += (s, e) => UpdateAll();
            timer.Start();
            FormClosed += (s, e) => timer.Stop();
        }

        void Sig_Changed(object sender, EventArgs e)
        {
            if (updating) return;
            CheckBox c = (CheckBox)sender;
            // Tag 3 gives mask 8; a checked box ORs it in and an unchecked one clears it with the
            // complement.
            int b = 1 << (int)c.Tag;
            if (c.Checked) Copper.Signal |= b; else Copper.Signal &= ~b;
        }
        void Flg_Changed(object sender, EventArgs e)
        {
            if (updating) return;
            CheckBox c = (CheckBox)sender;
            int b = 1 << (int)c.Tag;
            if (c.Checked) Copper.Flags |= b; else Copper.Flags &= ~b;
        }

        void UpdateAll()
        {
            // A hidden form skips all work, including the bit sync.
            if (!Visible) return;
            bool hex = chkHex.Checked;

            string s = Copper.MonStateText(hex);
            if (lblState.Text != s) lblState.Text = s;

            updating = true;
            for (int b = 0; b < 8; b++)
            {
                bool sg = (Copper.Signal & (1 << b)) != 0;
                bool fl = (Copper.Flags & (1 << b)) != 0;
                if (chkSig[b].Checked != sg) chkSig[b].Checked = sg;
                if (chkFlg[b].Checked != fl) chkFlg[b].Checked = fl;
            }
            updating = false;

            // last ends as the highest index holding a nonzero word, or 0 if all are zero.
            int last = 0;
            for (int i = 0; i < 512; i++)
                if (Copper.MonWord(i) != 0) last = i;
            // Unless All 512 is on, one row past the last nonzero word is shown: last = 9 gives 11
            // rows, covering 0 to 10.
            int count = chkAll.Checked ? 512 : Math.Min(512, last + 2);
            // PC is masked to 0..2047; a PC at or past 512 doesn't extend the list and gets no
            // marker or scroll.
            int pc = Copper.PC & 2047;
            int start = Copper.Start & 2047;
            // A PC beyond the shown rows extends the list: count 11 and pc 20 give 21 rows.
            if (pc >= count && pc < 512) count = pc + 1;

            // Collects each branch target Disasm reports through its out value, where a negative
            // value means none; these rows get the L mark.
            var target = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                int t;
                Copper.Disasm(Copper.MonWord(i), hex, out t);
                if (t >= 0) target.Add(t);
            }

            // The address column depends on hex/decimal - drop the cached
            // strings when the mode changes.
            if (hex != lastHex)
            {
                lastHex = hex;
                for (int j = 0; j < shHex.Length; j++) shHex[j] = null;
            }

            bool began = false;
            // A change in row count rebuilds all items with empty sub-items and resets the text
            // shadows, so the loop below rewrites every row, backgrounds included.
            if (count != rows)
            {
                lv.BeginUpdate(); began = true;
                lv.Items.Clear();
                for (int i = 0; i < count; i++)
                {
                    ListViewItem it = new ListViewItem(new string[5]);
                    it.UseItemStyleForSubItems = false;
                    lv.Items.Add(it);
                    shMark[i] = shHex[i] = shText[i] = null;
                }
                rows = count;
            }

            for (int i = 0; i < rows; i++)
            {
                uint w = Copper.MonWord(i);
                // The marker joins >, S and L; the start row that is also PC shows >S.
                string mk = (i == pc ? ">" : "") + (i == start ? "S" : "")
                          + (target.Contains(i) ? "L" : "");
                string hx = w.ToString("X8");
                int tk;
                string tx = Copper.Disasm(w, hex, out tk);
                Color back = (i == pc)
                    ? (Copper.Running ? Color.Khaki : Color.LightGray) : SystemColors.Window;
                // Words whose top four bits are 8 carry a colour in their low 24 bits, so
                // 0x80FF8000 gives RGB 255,128,0; other words reuse the row background.
                Color swatch = ((w >> 28) == 8)
                    ? Color.FromArgb((int)(w >> 16) & 255, (int)(w >> 8) & 255, (int)w & 255) : back;

                // Unchanged rows are skipped, and BeginUpdate is called only once something must
                // be written.
                if (mk == shMark[i] && hx == shHex[i] && tx == shText[i]
                    && back == shBack[i] && swatch == shSwatch[i]) continue;

                if (!began) { lv.BeginUpdate(); began = true; }
                ListViewItem r = lv.Items[i];
                if (shMark[i] != mk) r.SubItems[0].Text = mk;
                // The address column is written only for rebuilt rows or after a hex change, since
                // a null shHex marks both.
                if (shHex[i] == null) r.SubItems[1].Text = hex ? i.ToString("X3") : i.ToString();
                if (shHex[i] != hx) r.SubItems[2].Text = hx;
                if (shText[i] != tx) r.SubItems[4].Text = tx;
                if (shBack[i] != back || shHex[i] == null)
                {
                    for (int c = 0; c < 5; c++) if (c != 3) r.SubItems[c].BackColor = back;
                }
                if (shSwatch[i] != swatch || shHex[i] == null) r.SubItems[3].BackColor = swatch;
                // Zero words are greyed.
                r.SubItems[4].ForeColor = (w == 0) ? Color.Gray : SystemColors.WindowText;

                shMark[i] = mk; shHex[i] = hx; shText[i] = tx;
                shBack[i] = back; shSwatch[i] = swatch;
            }

            if (began) lv.EndUpdate();
            // Scrolls only when Follow PC is on and PC moved since the last tick, so the user can
            // scroll freely in between.
            if (chkFollow.Checked && pc < rows && pc != lastPc) lv.EnsureVisible(pc);
            lastPc = pc;
        }
    }
}
