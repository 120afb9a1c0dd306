/*
 * Implements a custom-drawn assembler source editor on a PictureBox. The Text setter splits the
 * source into per-line records holding character offsets, block-comment state and region colours,
 * and Refresh paints the visible lines into an off-screen bitmap with token colouring, selection,
 * caret, label badges and optional hover and register panels. Mouse, key and wheel handlers move
 * CursorPosition and the selection, then call LineFocus and CursorHorizontalFocus to adjust the
 * pixel offsets PxPosY and PxPosX, which the scroll bars mirror. Edits go through Paste or string
 * removal and then reassign Text, which rebuilds the line list; StoreNewUndo snapshots text into a
 * 256-slot ring beforehand. A 50 ms timer blinks the caret, follows the emulated program counter
 * and eases the painted scroll position toward its target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LordeNo
{
    class AsmE
    {
        /// <summary>
        /// When true, Tab1 to Tab4 and the vertical scroll bar range stay as they were until a
        /// later Text assignment runs with this flag false.
        /// </summary>
        public Boolean FastPaste = false;
        /// <summary>
        /// Size of tokenArray. The AddTokens calls in the constructor fill exactly 173 slots, so
        /// adding a keyword there without raising this count makes the constructor throw
        /// IndexOutOfRangeException.
        /// </summary>
        public const int PocetSlov = 173;
        /// <summary>
        /// When false, Refresh copies PxPosY into PxPosYtemp at once. When true, only the slow
        /// timer tick moves PxPosYtemp, by a fifth of the remaining distance each time, giving an
        /// eased scroll.
        /// </summary>
        public bool Animation = false;
        private readonly Font Fnt9 = new Font("Consolas", 9);
        private readonly Font Fnt8 = new Font("Consolas", 8);
        private readonly Font Fnt7 = new Font("Consolas", 7);
        /// <summary>
        /// Arial10 draws normal code and Arial10i draws comments; RefreshLine switches to the
        /// italic one at the first entry DeToken marked as comment. The layout code advances every
        /// character by 8 px whatever font is in use.
        /// </summary>
        private readonly Font Arial10 = new Font("Consolas", 10);
        private readonly Font Arial10i = new Font("Consolas", 10, FontStyle.Italic);
        private readonly StringFormat AlignCenter = new StringFormat();
        private readonly StringFormat AlignRight = new StringFormat();
        private readonly StringFormat AlignLeft = new StringFormat();
        /// <summary>
        /// AlignLeft gets this 80 px tab stop in the constructor, so the register panel's
        /// "name\tname" pairs line up in two columns.
        /// </summary>
        float[] tabs = new float[] { 80 };
        /// <summary>
        /// Semi-transparent (alpha 200), so the row background, such as an error or debugger
        /// colour, still tints selected text.
        /// </summary>
        Color BarvaSelect = Color.FromArgb(200, 200, 220, 255);
        /// <summary>
        /// One brush per colour, created on first use by GetBrush and kept for the editor's
        /// lifetime; callers draw with them and do not dispose them.
        /// </summary>
        private readonly Dictionary<Color, SolidBrush> BrushCache = new Dictionary<Color, SolidBrush>();
        private readonly Pen PenDarkGray = new Pen(Color.DarkGray);
        /// <summary>
        /// Set from outside. While true, each slow tick calls RefreshInfo and Refresh draws the
        /// hover Info box or image near the mouse.
        /// </summary>
        public Boolean AltKey = false;
        /// <summary>
        /// Line index that RefreshLine paints in the debugger colour; set through DebuggerPosition,
        /// and -1 matches no line.
        /// </summary>
        private int DebuggerPositionTmp = -1;
        /// <summary>
        /// Document-space x of the caret (screen x plus PxPosX), written by LnxDrawString whenever
        /// the caret cell is painted. It is -1 until the first paint, and CursorHorizontalFocus
        /// does nothing while it is negative.
        /// </summary>
        private int CursorXTruePosition = -1;
        /// <summary>
        /// Column remembered across consecutive Up, Down, PageUp and PageDown presses so the caret
        /// returns to the same x after passing short lines; Left, Right, Home, End and mouse
        /// presses reset it to -1.
        /// </summary>
        private int CursorXLockPosition = -1;
        /// <summary>
        /// Document-space y of the caret row, captured during painting; vertical moves add or
        /// subtract one row or a page from it and resolve the new spot through GetRealPos.
        /// </summary>
        private int CursorYTruePosition = -1;
        public string Debug1 = "", Debug2 = "";
        /// <summary>
        /// Milliseconds allowed between one counted mouse event and the next for presses and
        /// releases to count as part of one double or triple click.
        /// </summary>
        private const int MultiClick = 200;
        /// <summary>
        /// Characters that split a line into entries in DeToken, each delimiter becoming an entry
        /// of its own. The apostrophe is not listed, so in cp ';' the apostrophes form their own
        /// word entries around the ';' entry, which DeToken uses to avoid starting a comment there.
        /// </summary>
        private char[] rozdel = new char[] { ' ', '\t', ',', '\n', ';', '.', '+', '-', '*', '/', '=', '"' };
        /// <summary>
        /// Passed to EmuLib.HEX just before the register panel text is built with its HexNehex
        /// helpers.
        /// </summary>
        public bool HEX = false;
        /// <summary>
        /// Lower-case token text to its first index in tokenArray, built once by
        /// BuildTokenIndexMap; RefreshLine looks words up here instead of scanning the array for
        /// each word.
        /// </summary>
        Dictionary<string, int> TokenIndexMap;
        /// <summary>
        /// Character offsets into TextTemp. SelectionStart and SelectionEnd bound the highlighted
        /// range with the end exclusive, CursorPosition is the caret, and SelectionFirst is the
        /// anchor that ClearSelection sets to the caret and SetKeySelection extends from.
        /// </summary>
        public int SelectionStart, CursorPosition, SelectionEnd, SelectionFirst;
        /// <summary>
        /// One entry per source line, null until Text is first assigned. Each entry's Text ends
        /// with "\n", the last line included, and FirstChar is its offset in TextTemp, so line n+1
        /// starts at FirstChar plus Text.Length of line n.
        /// </summary>
        private List<TXT_line_Def> TXT;

        /// <summary>
        /// PxPosY is the target vertical scroll in pixels and PxPosX the horizontal one; PxPosX is
        /// kept a multiple of 8 so columns land on character cells.
        /// </summary>
        private int PxPosY = 0;
        private int PxPosX = 0;
        /// <summary>
        /// Widest line in pixels from the last Text assignment, measured by MeasureLineWidthPx and
        /// used as the horizontal scroll extent.
        /// </summary>
        private int MaxLineWidthPx;
        /// <summary>
        /// Vertical offset actually painted. It equals PxPosY unless Animation is on, and GetActPos
        /// uses it so mouse hits match what is on screen.
        /// </summary>
        private float PxPosYtemp = 0;
        /// <summary>
        /// POS1 is overwritten by every GetRealPos call, so it holds the last resolved position.
        /// POS2 is the anchor of a mouse drag, set by the first MouseChangePos of a press and
        /// cleared on release and by fresh presses.
        /// </summary>
        private Position_Def POS1, POS2;
        private string TextTemp = ""; // OPTIMALIZACE - poslední text načtený z textBoxu
        /// <summary>
        /// Last key class seen by InsertKey and the Delete path, used to group undo snapshots;
        /// MouseDown sets it to '#' so the next space or backspace starts a new undo step.
        /// </summary>
        private char LastChar = (char)' ';
        private Color ColRegister = Color.DarkRed;
        private Color ColFlag = Color.Red;
        private const int CharWidthPx = 8;
        private const char DeleteMarker = '\u007F';

        private PictureBox PicBox;
        private VScrollBar ScrollV;
        private HScrollBar ScrollH;
        /// <summary>
        /// True while a Refresh posted by ScrollH_ValueChanged is waiting in the message queue, so
        /// a burst of scroll events yields a single repaint.
        /// </summary>
        private bool HRefreshPending;
        /// <summary>
        /// Off-screen bitmap reused across repaints and recreated only when the PictureBox size
        /// changes; gr draws into it and the result is assigned to PicBox.Image.
        /// </summary>
        private Bitmap bi;
        private Graphics gr;

        /// <summary>
        /// Keyword table in constructor order. An entry's Type sets the role RefreshLine gives it:
        /// 1 marks the line's instruction word, 4 marks a flag operand, while 2 and 8 only colour.
        /// </summary>
        public Token[] tokenArray;
        private Timer Tim;
        /// <summary>
        /// Indices of the register "c" and the flag "c" in tokenArray, fixed by the AddTokens
        /// order: fifteen register names occupy 0 to 14, so "c" is 7, and the flags follow from 15
        /// with "c" third at 17.
        /// </summary>
        private const int tokenC_register = 7;
        private const int tokenC_flag = 17;
        /// <summary>
        /// Restarted at each counted mouse press and release; an elapsed time above MultiClick
        /// resets the click counting.
        /// </summary>
        System.Diagnostics.Stopwatch DClickTimer = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Counts alternating presses and releases of one click burst: presses move it 0 to 1, 2 to
        /// 3 and 4 to 5, releases 1 to 2, 3 to 4 and 5 to 6, so even values wait for a press and
        /// odd values for a release.
        /// </summary>
        private int DClickCounter = 0;
        /// <summary>
        /// Current mouse mode. The Down values make MouseMove extend a selection by characters,
        /// words or lines, the Click values are the matching single, double and triple click
        /// actions in MouseChangePos, and 0 means none.
        /// </summary>
        private int Click = 0;
        private const int Click1 = 1;
        private const int Click2 = 3;
        private const int Click3 = 5;
        private const int Down1 = 2;
        private const int Down2 = 4;
        private const int Down3 = 6;
        private Boolean CursorTick = false;

        /// <summary>
        /// Countdown of 50 ms ticks to the next caret blink and repaint; reset to 5, it fires on
        /// every seventh tick, about every 350 ms.
        /// </summary>
        private int SlowTim = 6;

        private int MouseX = 0;
        private int MouseY = 0;
        private int Instr = -1;
        private int Flag = -1;
        private bool Shift = false;
        /// <summary>
        /// Row height in pixels; line index and pixel y convert by multiplying or dividing by it.
        /// </summary>
        private const int VyskaRadky = 16;
        /// <summary>
        /// Tab0 is the gutter width and the x where text starts. Tab1 to Tab4 are pixel tab stops
        /// that AutoTab recomputes from the source; these initial values hold only until it first
        /// runs.
        /// </summary>
        private const int Tab0 = 32;
        public int Tab1 = 208;
        public int Tab2 = 288;
        public int Tab3 = 448;
        public int Tab4 = 608;

        /// <summary>
        /// ScrVenable and ScrHenable are false while code itself sets a scroll bar, so the
        /// ValueChanged handlers do not feed that value back into PxPosY or PxPosX.
        /// </summary>
        private bool ScrVenable = true;
        private bool ScrHenable = true;
        /// <summary>
        /// Hover text built by RefreshInfo and drawn by Refresh while AltKey is set; a shift or
        /// rotate mnemonic here selects an image instead of a text box.
        /// </summary>
        private String Info = "";
        /// <summary>
        /// One-based: RefreshLine colours line LineHighlight - 1, so -1 and the -2 set by
        /// HighLight_reset match no line.
        /// </summary>
        public int LineHighlight = -1;
        public Color LineHighlightColor = Color.LightSeaGreen;
        private readonly Font FntBadge = new Font("Consolas", 8, FontStyle.Bold);
        private readonly Color BadgeFill = Color.FromArgb(255, 205, 150);
        private readonly Color BadgeBorder = Color.FromArgb(225, 145, 60);
        /// <summary>
        /// Enables DrawJumpBadge; badges also need LnxCompiler.JumpRefsReady.
        /// </summary>
        public bool ShowCallCounter = true;
        /// <summary>
        /// regColorDef is the colour in force while the Text setter scans lines; regColorTemp is
        /// what the current line receives, taken after GetRegionColor applies the line's opening
        /// directive and before it applies a closing one.
        /// </summary>
        private Color regColorTemp = Color.White;
        private Color regColorDef = Color.White;

        /// <summary>
        /// Takes the three controls, hooks their events and starts the 50 ms timer, so painting and
        /// input handling begin with the instance; TXT stays null, and most handlers return early,
        /// until Text is assigned.
        /// </summary>
        public AsmE(PictureBox PictureB, VScrollBar VScroll, HScrollBar HScroll)
        {
            ScrollV = VScroll;
            ScrollH = HScroll;
            PicBox = PictureB;
            PicBox.MouseDown += new MouseEventHandler(PicBox_MouseDown);
            PicBox.MouseUp += new MouseEventHandler(PicBox_MouseUp);
            PicBox.SizeChanged += new EventHandler(PicBox_SizeChanged);
            PicBox.MouseMove += new MouseEventHandler(PicBox_MouseMove);
            ScrollV.ValueChanged += new EventHandler(ScrollV_ValueChanged);
            ScrollH.ValueChanged += new EventHandler(ScrollH_ValueChanged);

            Tim = new Timer();
            Tim.Interval = 50;
            Tim.Tick += new EventHandler(Tim_Tick);
            Tim.Enabled = true;

            // náhradní písmo, pokud Consolas není k dispozici
            if (Fnt8.FontFamily.Name != "Consolas")
            {
                Fnt9 = new Font("Courier New", 9);
                Fnt8 = new Font("Courier New", 8);
                Fnt7 = new Font("Courier New", 7);
                Arial10 = new Font("Courier New", 10);
            }

            tokenArray = new Token[PocetSlov];
            // AddTokens writes consecutive slots through the captured counter ti, so the order of
            // the calls below fixes each token's index, including the indices 7 and 17 that
            // tokenC_register and tokenC_flag rely on.
            int ti = 0;
            void AddTokens(Color Barva, int Typ, params string[] Slova)
            {
                foreach (string s in Slova)
                    tokenArray[ti++] = new Token(s, Barva, new Font("Courier New", 10, FontStyle.Bold), Typ);
            }

            AddTokens(ColRegister, 2, "hl", "de", "bc", "af", "af´", "a", "b", "c", "d", "e", "h", "l", "i", "r", "sp");
            // The flag "c" at index 17 is shadowed by the register "c" at 7 in TokenIndexMap;
            // RefreshLine swaps to 17 explicitly after jump instructions.
            AddTokens(ColFlag, 4, "z", "nz", "c", "nc", "po", "pe", "p", "m");
            AddTokens(ColRegister, 2, "ixh", "ixl", "iyh", "iyl", "ix", "iy");
            // Repeated words here, such as ei and ini, still take slots, but TokenIndexMap keeps
            // only the first index, so the later copies are never looked up.
            AddTokens(Color.Blue, 1,
                "nop", "ld", "inc", "dec", "add", "adc", "sub", "sbc", "rlca", "ex",
                "exx", "rrca", "djnz", "rra", "scf", "ccf", "di", "ei", "call", "ret",
                "retn", "jr", "jp", "ei", "and", "or", "xor", "push", "pop", "rst",
                "out", "in", "cp", "cpi", "ldi", "ldir", "ldd", "bit", "res", "set",
                "neg", "rld", "rdd", "outi", "ini", "outd", "ini", "im", "reti", "rrd",
                "cpd", "ind", "cpir", "inir", "otir", "lddr", "cppd", "indr", "otdr", "rlc",
                "rrc", "rl", "rr", "sla", "sra", "sll", "srl", "rla", "cpl", "halt",
                "cpdr", "daa");
            AddTokens(Color.Teal, 8, "ent", "org");
            AddTokens(Color.Blue, 8, "defb", "defw", "fill", "defs", "defm");
            AddTokens(Color.Teal, 8, "include");
            AddTokens(Color.OrangeRed, 8, "#model", "#rampage", "#rompage");
            AddTokens(Color.Teal, 8, "equ");
            AddTokens(Color.Blue, 8, "hfill", "defg");
            AddTokens(Color.OrangeRed, 8, "#region", "#endregion");
            AddTokens(Color.Teal, 8, "put", "orgt", "orgb");
            AddTokens(Color.OrangeRed, 8, "#color", "#endcolor", "#watchreg", "#watch", "#watchres");
            AddTokens(Color.Blue, 8, "db", "dw", "ds", "dm", "dg");
            AddTokens(Color.OrangeRed, 8, "#macro", "#endm", "#ifused", "#if", "#else", "#endif",
                "#overlap_protect_on", "#overlap_protect_off", "#open", "#write", "#divide_rampage", "#rom_write_enable");
            AddTokens(Color.Teal, 8, "incbin");
            AddTokens(ColRegister, 2, "af'", "#mb03_rampage", "#element_rampage", "#bpl");
            AddTokens(Color.Blue, 8, "align");
            AddTokens(ColRegister, 2, "#extmem");
            AddTokens(Color.DarkMagenta, 1,
                "c_end", "c_waitbeam", "c_waitlines", "c_moveb", "c_movew", "c_sprw", "c_sprb", "c_palsel",
                "c_rgb", "c_addrgb", "c_loop", "c_endl", "c_jump", "c_call", "c_ret", "c_skip",
                "c_skipbeam", "c_skipodd", "c_skipeven", "c_skipflag", "c_skipcoll", "c_int", "c_signal", "c_waitcpu");

            // Must run after all AddTokens calls, because RefreshLine finds tokens only through
            // the map; a token added later would stay uncoloured.
            BuildTokenIndexMap();
            AlignLeft.SetTabStops(0, tabs);
        }
        /// <summary>
        /// Shift is set true by the Shift key in PreviewKeyDown and is cleared only through this
        /// method, so the host calls it on key release or later clicks keep extending the
        /// selection.
        /// </summary>
        public void DeShift()
        {
            Shift = false;
        }
        /// <summary>
        /// Returns the cached brush for a colour, creating and storing it on first use.
        /// </summary>
        SolidBrush GetBrush(Color c)
        {
            if (!BrushCache.TryGetValue(c, out var brush))
            {
                brush = new SolidBrush(c);
                BrushCache[c] = brush;
            }
            return brush;
        }
        /// <summary>
        /// Maps each token's text to the lowest index carrying it; null slots are skipped, so a
        /// partly filled array still builds.
        /// </summary>
        void BuildTokenIndexMap()
        {
            TokenIndexMap = new Dictionary<string, int>();
            for (int i = 0; i < tokenArray.Length; i++)
            {
                if (tokenArray[i] != null && !TokenIndexMap.ContainsKey(tokenArray[i].Text))
                    TokenIndexMap[tokenArray[i].Text] = i;
            }
        }
        /// <summary>
        /// Derived from SelectionStart and SelectionEnd; setting it moves SelectionEnd, so
        /// SelectionStart has to be set first. Start 10 with length 5 gives end 15.
        /// </summary>
        public int SelectionLength
        {
            get { return SelectionEnd - SelectionStart; }
            set { SelectionEnd = SelectionStart + value; }
        }
        /// <summary>
        /// Throws NullReferenceException before Text has been assigned, because TXT is still null
        /// then.
        /// </summary>
        public int GetLinesCount()
        {
            return TXT.Count;
        }
        public string Text
        {
            get { return TextTemp; } //OPTIMALIZACE: je-li "Text" property používáno někde uvnitř - pak není zbytečně otevíráno okno Asm kodu v dalších funkcích
            // Rebuilds TXT from scratch: each line gets its offset, block-comment flag and region
            // colour, and the widest line is recorded before tab stops and the scroll bar are
            // recomputed.
            set
            {
                Stopwatch Stopky = new Stopwatch();
                Stopky.Start();

                bool KomentarZacit = false;
                // Carriage returns are dropped so each line break counts as one character;
                // CursorPosition and selection offsets from callers refer to this stripped text.
                value = value.Replace("\r", "");
                TextTemp = value;   //OPTIMALIZACE: je-li "Text" property používáno někde uvnitř - pak není zbytečně otevíráno okno Asm kodu v dalších funkcích

                int radek = 0;
                TXT = new List<TXT_line_Def>();

                int Line1 = -1, Line2 = -1;

                regColorDef = Color.White;
                IfUsedColor = false;
                int maxWidthPx = 0;

                do
                {
                    // Walks the text line by line. For "ab\ncd" the first pass takes "ab" with
                    // FirstChar 0 and stores "ab\n", so radek becomes 3; the second finds no
                    // newline, takes "cd" with FirstChar 3 and ends because Line2 equals the
                    // length. An empty string or a trailing newline yields one final empty line.
                    Line1 = Line2 + 1;
                    Line2 = value.IndexOf('\n', Line1);
                    if (Line2 == -1) Line2 = value.Length;

                    TXT_line_Def T1 = new TXT_line_Def();

                    T1.Text = value.Substring(Line1, Line2 - Line1);
                    T1.FirstChar = radek;

                    // prime naeditovani komentu
                    int a1 = T1.Text.IndexOf(';');
                    if (a1 == -1) a1 = T1.Text.IndexOf("//");
                    int a2 = T1.Text.IndexOf("/*");
                    if (a2 != -1)
                        if (a1 == -1 || a1 > a2) KomentarZacit = true;
                    T1.IsPoznamka = KomentarZacit;
                    if (T1.Text.IndexOf("*/") != -1) KomentarZacit = false;

                    // nadstavba pro: #region #endregion #color #endcolor #ifused #if #endif
                    GetRegionColor(T1.Text);
                    // GetRegionColor reads and updates shared fields, so lines have to be
                    // processed top to bottom; regColorDef and IfUsedColor are reset before the
                    // loop so each assignment starts from a clean state.
                    T1.RegionColor = regColorTemp;

                    // Measured before the newline is appended; MeasureLineWidthPx drops a trailing
                    // newline anyway.
                    int lineWidthPx = MeasureLineWidthPx(T1.Text);
                    if (lineWidthPx > maxWidthPx) maxWidthPx = lineWidthPx;

                    T1.Text += "\n";
                    TXT.Add(T1);
                    // radek includes the appended newline, so the next line's FirstChar points
                    // just past this line's break.
                    radek += T1.Text.Length;
                }
                while (Line2 < value.Length);

                MaxLineWidthPx = maxWidthPx;
                // GetActPos(0, 0) resolves the top-left visible spot into POS1, replacing a
                // position that may refer to lines that no longer exist.
                POS1 = GetActPos(0, 0);

                Stopky.Stop();
                Debug1 = Stopky.ElapsedMilliseconds.ToString();

                if (FastPaste) return; // Výkonný PASTE: nepoužije se AutoTab ani ScrollV_Refresh, které se zbytečně opakují při kopírování velkých dat

                // AutoTab runs before the scroll refresh and any repaint because DeToken and
                // MeasureLineWidthPx read Tab1 to Tab4.
                AutoTab();
                ScrollV_Refresh();
            }
        }
        /// <summary>
        /// Rewrites each line into a normalised layout: lower-case mnemonics indented by one tab,
        /// operands after another tab, comments after a further tab, '&amp;'-prefixed hex given an
        /// h suffix, and register operands lower-cased. The edited entries are then joined and fed
        /// back through Text so offsets, colours and tab stops are recomputed.
        /// </summary>
        public void Reformat()
        {
            for (int i1 = 0; i1 < TXT.Count; i1++)
            {
                String xnav = "", Poznamka = "";
                String B1 = TXT[i1].Text.Replace("\n", "");

                // A leading '●' marker is taken off before tokenising and put back in front of the
                // rewritten line.
                if (StringExtensions.Left(B1, 1) == "●")
                {
                    xnav = "●";
                    B1 = B1.Substring(1);
                }

                // A comment position of 0 means the line is a comment from its first character,
                // and it is left untouched; -1 means there is no comment, so nothing is split off.
                int PPos = LnxCompiler.GetRealPoznamkaPos(B1);
                if (PPos != 0)
                {
                    if (PPos != -1)
                    {
                        Poznamka = B1.Substring(PPos);
                        B1 = StringExtensions.Left(B1, PPos);
                    }
                    B1 = B1.Replace(", ", ",");
                    String[] token = LnxCompiler.Tokenize(B1);

                    // No tokens before the comment: a line holding only whitespace and a comment
                    // becomes three tabs plus the comment, and a blank or whitespace-only line
                    // becomes just its newline.
                    if (token.Length == 0)
                    {
                        if (Poznamka.Length != 0)
                        {
                            if (B1.Length != 0)
                            {
                                TXT[i1].Text = "\t\t\t" + Poznamka + "\n";
                            }
                        }
                        else
                            TXT[i1].Text = "\n";
                    }
                    else
                    {
                        // First token is a keyword as decided by the editor window's TestToken:
                        // directives and braces stay at column 0, everything else is tab-indented
                        // and lower-cased, so LD with operands A,1 comes out as "\tld\ta,1".
                        if (ZXspectrumForm.AsmEditor_Window.TestToken(token[0].ToLower()))
                        {
                            string B2 = (StringExtensions.Left(token[0], 1) == "#") ? token[0] : "\t" + token[0];

                            if (StringExtensions.Left(token[0], 1) == "#" || StringExtensions.Left(token[0], 1) == "{" || StringExtensions.Left(token[0], 1) == "}")
                            {
                                B2 = token[0];
                            }
                            else
                            {
                                B2 = "\t" + token[0].ToLower();
                            }

                            String tplw = token[0].ToLower();
                            // #region and the #watch directives keep a single space before their
                            // argument; other keywords get a tab only when operands follow.
                            if (tplw == "#region" || tplw == "#watch" || tplw == "#watchreg" || tplw == "#watchres")
                                B2 += " ";
                            else if (token.Length > 1)
                                B2 += "\t";

                            // B3 is everything after the first occurrence of the keyword, trimmed
                            // of spaces and tabs at both ends by the loop below.
                            int ii = B1.IndexOf(token[0]);
                            String B3 = B1.Substring(ii + token[0].Length);

                            while (true)
                            {
                                if (B3.Length == 0) break;
                                if (B3.Substring(0, 1) == " " || B3.Substring(0, 1) == "\t") B3 = B3.Substring(1);
                                else if (B3.Substring(B3.Length - 1, 1) == " " || B3.Substring(B3.Length - 1, 1) == "\t") B3 = B3.Substring(0, B3.Length - 1);
                                else break;
                            }

                            if (token.Length > 1)
                            {
                                for (int i2 = 1; i2 < token.Length; i2++)
                                {
                                    // Three- or five-character tokens starting with '&' are
                                    // rewritten in B3 from prefix to suffix form: "&FF" becomes
                                    // "FFh" and "&1234" becomes "1234h".
                                    if (token[i2].Length == 3 || token[i2].Length == 5)
                                    {
                                        if (StringExtensions.Left(token[i2], 1) == "&") B3 = B3.Replace(token[i2], token[i2].Substring(1) + "h");
                                    }
                                }
                            }

                            B2 += TxtRegister(B3);

                            // With no operands the comment gets one extra tab, making up for the
                            // missing operand field.
                            if (Poznamka != "")
                            {
                                if (B3 == "")
                                    B2 = B2 + "\t\t" + Poznamka;
                                else
                                    B2 = B2 + "\t" + Poznamka;
                            }

                            TXT[i1].Text = xnav + B2 + "\n";
                        }

                        // Second token is a keyword, so the first is taken as a label and the line
                        // becomes label, tab, lower-case keyword, then operands; #ifused is joined
                        // with a space instead. This runs after the branch above and overwrites
                        // its result when both apply.
                        if (token.Length > 1 && ZXspectrumForm.AsmEditor_Window.TestToken(token[1].ToLower()))
                        {
                            string B2 = "";
                            if (token[1].ToLower() == "#ifused")
                                B2 = token[0] + " " + token[1];
                            else
                                B2 = token[0] + "\t" + token[1].ToLower();
                            if (token.Length > 2) B2 += "\t";

                            // The keyword is searched for after the label, so in "ldloop ld a,1"
                            // the "ld" inside the label is not matched and B3 starts after the
                            // real keyword.
                            int ii = B1.IndexOf(token[1], token[0].Length + 1);
                            String B3 = B1.Substring(ii + token[1].Length);

                            while (true)
                            {
                                if (B3.Length == 0) break;
                                if (B3.Substring(0, 1) == " " || B3.Substring(0, 1) == "\t") B3 = B3.Substring(1);
                                else if (B3.Substring(B3.Length - 1, 1) == " " || B3.Substring(B3.Length - 1, 1) == "\t") B3 = B3.Substring(0, B3.Length - 1);
                                else break;
                            }

                            if (token.Length > 2)
                            {
                                for (int i2 = 1; i2 < token.Length; i2++)
                                {
                                    if (token[i2].Length == 3 || token[i2].Length == 5)
                                    {
                                        if (StringExtensions.Left(token[i2], 1) == "&") B3 = B3.Replace(token[i2], token[i2].Substring(1) + "h");
                                    }
                                }
                            }

                            B2 += TxtRegister(B3);

                            if (Poznamka != "")
                            {
                                if (B3 == "")
                                    B2 = B2 + "\t\t" + Poznamka;
                                else
                                    B2 = B2 + "\t" + Poznamka;
                            }

                            TXT[i1].Text = xnav + B2 + "\n";
                        }
                    }
                }
            }
            // Pushes the rewritten lines back through the Text setter so FirstChar offsets,
            // comment flags, region colours and tab stops match the new text.
            RefreshInternatTXT();
        }

        /// <summary>
        /// Case-insensitive match against register names, condition names and a few bracketed
        /// forms; TxtRegister uses it to decide which operands to lower-case, so conditions such as
        /// nz and po are lower-cased the same way.
        /// </summary>
        private bool IsRegister(string TOK)
        {
            switch (TOK.ToLower())
            {
                case "hl":
                case "de":
                case "pe":
                case "bc":
                case "nc":
                case "af":
                case "sp":
                case "ix":
                case "iy":
                case "nz":
                case "po":
                case "af'":
                case "(c)":
                case "(hl)":
                case "(de)":
                case "(bc)":
                case "(ix)":
                case "(iy)":
                case "a":
                case "b":
                case "c":
                case "d":
                case "e":
                case "h":
                case "i":
                case "l":
                case "m":
                case "p":
                case "r":
                case "z":
                    return true;

                default:
                    return false;
            }
        }
        /// <summary>
        /// Lower-cases an operand that is a whole register; otherwise splits at the first comma and
        /// lower-cases each side that is a register, plus an (ix+, (ix-, (iy+ or (iy- prefix.
        /// "A,(IX+5)" becomes "a,(ix+5)"; with a second comma the remainder stays one right-hand
        /// piece, and an operand without a comma is returned unchanged.
        /// </summary>
        private string TxtRegister(string TOK)
        {
            if (IsRegister(TOK))
                return TOK.ToLower();
            else
            {
                int i = TOK.IndexOf(',');
                if (i != -1)
                {
                    String L1 = StringExtensions.Left(TOK, i), L2 = TOK.Substring(i + 1);
                    if (IsRegister(L1)) L1 = L1.ToLower();
                    if (IsRegister(L2)) L2 = L2.ToLower();

                    if (L1.Length > 4)
                    {
                        String L1a = StringExtensions.Left(L1, 4).ToLower();
                        if (L1a == "(ix+" || L1a == "(ix-" || L1a == "(iy+" || L1a == "(iy-")
                            L1 = L1a + L1.Substring(4);
                    }
                    if (L2.Length > 4)
                    {
                        String L2a = StringExtensions.Left(L2, 4).ToLower();
                        if (L2a == "(ix+" || L2a == "(ix-" || L2a == "(iy+" || L2a == "(iy-")
                            L2 = L2a + L2.Substring(4);
                    }

                    TOK = L1 + "," + L2;
                }
            }
            return TOK;
        }
        /// <summary>
        /// Joins all line texts, each already ending in a newline, and assigns the result to Text,
        /// which re-splits it and rebuilds every derived field.
        /// </summary>
        private void RefreshInternatTXT()
        {
            String ZZZZZ = "";
            for (int i = 0; i < TXT.Count; i++)
                ZZZZZ += TXT[i].Text;
            Text = ZZZZZ;
        }
        /// <summary>
        /// Sets the vertical bar range to the content height plus five spare rows minus the view
        /// height, so 100 lines in a 320 px box give 105 × 16 − 320 = 1360, then clamps the value
        /// into it with ScrVenable off so ScrollV_ValueChanged ignores the change.
        /// </summary>
        private void ScrollV_Refresh()
        {
            ScrVenable = false;
            int ScrV_Max = (TXT.Count + 5) * VyskaRadky - PicBox.Height;
            if (ScrV_Max < 0) ScrV_Max = 0;
            if (ScrollV.Minimum != 0) ScrollV.Minimum = 0;
            if (ScrollV.Maximum != ScrV_Max) ScrollV.Maximum = ScrV_Max;
            int ScrV_Value = PxPosY;
            if (ScrV_Value > ScrV_Max) ScrV_Value = ScrV_Max;
            if (ScrV_Value < 0) ScrV_Value = 0;
            if (ScrollV.Value != ScrV_Value) ScrollV.Value = ScrV_Value;
            ScrVenable = true;
        }
        /// <summary>
        /// Rounds a pixel offset down to a multiple of the 8 px character width and clamps
        /// negatives to 0: 13 gives 8, 16 stays 16, -5 gives 0.
        /// </summary>
        private int SnapToChar(int px)
        {
            if (px < 0) return 0;
            return px / 8 * 8;
        }
        /// <summary>
        /// A WinForms scroll bar only reaches Maximum − LargeChange + 1, so Maximum is set to the
        /// wanted limit plus LargeChange − 1. The limit is the widest line plus a 40 px margin
        /// minus the view width; when it is 0 or less the bar is hidden and PxPosX drops to 0.
        /// </summary>
        private void ScrollH_Refresh(int MaxWidth)
        {
            int ScrH_Max = MaxWidth - PicBox.Width + 40;
            if (ScrH_Max < 0) ScrH_Max = 0;

            PxPosX = SnapToChar(PxPosX);
            if (PxPosX > ScrH_Max) PxPosX = SnapToChar(ScrH_Max);

            int page = ScrollH.LargeChange;
            if (page < 1) page = 1;
            int maxima = ScrH_Max + page - 1;
            bool visible = ScrH_Max > 0;

            ScrHenable = false;
            if (ScrollH.Maximum != maxima) ScrollH.Maximum = maxima;
            if (ScrollH.Visible != visible) ScrollH.Visible = visible;
            if (ScrollH.Value != PxPosX) ScrollH.Value = PxPosX;
            ScrHenable = true;
        }
        /// <summary>
        /// Takes the user's scroll value, snaps it to a character cell and writes the snapped value
        /// back with ScrHenable off. The repaint is posted with BeginInvoke, so several
        /// ValueChanged events in a row cause a single Refresh.
        /// </summary>
        private void ScrollH_ValueChanged(object sender, EventArgs e)
        {
            if (!ScrHenable) return; // Programově nastavené Value po SnapToChar zpětné nepřepisuje PxPosX a nevyvolá znovu refresh z pixelu
            int v = SnapToChar(ScrollH.Value);
            PxPosX = v;
            if (ScrollH.Value != v)
            {
                ScrHenable = false;
                ScrollH.Value = v;
                ScrHenable = true;
            }
            if (!HRefreshPending)
            {
                HRefreshPending = true;
                PicBox.BeginInvoke(new Action(() => { HRefreshPending = false; Refresh(); }));
            }
        }
        /// <summary>
        /// Scrolls horizontally just enough to keep the caret between the gutter edge and 8 px
        /// before the right edge. With width 400, caret x 500 and PxPosX 0, screen x 500 exceeds
        /// 392, so PxPosX becomes 108, snapped to 104.
        /// </summary>
        private void CursorHorizontalFocus()
        {
            if (CursorXTruePosition < 0) return;
            int left = Tab0, right = PicBox.Width - 8;
            if (right < left) right = left;
            int screenX = CursorXTruePosition - PxPosX;
            if (screenX < left) PxPosX = CursorXTruePosition - left;
            else if (screenX > right) PxPosX = CursorXTruePosition - right;
            PxPosX = SnapToChar(PxPosX);
        }
        private int MeasureLineWidthPx(string LineText) // Šířka řádku v px podle Refresh/GetActPos; rychlý scan bez DeToken - \n je rozdělovač jako v RefreshLine
        {
            int len = LineText.Length;
            if (len > 0 && LineText[len - 1] == '\n') len--;
            int TX = Tab0;
            for (int i = 0; i < len; i++)
            {
                // Uses the same stops as DeToken. With Tab1 = 208 and Tab2 = 288, "\tld\ta,1"
                // measures 32 to 208 for the tab, plus 16 to 224 for "ld", to 288 for the second
                // tab, plus 24 to 312 px.
                if (LineText[i] == '\t')
                {
                    int p = Tab0;
                    if (TX > 0 && TX < Tab1) p = Tab1;
                    if (TX >= Tab1 && TX < Tab2) p = Tab2;
                    if (TX >= Tab2 && TX < Tab3) p = Tab3;
                    if (TX >= Tab3 && TX < Tab4) p = Tab4;
                    // Past Tab4 no stop applies because p stays at Tab0, so the tab counts as a
                    // fixed 80 px.
                    if (TX < p) TX = p; else TX += 80;
                }
                else TX += 8;
            }
            return TX;
        }
        /// <summary>
        /// Snapshots undo first, clamps a selection end beyond the text, copies the range to the
        /// clipboard and removes it, leaving the caret at the old selection start. Clipboard and
        /// range exceptions are swallowed, and the text stays as it was when the failure happened.
        /// </summary>
        public void Cut()
        {
            if (SelectionLength == 0) return;
            StoreNewUndo();
            if (SelectionLength > 0)
            {
                try
                {
                    String ZZ = Text;
                    if (SelectionEnd > ZZ.Length)
                    {
                        SelectionEnd = ZZ.Length;
                        SelectionLength = SelectionEnd - SelectionStart;
                        if (SelectionLength <= 0) return;
                    }

                    Clipboard.SetText(ZZ.Substring(SelectionStart, SelectionLength));
                    ZZ = ZZ.Remove(SelectionStart, SelectionLength);
                    Text = ZZ;

                    CursorPosition = SelectionStart;
                    ClearSelection();
                    CursorFocus();
                }
                catch { }
            }
        }
        /// <summary>
        /// Copies the selected range with the same end clamping as Cut; an empty selection does
        /// nothing.
        /// </summary>
        public void Copy()
        {
            try
            {
                if (SelectionLength > 0)
                {
                    String ZZ = Text;
                    if (SelectionEnd > ZZ.Length)
                    {
                        SelectionEnd = ZZ.Length;
                        SelectionLength = SelectionEnd - SelectionStart;
                        if (SelectionLength <= 0) return;
                    }

                    Clipboard.SetText(ZZ.Substring(SelectionStart, SelectionLength));
                }
            }
            catch { }
        }
        /// <summary>
        /// The snapshot holds the text before the paste, so one Undo removes the whole pasted
        /// block.
        /// </summary>
        public void PasteFromClipboard()
        {
            StoreNewUndo();
            Paste(Clipboard.GetText());
        }
        /// <summary>
        /// Applies one typed character: undo grouping, backspace and Enter auto-indent are handled
        /// here, and everything else is inserted through Paste, which replaces any selection.
        /// </summary>
        public void InsertKey(char Str)
        {
            if (TXT == null) return;

            //Undo stroka - seskupování zmen
            if (Str == ' ' || Str == ((Char)8))
            {
                // Undo grouping: a run of spaces or of backspaces stores one snapshot when it
                // starts, letters and digits never store, and any other character stores before it
                // is inserted. Typing "ld a" therefore snapshots once, at the space.
                if (Str != LastChar)
                {
                    LastChar = Str;
                    StoreNewUndo();
                }
            }
            else
            {
                // Pokud je menen normální znak - jako text R1T1 přepiše se busy
                Boolean RefreshUndo = true;
                if (Str >= '0' && Str <= '9') RefreshUndo = false;
                if (Str >= 'a' && Str <= 'z') RefreshUndo = false;
                if (Str >= 'A' && Str <= 'Z') RefreshUndo = false;
                if (RefreshUndo) StoreNewUndo();
            }
            if (Str == (char)'\r') Str = (char)'\n';    // pokud dojde v TXT k (char)'\r' pak nezobrazuje -> nahrazam (char)'\n'

            // Mazání BACKSPACE, DELETE
            if (Str == ((Char)8))
            {
                // Backspace removes the selection when there is one and puts the caret at its
                // start; otherwise it removes the character before the caret, and at offset 0 it
                // does nothing.
                if (SelectionLength > 0)
                {
                    String ZZ = Text;
                    if (SelectionEnd > ZZ.Length) SelectionEnd = ZZ.Length;
                    ZZ = ZZ.Remove(SelectionStart, SelectionLength);

                    CursorPosition = SelectionStart;
                    ClearSelection();
                    Text = ZZ;
                    CursorFocus();
                }
                else
                    if (CursorPosition > 0)
                {
                    String ZZ = Text;
                    CursorPosition--;
                    ZZ = ZZ.Remove(CursorPosition, 1);

                    Text = ZZ;
                    ClearSelection();
                    Refresh();
                }
                return;
            }
            LastChar = Str;


            if (Str == '\n')
            {
                // Enter: the line index is taken before the newline goes in, and if that line
                // starts with a tab, a tab is inserted after the break so the new line keeps the
                // indent.
                int Line = GetCursorLine();
                Paste(Str.ToString());
                if (Line < TXT.Count() && StringExtensions.Left(TXT[Line].Text, 1) == "\t")
                    Paste("\t");
                LineFocus(GetCursorLine());
                CursorHorizontalFocus();
            }
            else
                Paste(Str.ToString());
            Refresh();
        }
        /// <summary>
        /// Collapses the selection onto the caret and makes the caret the anchor for later Shift
        /// selections.
        /// </summary>
        public void ClearSelection()
        {
            SelectionStart = CursorPosition;
            SelectionEnd = SelectionStart;
            SelectionLength = 0;
            SelectionFirst = CursorPosition;
        }
        /// <summary>
        /// Replaces the selection, clamped to the text length, with Str, or inserts Str at
        /// SelectionStart, then moves the caret just past the inserted text. Nothing happens when
        /// SelectionStart is negative or the clamped selection turns out empty.
        /// </summary>
        public void Paste(String Str)
        {
            if (TXT == null) return;

            // Odstraneni (char)'\r' z Paste()
            Str = Str.Replace("\r", "");  //VbCr


            String xsel1 = Text, xsel2 = "", xsel3 = "";
            int xxx1 = SelectionStart;
            int xxx2 = SelectionLength;
            if (xxx2 > 0)
            {
                if (SelectionEnd > xsel1.Length)
                {
                    SelectionEnd = xsel1.Length;
                    xxx2 = SelectionEnd - xxx1;
                    if (xxx2 <= 0) return;
                }
            }
            if (xxx1 >= 0)
            {
                System.Text.StringBuilder _sb = new System.Text.StringBuilder(xsel1);

                if (xxx2 > 0) _sb.Remove(xxx1, xxx2);
                // A start at or past the end appends instead of inserting.
                if (xxx1 >= _sb.Length)
                    _sb.Append(Str);
                else
                    _sb.Insert(xxx1, Str);
                Text = _sb.ToString();
                CursorPosition = xxx1 + Str.Length;
                ClearSelection();
            }

        }

        /// <summary>
        /// Character 25 is Ctrl+Y: redo with Shift held, undo otherwise. Escape (27) is swallowed
        /// and every other character goes to InsertKey.
        /// </summary>
        public void KeyPress(KeyPressEventArgs e)
        {
            if (!PicBox.Focused) return;

            if ((int)e.KeyChar == 25)
            {
                if (Shift) Redo(); else Undo();
            }
            else
                if ((int)e.KeyChar == 27)
            {
                // zakaz ESC
            }
            else
            {
                InsertKey(e.KeyChar);
                Refresh();
            }
        }
        /// <summary>
        /// Forward-delete path: key 46 (Delete) stores an undo snapshot when the previous action
        /// was not a delete, then the selection or the character after the caret is removed.
        /// </summary>
        public void KeyPress(System.Windows.Forms.Keys Key)
        {
            if (!PicBox.Focused) return;

            if ((int)Key == 46)
            {
                if (127 != LastChar)
                {
                    LastChar = (char)127;
                    StoreNewUndo();
                }
            }

            if (SelectionLength > 0)
            {
                String ZZ = Text;
                ZZ = ZZ.Remove(SelectionStart, SelectionLength);

                CursorPosition = SelectionStart;
                ClearSelection();
                Text = ZZ;
                CursorFocus();
                return;
            }

            if (CursorPosition < Text.Length)
            {
                String ZZ = Text;
                ZZ = ZZ.Remove(CursorPosition, 1);

                Text = ZZ;
                ClearSelection();
                Refresh();
            }
        }
        public void HighLight_reset()
        {
            LineHighlight = -2;
        }
        /// <summary>
        /// When the emulator flags a program-counter change, the CPU is paused and the last compile
        /// succeeded, moves the caret to the source of PC once and clears the flag. SlowTim = 0
        /// makes the tick after this one blink and repaint.
        /// </summary>
        private void AktualizacePoziceKurzoru()
        {
            if (Z80.FollowPC_Change_ASME && Z80.CPU_is_paused && LnxCompiler.ProgramCompiledOK)
            {
                Z80.FollowPC_Change_ASME = false;
                SlowTim = 0;
                ZXspectrumForm.AsmEditor_Window.CursorNaAdresu(Z80.PC);  // G O T O
                Refresh();
            }
        }
        public void FollowPC_Now()
        {
            AktualizacePoziceKurzoru(); // Volání do BGW synchronní s GoStop: viz CursorNaAdresu
        }
        /// <summary>
        /// Stops the blink and follow timer; the editor no longer repaints on its own after this.
        /// </summary>
        public void Editor_Exit()
        {
            Tim.Dispose();
        }
        /// <summary>
        /// Runs every 50 ms: follows PC on each tick, and on every seventh tick toggles the caret
        /// while focused, refreshes hover info when Alt is held, repaints and eases PxPosYtemp.
        /// </summary>
        private void Tim_Tick(object sender, System.EventArgs e)
        {
            if (TXT == null) return;

            AktualizacePoziceKurzoru();

            // Post-decrement trace: starting from 5 the checks see 5, 4, 3, 2, 1, 0 and then -1,
            // so the body runs on the seventh tick and SlowTim restarts at 5.
            if (SlowTim-- < 0)
            {
                SlowTim = 5;
                if (PicBox.Focused)
                    CursorTick = !CursorTick;
                else
                    CursorTick = false;

                if (AltKey)
                {
                    try { RefreshInfo(); } catch { }
                }

                Refresh();

                //Animace přechodu PosY
                if (PxPosY > PxPosYtemp)
                {
                    // Each slow tick covers a fifth of the remaining gap: from 0 toward 100 the
                    // painted offset goes 20, 36, 48.8 and so on, approaching the target without
                    // overshooting it.
                    float dif = (PxPosY - PxPosYtemp) / 5;
                    PxPosYtemp += dif;
                }
                if (PxPosY < PxPosYtemp)
                {
                    float dif = (PxPosYtemp - PxPosY) / 5;
                    PxPosYtemp -= dif;
                }
                Debug2 = GetCursorLine().ToString();
            }
        }
        /// <summary>
        /// Finds the DeToken entry under the caret: the first entry starting at or after the caret
        /// column, then one back. For "\tld\ta,1" with the caret at column 2, inside "ld", the scan
        /// stops at the tab at 3 and returns "ld". Comment words give an empty string; every line
        /// ends with a newline, so the list is not empty.
        /// </summary>
        public String GetWordOnCursor()
        {
            if (CursorPosition < 0) return "";
            int l1 = GetLineFromCharIndex(CursorPosition);
            string str = TXT[l1].Text;
            List<Slova_Def> sd = DeToken(str);

            int cp = CursorPosition - TXT[l1].FirstChar;
            int i4 = 0;
            while (i4 < sd.Count && sd[i4].Pos < cp) i4++;
            if (i4 > 0) i4--;

            if (sd[i4].Comment) return "";
            return sd[i4].Text;
        }
        /// <summary>
        /// Builds the Alt-hover text for the word under the mouse, ignoring comment text. The word
        /// also becomes LnxCompiler.SearchText, which LnxDrawString uses to highlight every equal
        /// word. Register and memory cases read live values from the Z80 class; other words are
        /// evaluated as expressions or labels through DecodeNN.
        /// </summary>
        private void RefreshInfo()
        {
            Position_Def Pos = GetActPos(MouseX, MouseY, true);
            // Skips, clearing Info, when Word_Len is -1 or the mouse is right of the line's last
            // entry.
            if (Pos != null && Pos.Word_Len != -1 && MouseX + PxPosX < Pos.LineWidth)
            {
                string SearchText = TextTemp.Substring(Pos.Word_Start, Pos.Word_Len).ToLower();
                LnxCompiler.SearchText = SearchText;
                LnxCompiler.SourceChecker_Refresh = true;
                Info = "";
                switch (SearchText)
                {
                    case "#watchreg":
                        Info = "#WatchReg Register Name";
                        break;
                    case "#watchres":
                        Info = "#WatchRes Name";
                        break;
                    case "c_skipodd":
                        Info = "C_SKIPODD\n\nSkip the next instruction in an odd frame\n(C_SKIP 1,0).";
                        break;
                    case "c_waitcpu":
                        Info = "C_WAITCPU b\n\nWait until the CPU sets any bit of mask b\nin FLAGS, then clear those bits and continue.";
                        break;
                    case "#watch":
                        Info = "#Watch Name";
                        break;
                    case "#write":
                        Info = "#Write #K, Label";
                        break;
                    case "c_sprw":
                        Info = "C_SPRW n,w,v\n\nWrite 16-bit value v to word w (0-7)\nof sprite n definition (16 B table entry).\nn >= 128 is ignored by hardware.";
                        break;
                    case "c_sprb":
                        Info = "C_SPRB n,b,v\n\nWrite byte v (0-255) to byte b (0-15)\nof sprite n definition.\nn >= 128 is ignored by hardware.";
                        break;
                    case "c_loop":
                        Info = "C_LOOP n\n\nRepeat the block up to C_ENDL n times\n(1-256, 0 = 256). Max. 2 nested levels,\nmore sets STATUS bit2.";
                        break;
                    case "c_endl":
                        Info = "C_ENDL\n\nEnd of C_LOOP block: jump back until the\ncounter reaches 0. Without C_LOOP: no effect.";
                        break;
                    case "c_jump":
                        Info = "C_JUMP a\nC_JUMP target,list_start\n\nContinue at instruction index a (0-2047).\nWith two labels: index = (target-list_start)/4.";
                        break;
                    case "c_call":
                        Info = "C_CALL a\nC_CALL target,list_start\n\nCall subroutine at instruction index a.\nOnly 1 level, more sets STATUS bit2.\nReturn with C_RET.";
                        break;
                    case "c_skip":
                        Info = "C_SKIP c,y\n\nSkip the next instruction if condition c is true:\n0 beam line >= y\n1 odd frame\n2 even frame\n3 FLAGS bit (y & 7) is set\n4 sprite collision in previous frame";
                        break;
                    case "fill":
                        Info = "Fill NN\nFill NN,N\n\nPC < NN";
                        break;
                    case "(hl)":
                        Info = "(HL):\nByte: " + Z80.peekB_Fast(Z80.HL()).ToString() + "\nWord: " + Z80.peekW_Fast(Z80.HL()).ToString();
                        break;
                    case "(de)":
                        Info = "(DE): " + Z80.peekW_Fast(Z80.DE()).ToString();
                        break;
                    case "(bc)":
                        Info = "(BC): " + Z80.peekW_Fast(Z80.BC()).ToString();
                        break;
                    case "#bpl":
                        Info = "#bpl file.png/gif parameters\n pN     N=Planes\n wN     N=Sprite Width\n hN     N=Sprite Height\n mask   Generate Mask\n fl     hfill 0 behind each sprite\n tN     N=Transparency Index\n pal    Write Palette RGB\n palBGR Write Palette BGR\n ch     Chunky data\n aN-N   Write block\n rev    Reverse planes\n c      Compress All\n cb     Compress each BPL\n ham8   RGB image to HAM8 (with ch = Chunky)\n dit    Dither (with lp or ham8)\n\n#bpl lp file.pal/png [file2.png ...] iN [tN]\n       Load shared palette of N colors (generated from all images if RGB)\n#bpl rp  Reset shared palette\n#bpl pal/palBGR  Write active palette";
                        break;
                    case "rlca":
                    case "rl":
                    case "rla":
                    case "rr":
                    case "rra":
                    case "rrca":
                    case "rlc":
                    case "rrc":
                    case "sra":
                    case "srl":
                    case "sll":
                    case "sla":
                        Info = SearchText;
                        break;
                    case "hfill":
                        Info = "Hfill\nHfill N\n\n(PC & ffh) <> 0";
                        break;
                    case "#open":
                        Info = "#Open #K, Path";
                        break;
                    case "c_end":
                        Info = "C_END\n\nEnd of the Copper list.\nCopper stops until the next VBlank,\nthen restarts from START.";
                        break;
                    case "c_rgb":
                        Info = "C_RGB r,g,b\n\nSet the selected palette color (0-255 each),\nthen the palette index +1.";
                        break;
                    case "c_ret":
                        Info = "C_RET\n\nReturn after C_CALL.\nWithout C_CALL: no effect.";
                        break;
                    case "c_int":
                        Info = "C_INT k\n\nRaise eINT #08 (Copper) and store k (0-255)\nin the INT_CODE register.";
                        break;
                    case "c_waitbeam":
                        Info = "C_WAITBEAM y,x\nC_WAITBEAM y\n\nWait until the beam is at line y,\npixel x or later (x = 0 if omitted).\ny: 0-2047, x: 0-65535\nCoordinates depend on OPTIONS bit0\n(0 = HDMI 720x576, 1 = mode lines).";
                        break;
                    case "c_skipbeam":
                        Info = "C_SKIPBEAM y\n\nSkip the next instruction if the beam\nis at line y or later (C_SKIP 0,y).";
                        break;
                    case "c_skipeven":
                        Info = "C_SKIPEVEN\n\nSkip the next instruction in an even frame\n(C_SKIP 2,0).";
                        break;
                    case "c_skipflag":
                        Info = "C_SKIPFLAG b\n\nSkip the next instruction if FLAGS bit b (0-7)\nis set (C_SKIP 3,b). The bit is not cleared.";
                        break;
                    case "c_skipcoll":
                        Info = "C_SKIPCOLL\n\nSkip the next instruction if a sprite collision\noccurred in the previous frame (C_SKIP 4,0).";
                        break;
                    case "c_moveb":
                        Info = "C_MOVEB t,v\n\nWrite byte v (0-255) to target t (0-2047):\nh000-0FF HGFX registers\nh100-13F Sprite registers\nh400-4FF Copper registers\nh700/h701 border override";
                        break;
                    case "c_movew":
                        Info = "C_MOVEW t,v\n\nWrite word v (0-65535) to target t:\nlow byte to t, high byte to t+1.\nTargets as in C_MOVEB.";
                        break;
                    case "#extmem":
                        Info = "#ExtMem Reset / Start / Allocate\n\n#ExtMem Reset\n Initiate Extended Memory\n\n#ExtMem Allocate label size sign\n label   label name\n size    allocation size (URAM pages)\n sign    allocation signature (optional)\n\nExample:\n #ExtMem Reset\n #ExtMem MEM1 10 \"Test\"\n\n#ExtMem Start ZnAn Len Label\n Zn    Zone 0-3\n An    Area 0-1\n Len   Length of the RPG block to map\n Label Label of allocated memory\n\nExample:\n #ExtMem Start Z3A0 2 MEM1";
                        break;
                    case "c_palsel":
                        Info = "C_PALSEL p,i\n\nSelect palette p and color index i (0-255)\nfor following C_RGB / C_ADDRGB.\np: 0 = HGFX, 1 = Sprites,\nother = writes go nowhere.";
                        break;
                    case "c_addrgb":
                        Info = "C_ADDRGB dr,dg,db\n\nAdd signed values (-128..127) to the selected\ncolor with saturation (0-255),\nthen the palette index +1.";
                        break;
                    case "c_signal":
                        Info = "C_SIGNAL b\n\nSet bits b (0-255 mask) in the SIGNAL register\nfor the CPU. The CPU clears them by writing 1.";
                        break;
                    case "c_waitlines":
                        Info = "C_WAITLINES n\n\nWait n lines from the current one.\nn: 0-65535 (0 = no wait).";
                        break;
                    case "hl":
                        Info = "HL: " + Z80.HL().ToString();
                        break;
                    case "de":
                        Info = "DE: " + Z80.DE().ToString();
                        break;
                    case "bc":
                        Info = "BC: " + Z80.BC().ToString();
                        break;
                    case "sp":
                        Info = "SP: " + Z80.SP.ToString();
                        break;
                    case "af":
                        Info = "AF: " + Z80.AF().ToString();
                        break;
                    case "ix":
                        Info = "IX: " + Z80._IX.ToString();
                        break;
                    case "iy":
                        Info = "IY: " + Z80._IY.ToString();
                        break;
                    case "a":
                        Info = "A: " + Z80.A.ToString();
                        break;
                    case "b":
                        Info = "B: " + Z80.B.ToString();
                        break;
                    case "c":
                        Info = "C: " + Z80.C.ToString();
                        break;
                    case "d":
                        Info = "D: " + Z80.D.ToString();
                        break;
                    case "e":
                        Info = "E: " + Z80.E.ToString();
                        break;
                    case "h":
                        Info = "H: " + Z80.H.ToString();
                        break;
                    case "l":
                        Info = "L: " + Z80.L.ToString();
                        break;
                    case "i":
                        Info = "I: " + Z80.I.ToString();
                        break;
                    case "r":
                        Info = "R: " + Z80._R.ToString();
                        break;
                    case "(c)":
                        Info = " C: " + Z80.C.ToString() + "\nBC: " + Z80.BC().ToString();
                        break;
                    // DeToken splits "(ix+5)" at '+', so the hovered word is "(ix". The
                    // displacement byte is read two bytes after the address GetMemoryBankAdress
                    // returns for this line and shown signed: 250 gives 256 − 250 = 6, displayed
                    // as (IX-6). Without a match only IX itself is shown.
                    case "(ix":
                        ushort rel1, adr1;
                        Info += "IX: " + Z80._IX.ToString() + "\n";

                        GetMemoryBankAdress(out int bank1, out int adr2, Pos.CursorLine);
                        if (bank1 != -1)
                        {
                            ushort rel = Z80.peekB_Fast((ushort)(adr2 + 2)); if (rel >= 128)
                            {
                                rel = (ushort)(256 - rel);
                                adr1 = (ushort)(Z80._IX - rel);
                                Info += "(IX-" + rel.ToString() + "): " + Z80.peekB_Fast(adr1).ToString();
                            }
                            else
                            {
                                rel1 = rel; adr1 = (ushort)(Z80._IX + rel1);
                                Info += "(IX+" + rel.ToString() + "): " + Z80.peekB_Fast(adr1).ToString();
                            }
                        }
                        break;
                    // Same as the (ix case, with IY as the base register.
                    case "(iy":
                        Info += "IY: " + Z80._IY.ToString() + "\n";

                        GetMemoryBankAdress(out int bank2, out int adr5, Pos.CursorLine);
                        if (bank2 != -1)
                        {
                            ushort rel = Z80.peekB_Fast((ushort)(adr5 + 2)); if (rel >= 128)
                            {
                                rel = (ushort)(256 - rel);
                                adr1 = (ushort)(Z80._IY - rel);
                                Info += "(IY-" + rel.ToString() + "): " + Z80.peekB_Fast(adr1).ToString();
                            }
                            else
                            {
                                rel1 = rel; adr1 = (ushort)(Z80._IY + rel1);
                                Info += "(IY+" + rel.ToString() + "): " + Z80.peekB_Fast(adr1).ToString();
                            }
                        }
                        break;

                    default:
                        // Parentheses and colons are stripped so "(label)" and "label:" resolve
                        // like the bare label.
                        SearchText = SearchText.Replace("(", "");
                        SearchText = SearchText.Replace(")", "");
                        SearchText = SearchText.Replace(":", "");

                        // NEW MASTER labels - rychlý lookup místo LastIndexOf v TXT
                        string backupMaster = LnxCompiler.MasterLabel;
                        // A local name starting with '.' is resolved under the nearest label above
                        // the hovered line; the compiler's MasterLabel is swapped in for the call
                        // and restored in finally, so even an exception from DecodeNN leaves it
                        // unchanged.
                        if (SearchText.Length > 1 && SearchText[0] == '.')
                        {
                            string ml1 = FindMasterLabel(Pos.CursorLine);
                            if (ml1 != null) LnxCompiler.MasterLabel = ml1;
                        }
                        int i5; try { i5 = LnxCompiler.DecodeNN(SearchText, -1, ""); }
                        finally { LnxCompiler.MasterLabel = backupMaster; }
                        // The DecodeNN results 9000000, 9000001 and 9000002 are not displayed; any
                        // other value is shown in decimal.
                        if (i5 != 9000000 && i5 != 9000001 && i5 != 9000002)
                        {
                            Info = i5.ToString();
                        }
                        break;
                }
            }
            else
                Info = "";
        }
        /// <summary>
        /// Walks upward from Line to the first line that begins with a label, skipping lines that
        /// start with whitespace, '#', braces, ';' or '.', and ignoring '●'. The name ends at
        /// whitespace, ':', ',' or ';' and loses any '!', so "Loop: djnz Loop" gives "Loop"; a Line
        /// past the end is clamped, and finding nothing gives null.
        /// </summary>
        private string FindMasterLabel(int Line)
        {
            if (TXT == null) return null;
            if (Line >= TXT.Count) Line = TXT.Count - 1;
            for (int i = Line; i >= 0; i--)
            {
                string s = TXT[i].Text.Replace("●", "");
                if (s.Length == 0) continue;
                char c = s[0];
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '#' || c == '{' || c == '}' || c == ';' || c == '.') continue;
                int j = 0;
                while (j < s.Length && s[j] != ' ' && s[j] != '\t' && s[j] != '\n' && s[j] != '\r' && s[j] != ':' && s[j] != ',' && s[j] != ';') j++;
                string name = s.Substring(0, j).Replace("!", "");
                if (name.Length > 0) return name; // navrací přesně jako Text.LastIndexOf('.', adr, adr+1) - první platný label, i s rizikem kvůli Q0
            }
            return null;
        }
        /// <summary>
        /// Scans the compiler's RAM map for an occupied entry of the edited module whose source
        /// line matches and returns its page and derived address; both stay -1 when no entry
        /// matches.
        /// </summary>
        private void GetMemoryBankAdress(out int Bank, out int Adr, int Line)
        {
            Adr = -1;
            Bank = -1;

            RamInfoDef[,] RAMinfo = LnxCompiler.RAMinfo;
            int BoundI = RAMinfo.GetUpperBound(0), BoundJ = RAMinfo.GetUpperBound(1);
            for (int i = RAMinfo.GetLowerBound(0); i <= BoundI; i++)
            {
                for (int j = RAMinfo.GetLowerBound(1); j <= BoundJ; j++)
                {
                    var RamInfoItem = RAMinfo[i, j];
                    if (RamInfoItem.type != 0)
                        if (RamInfoItem.Module == LnxCompiler.EditedModule)
                            if (RamInfoItem.LineInAsm == Line + 1) // LineInAsm is 1-based, Line the 0-based cursor line
                            {
                                // Arithmetic example: type 3 with RealAdress 0x8002 gives Adr
                                // 0x8000.
                                Adr = RamInfoItem.RealAdress - RamInfoItem.type + 1;
                                Bank = RamInfoItem.RamPage;
                                return;
                            }
                }
            }
        }
        /// <summary>
        /// Stores the mouse position with y clamped into the box and, while a press mode is active,
        /// extends the selection through MouseChangePos.
        /// </summary>
        private void PicBox_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            MouseX = e.X;
            MouseY = e.Y;
            if (MouseY < 0) MouseY = 0;
            if (MouseY > PicBox.Height) MouseY = PicBox.Height;

            if (Click == Down1 || Click == Down2 || Click == Down3) MouseChangePos();
        }
        /// <summary>
        /// A release within MultiClick ms of the press advances the click count and performs the
        /// single, double or triple click action; a slower release ends the gesture and leaves
        /// whatever the drag selected.
        /// </summary>
        private void PicBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                POS2 = null;
                if (DClickTimer.ElapsedMilliseconds > MultiClick)
                {
                    DClickTimer.Stop();
                    DClickCounter = 0;
                    Click = 0;
                    Debug2 = "";
                    return;
                }

                // Counters 2 and 4 wait for a press, so a stray release changes nothing here;
                // counter 6 has no case, so a fourth quick click is ignored.
                switch (DClickCounter)
                {
                    case 1:
                        DClickCounter++;
                        Debug2 = "1 Click";
                        Click = Click1;
                        MouseChangePos();
                        LineFocus(GetCursorLine());
                        CursorHorizontalFocus();
                        DClickTimer.Restart();
                        break;
                    case 2:
                    case 4:
                        break;
                    case 3:
                        DClickCounter++;
                        Debug2 = "2 Click";
                        Click = Click2;
                        MouseChangePos();
                        LineFocus(GetCursorLine());
                        CursorHorizontalFocus();
                        DClickTimer.Restart();
                        break;
                    case 5:
                        DClickCounter++;
                        Debug2 = "3 Click";
                        Click = Click3;
                        MouseChangePos();
                        LineFocus(GetCursorLine());
                        CursorHorizontalFocus();
                        DClickTimer.Restart();
                        break;
                }
            }
        }
        /// <summary>
        /// Presses drive the other half of the click counter. A press more than MultiClick ms after
        /// the last counted event restarts as a character drag; quick presses after a counted
        /// release step to word-wise (Down2) or line-wise (Down3) drags.
        /// </summary>
        private void PicBox_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (TXT == null) return;

            LastChar = '#';
            CursorXLockPosition = -1;

            // A fresh press without Shift drops the old selection and drag anchor; with Shift held
            // they stay, so MouseChangePos extends from the anchor.
            if (DClickCounter == 0)
                if (Shift == false)
                {
                    ClearSelection();
                    POS2 = null;
                }

            if (e.Button == MouseButtons.Left)
            {
                if (DClickTimer.ElapsedMilliseconds > MultiClick)
                {
                    DClickCounter = 0;
                    Debug2 = "";
                }

                switch (DClickCounter)
                {
                    case 0:
                        POS1 = null;
                        POS2 = null;
                        DClickCounter++;
                        DClickTimer.Restart();
                        Debug2 = "1 Down";
                        Click = Down1;
                        MouseChangePos();
                        DClickTimer.Restart();
                        break;
                    case 1:
                    case 3:
                        break;
                    case 2:
                        DClickCounter++;
                        Debug2 = "2 Down";
                        Click = Down2;
                        MouseChangePos();
                        DClickTimer.Restart();
                        break;
                    case 4:
                        DClickCounter++;
                        Debug2 = "3 Down";
                        Click = Down3;
                        MouseChangePos();
                        DClickTimer.Restart();
                        break;
                }
            }
        }
        /// <summary>
        /// Resolves the mouse into a text position and applies the current Click mode: caret
        /// placement, word or line selection for the Click values, and anchor-based drag selection
        /// for the Down values. Shift turns every mode into extending the keyboard selection from
        /// SelectionFirst.
        /// </summary>
        private void MouseChangePos()
        {
            Position_Def pos = GetActPos();
            switch (Click)
            {
                case Click1: // 1 CLICK
                    if (pos.TextCursorPosition >= 0) CursorPosition = pos.TextCursorPosition;
                    if (Shift == false)
                    {
                        SelectionStart = CursorPosition;
                        SelectionEnd = SelectionStart;
                        SelectionLength = 0;
                    }
                    else SetKeySelection();
                    break;

                // Word selection uses the start and end of the entry GetRealPos hit.
                case Click2: // 2 CLICK
                    if (pos.TextCursorPosition >= 0) CursorPosition = pos.TextCursorPosition;
                    if (Shift == false)
                    {
                        SelectionStart = pos.Word_Start;
                        SelectionEnd = pos.Word_End;
                        SelectionLength = pos.Word_Len;
                    }
                    else SetKeySelection();
                    break;

                // Line selection covers the whole line including its newline, from FirstChar to
                // FirstChar + Text.Length.
                case Click3: // 3 CLICK
                    if (pos.TextCursorPosition >= 0) CursorPosition = pos.TextCursorPosition;

                    if (Shift == false)
                    {
                        SelectionStart = TXT[pos.CursorLine].FirstChar; ;
                        SelectionEnd = TXT[pos.CursorLine].FirstChar + TXT[pos.CursorLine].Text.Length;
                        SelectionLength = SelectionEnd - SelectionStart;
                    }
                    else SetKeySelection();
                    break;


                case Down1: // DOWN - Výběr dragem
                    // The first call of a drag stores its position as the anchor. GetRealPos
                    // allocates a new POS1 on each call, so POS2 keeps this object while later
                    // positions arrive.
                    if (POS2 == null) POS2 = pos;

                    if (pos.TextCursorPosition >= 0) CursorPosition = pos.TextCursorPosition;
                    if (Shift) SetKeySelection();
                    else
                        if (pos.TextCursorPosition > POS2.TextCursorPosition)
                    {
                        SelectionStart = POS2.TextCursorPosition;
                        SelectionLength = pos.TextCursorPosition - POS2.TextCursorPosition;
                        SelectionEnd = pos.TextCursorPosition;
                    }
                    else
                    {
                        SelectionStart = pos.TextCursorPosition;
                        SelectionLength = POS2.TextCursorPosition - pos.TextCursorPosition;
                        SelectionEnd = POS2.TextCursorPosition;
                    }
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;

                // Word-wise drag widens both ends to whole entries: from the anchor's start to the
                // current entry's end when dragging forward, and the reverse when dragging back.
                case Down2: // DOWN - Výběr dragem
                    if (POS2 == null) POS2 = pos;
                    if (pos.TextCursorPosition >= 0) CursorPosition = pos.TextCursorPosition;
                    if (Shift) SetKeySelection();
                    else
                        if (pos.TextCursorPosition > POS2.TextCursorPosition)
                    {
                        SelectionStart = POS2.Word_Start;
                        SelectionLength = pos.Word_End - POS2.Word_Start;
                        SelectionEnd = pos.Word_End;
                    }
                    else
                    {
                        SelectionStart = pos.Word_Start;
                        SelectionLength = POS2.Word_End - pos.Word_Start;
                        SelectionEnd = POS2.Word_End;
                    }
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;

                // Line-wise drag spans from the first character of the upper line through the
                // newline of the lower one.
                case Down3: // DOWN - Výběr dragem
                    if (POS2 == null) POS2 = pos;
                    if (pos.TextCursorPosition >= 0) CursorPosition = pos.TextCursorPosition;
                    if (Shift) SetKeySelection();
                    else
                        if (pos.TextCursorPosition > POS2.TextCursorPosition)
                    {
                        SelectionStart = TXT[POS2.CursorLine].FirstChar;
                        SelectionEnd = TXT[pos.CursorLine].FirstChar + TXT[pos.CursorLine].Text.Length;
                        SelectionLength = SelectionEnd - SelectionStart;
                    }
                    else
                    {
                        SelectionStart = TXT[pos.CursorLine].FirstChar;
                        SelectionEnd = TXT[POS2.CursorLine].FirstChar + TXT[POS2.CursorLine].Text.Length;
                        SelectionLength = SelectionEnd - SelectionStart;
                    }
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
            }
            Refresh();
        }
        /// <summary>
        /// Handles Tab, Shift and navigation keys before the normal key events. Navigation sets
        /// e.IsInputKey so arrow keys reach the control instead of moving focus, then scrolls the
        /// caret into view; with Shift held a move extends the selection.
        /// </summary>
        public void PreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            if (TXT == null) return;

            Boolean IsInput = false;
            switch ((int)e.KeyCode)
            {
                case 9:     // VK_TAB:
                    InsertKey((char)9);
                    return;
                // Pressing Shift with no selection anchors the selection at the caret and stores
                // POS1 as the drag anchor for a Shift+click.
                case 16:    //VK_SHIFT   
                    Shift = true;
                    if (SelectionLength == 0)
                    {
                        ClearSelection();
                        POS2 = POS1;
                    }
                    return;

                // Vertical moves keep the column in CursorXLockPosition and resolve the caret's
                // painted position one row lower through GetRealPos, so the caret lands on the
                // character cell at that x, or at the end of a shorter line.
                case 40:    // bylo VK_CURDOWN:
                    if (POS1.CursorLine < TXT.Count - 1)
                    {
                        if (CursorXLockPosition == -1) CursorXLockPosition = CursorXTruePosition;
                        POS1 = GetRealPos(CursorXLockPosition, CursorYTruePosition + VyskaRadky);   //  K U R S O R   S E   N A C H Á Z Í   N A (+)Y větší = dolu!
                        CursorPosition = POS1.TextCursorPosition;   // CursorPosition na tuto pozici
                        CursorTick = true;
                        if (e.Shift == true) SetKeySelection();
                        else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    return;
                // PageDown moves by the view height less four rows: a 320 px box jumps 320 − 64 =
                // 256 px, which is 16 lines.
                case 34:    // bylo VK_PAGEDOWN:
                    if (POS1.CursorLine < TXT.Count - 1)
                    {
                        if (CursorXLockPosition == -1) CursorXLockPosition = CursorXTruePosition;
                        int PageJump = PicBox.Height - 4 * VyskaRadky;
                        if (PageJump < 0) PageJump = 0;
                        POS1 = GetRealPos(CursorXLockPosition, CursorYTruePosition + PageJump);   //  K U R S O R   S E   N A C H Á Z Í   N A (+)Y větší = dolu!
                        CursorPosition = POS1.TextCursorPosition;   // CursorPosition na tuto pozici
                        CursorTick = true;
                        if (e.Shift == true) SetKeySelection();
                        else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    return;
                case 38:    // bylo VK_UP:
                    if (CursorPosition > 0)
                    {
                        if (CursorXLockPosition == -1) CursorXLockPosition = CursorXTruePosition;
                        POS1 = GetRealPos(CursorXLockPosition, CursorYTruePosition - VyskaRadky);   //  K U R S O R   S E   N A C H Á Z Í   N A (-)Y menší = nahoru!
                        CursorPosition = POS1.TextCursorPosition;   // CursorPosition na tuto pozici
                        CursorTick = true;
                        if (e.Shift == true) SetKeySelection();
                        else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    return;
                case 33:    // bylo VK_PAGEUP:
                    if (CursorPosition > 0)
                    {
                        if (CursorXLockPosition == -1) CursorXLockPosition = CursorXTruePosition;
                        int PageJump = PicBox.Height - 4 * VyskaRadky;
                        if (PageJump < 0) PageJump = 0;
                        POS1 = GetRealPos(CursorXLockPosition, CursorYTruePosition - PageJump);   //  K U R S O R   S E   N A C H Á Z Í   N A (-)Y menší = nahoru!
                        CursorPosition = POS1.TextCursorPosition;   // CursorPosition na tuto pozici
                        CursorTick = true;
                        if (e.Shift == true) SetKeySelection();
                        else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    return;
                // Horizontal moves drop the column lock, so the next vertical move starts from the
                // new x.
                case 37:    // bylo VK_LEFT:
                    if (CursorPosition > 0)
                    {
                        CursorXLockPosition = -1;
                        CursorPosition--;
                        CursorTick = true;
                        if (e.Shift == true) SetKeySelection();
                        else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    return;
                case 39:    // bylo VK_RIGHT:
                    if (CursorPosition < TextTemp.Length)
                    {
                        CursorXLockPosition = -1;
                        CursorPosition++;
                        CursorTick = true;
                        if (e.Shift == true) SetKeySelection();
                        else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    return;
                // Home goes to the line's first character and Ctrl+Home to offset 0; nothing moves
                // when the caret is already at 0.
                case 36:    // bylo VK_HOME:
                    if (CursorPosition > 0)
                    {
                        CursorXLockPosition = -1;
                        if (e.Control == true) CursorPosition = 0;
                        else
                        {
                            int Line = GetCursorLine();
                            CursorPosition = TXT[Line].FirstChar;
                        }
                        CursorTick = true;
                        if (e.Shift == true) SetKeySelection();
                        else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    return;
                // End stops before the line's newline at FirstChar + Text.Length − 1; Ctrl+End
                // goes to the text length.
                case 35:    // bylo VK_END:
                    if (POS1.CursorLine < TXT.Count - 1 || CursorPosition < Text.Length - 1)
                    {
                        CursorXLockPosition = -1;
                        if (e.Control == true) CursorPosition = Text.Length;
                        else
                        {
                            int Line = GetCursorLine();
                            CursorPosition = TXT[Line].FirstChar + TXT[Line].Text.Length - 1;
                        }
                        CursorTick = true;
                        if (e.Shift == true) SetKeySelection();
                        else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    return;
            }
        }
        /// <summary>
        /// Returns -1 for a line outside TXT.
        /// </summary>
        public int GetFirstCharIndexFromLine(int Line)
        {
            if (Line < 0 || Line >= TXT.Count) return -1;
            return TXT[Line].FirstChar;
        }
        public int GetLineFromCharIndex(int Position)
        {
            if (TXT == null) return -1;
            // Scans from the last line down to the first whose FirstChar is not greater than
            // Position; positions past the end map to the last line, and a negative Position finds
            // none and gives -1.
            int Line = TXT.Count() - 1;
            while ((Line >= 0) && (Position < TXT[Line].FirstChar)) Line--;
            if (Line == -1) return -1;
            return Line;
        }
        /// <summary>
        /// SelectionLength follows from start and end, so nothing else needs setting; the caret
        /// stays where it was.
        /// </summary>
        public void SelectAll()
        {
            SelectionStart = 0;
            SelectionEnd = Text.Length;
        }
        /// <summary>
        /// Recomputes the selection after a Shift move as the range between the anchor
        /// SelectionFirst and the caret, in whichever order they fall.
        /// </summary>
        private void SetKeySelection()
        {
            if (SelectionFirst != -1)
            {
                // The caret coming back to the anchor collapses the selection; otherwise the
                // selection runs from the anchor to the caret.
                if (CursorPosition == SelectionFirst) SelectionStart = SelectionEnd = CursorPosition;
                if (CursorPosition > SelectionFirst) { SelectionStart = SelectionFirst; SelectionEnd = CursorPosition; }
                else { SelectionStart = CursorPosition; SelectionEnd = SelectionFirst; }
                SelectionLength = SelectionEnd - SelectionStart;
                return;
            }

            // With an anchor of -1 the selection only grows, pulling its start down or its end up
            // to the caret.
            if (SelectionStart > CursorPosition)
            {
                SelectionStart = CursorPosition;
                SelectionLength = SelectionEnd - SelectionStart;
            }
            if (SelectionEnd < CursorPosition)
            {
                SelectionEnd = CursorPosition;
                SelectionLength = SelectionEnd - SelectionStart;
            }
        }
        /// <summary>
        /// Ctrl+wheel scrolls horizontally and a plain wheel vertically, both by half of Delta, so
        /// one 120 notch moves 60 px. The vertical path goes through the scroll bar, whose
        /// ValueChanged handler copies the value to PxPosY and repaints.
        /// </summary>
        public void MouseWheel(object sender, MouseEventArgs e)
        {
            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
            {
                PxPosX = SnapToChar(PxPosX - e.Delta / 2);
                Refresh();
            }
            else
            {
                int v = ScrollV.Value;
                v -= (e.Delta / 2);
                if (v < 0) v = 0; if (v > ScrollV.Maximum) v = ScrollV.Maximum;
                ScrollV.Value = v;
            }
        }
        private void ScrollV_ValueChanged(object sender, EventArgs e)
        {
            if (ScrVenable)
            {
                PxPosY = ScrollV.Value;
                if (PxPosY < 0) PxPosY = 0;
                Refresh();
            }
        }
        private void PicBox_SizeChanged(object sender, EventArgs e)
        {
            Refresh();
        }
        /// <summary>
        /// Converts the last mouse position from screen to document pixels using the horizontal
        /// offset and the painted, possibly animated, vertical offset.
        /// </summary>
        private Position_Def GetActPos()
        {
            return GetRealPos(MouseX + PxPosX, MouseY + (int)PxPosYtemp);
        }
        private Position_Def GetActPos(int X, int Y)
        {
            X += PxPosX; Y += (int)PxPosYtemp;
            return GetRealPos(X, Y);
        }
        private Position_Def GetActPos(int X, int Y, Boolean BezPoznamek)
        {
            X += PxPosX; Y += (int)PxPosYtemp;
            return GetRealPos(X, Y, BezPoznamek);
        }
        private Position_Def GetRealPos(int X, int Y)
        {
            return GetRealPos(X, Y, false);
        }
        /// <summary>
        /// Resolves document pixels to a text position: the row is Y / VyskaRadky clamped to the
        /// last line, and the column comes from the DeToken entry under X. The result is returned
        /// and also stored in POS1; any exception yields null. With BezPoznamek the comment part is
        /// cut off first, so hits in comments resolve into the code before them.
        /// </summary>
        private Position_Def GetRealPos(int X, int Y, bool BezPoznamek)
        {
            try
            {
                POS1 = new Position_Def();
                if (Y < 0) Y = 0;
                // X below Tab0 is raised to it; since the first entry starts at Tab0, the backward
                // scan below stops at index 0 at the latest.
                if (X < Tab0) X = Tab0;
                int Line = Y / VyskaRadky;
                if (Line >= TXT.Count) Line = TXT.Count - 1;
                if (Line < TXT.Count && Line >= 0)
                {
                    int Poznamka = TXT[Line].Text.Length;
                    if (BezPoznamek)
                    {
                        int I1 = LnxCompiler.GetRealPoznamkaPos(TXT[Line].Text);
                        if (I1 >= 0)
                            Poznamka = I1;
                    }

                    List<Slova_Def> sd = DeToken(TXT[Line].Text.Substring(0, Poznamka));
                    // LineWidth is the right edge of the last entry; RefreshInfo compares the
                    // mouse against it.
                    if (sd.Count() > 0) POS1.LineWidth = sd[sd.Count() - 1].PosPx + sd[sd.Count() - 1].WidthPx;
                    int i = sd.Count - 1;
                    // With Tab1 = 208, Tab2 = 288 and the line "\tld\ta,1\n", entries start at 32,
                    // 208, 224, 288, 296, 304 and 312 px. X = 300 walks back past the newline and
                    // "1" to "," at 296, column (300 − 296) / 8 = 0, so the caret goes to line
                    // offset 5.
                    if (sd.Count > 0)
                    {
                        while (sd[i].PosPx > X) i--;

                        // A tab hit puts the caret on the tab character itself, whichever part of
                        // the gap was clicked.
                        if (sd[i].Text == "\t")
                        {
                            int CharPosition = sd[i].Pos;
                            POS1.CursorXPositionInLine = CharPosition;
                            POS1.Word_Start = TXT[Line].FirstChar + CharPosition;
                            POS1.Word_End = POS1.Word_Start + 1;
                        }
                        else
                        {
                            // A hit on the newline entry, past the text, falls back to the last
                            // real entry, and the column clamp puts the caret at its end; a line
                            // holding only its newline puts it at column 0.
                            if (sd[i].Text == "\n")
                            {
                                if (sd.Count == 1)
                                {
                                    int CharPosition = 0;
                                    POS1.CursorXPositionInLine = 0;
                                    POS1.Word_Start = TXT[Line].FirstChar;
                                    POS1.Word_End = POS1.Word_Start + 1;
                                }
                                else
                                {
                                    i--;
                                    int CharPosition = (X - sd[i].PosPx) / 8;
                                    if (CharPosition > sd[i].Text.Length) CharPosition = sd[i].Text.Length;
                                    POS1.CursorXPositionInLine = sd[i].Pos + CharPosition;
                                    POS1.Word_CursorPos = CharPosition;
                                    POS1.Word_Start = TXT[Line].FirstChar + sd[i].Pos;
                                    POS1.Word_End = POS1.Word_Start + sd[i].Text.Length;
                                    POS1.Word_Len = POS1.Word_End - POS1.Word_Start;
                                }
                            }
                            else
                            {
                                int CharPosition = (X - sd[i].PosPx) / 8;
                                if (CharPosition > sd[i].Text.Length) CharPosition = sd[i].Text.Length;
                                POS1.CursorXPositionInLine = sd[i].Pos + CharPosition;
                                POS1.Word_CursorPos = CharPosition;
                                POS1.Word_Start = TXT[Line].FirstChar + sd[i].Pos;
                                POS1.Word_End = POS1.Word_Start + sd[i].Text.Length;
                                POS1.Word_Len = POS1.Word_End - POS1.Word_Start;
                            }
                        }
                    }
                    else
                    {
                        int CharPosition = 0;
                        POS1.CursorXPositionInLine = 0;
                    }
                    POS1.CursorLine = Line;
                    POS1.TextCursorPosition = TXT[Line].FirstChar + POS1.CursorXPositionInLine;
                }
                return POS1;
            }
            catch { return null; }
        }
        /// <summary>
        /// Splits a line into word and delimiter entries with character offsets, then lays them out
        /// in pixels: 8 px per character from Tab0, tabs extending to the next of Tab1 to Tab4, and
        /// every entry from the first comment start onward marked as Comment.
        /// </summary>
        private List<Slova_Def> DeToken(String str)
        {
            List<Slova_Def> slv = new List<Slova_Def>(0);

            int L1 = -1, L2 = -1, i1;
            Boolean KomentarZacit = false, IgnorKomentar;

            if (str.Length > 0)
            {
                // "ld a,1" yields "ld" at 0, " " at 2, "a" at 3, "," at 4 and "1" at 5; empty
                // words between adjacent delimiters are dropped while delimiters are always kept.
                do
                {
                    L1 = L2 + 1;
                    L2 = str.IndexOfAny(rozdel, L1);
                    if (L2 == -1) L2 = str.Length;

                    Slova_Def T1 = new Slova_Def();
                    T1.Text = str.Substring(L1, L2 - L1);
                    T1.Pos = L1;
                    if (T1.Text != "")
                        slv.Add(T1);
                    if (L2 < str.Length)
                    {
                        foreach (char ix in rozdel)
                            if (str.Substring(L2, 1) == ix.ToString())
                            {
                                Slova_Def T2 = new Slova_Def();
                                T2.Text = ix.ToString();
                                T2.Pos = L2;
                                slv.Add(T2);
                            }
                    }
                }
                while (L2 != str.Length);
            }
            Font F1 = Arial10;
            i1 = Tab0;

            IgnorKomentar = false;
            Boolean Ignorquote = false;
            for (int i2 = 0; i2 < slv.Count; i2++)
            {
                // A double quote is a delimiter entry of its own, so it toggles quoted mode by
                // itself; ';' and "//" inside quotes do not start a comment.
                if (StringExtensions.Left(slv[i2].Text, 1) == "\"") Ignorquote = !Ignorquote;
                if (!Ignorquote)
                {
                    // A ';' starts a comment unless it sits between apostrophe entries, as in cp
                    // ';', which splits into "'", ";" and "'". When the ';' is one of the first
                    // two entries or the last one, it always starts a comment.
                    if (StringExtensions.Left(slv[i2].Text, 1) == ";")
                    {
                        if (slv.Count > i2 + 1 && i2 > 1)
                        {
                            if ((slv[i2 - 1].Text != "'") || (StringExtensions.Left(slv[i2 + 1].Text, 1) != "'"))
                            {
                                F1 = Arial10i;
                                KomentarZacit = true;
                            }
                        }
                        else
                        {
                            F1 = Arial10i;
                            KomentarZacit = true;
                        }
                    }
                    else
                        if (slv.Count > i2 + 1 && slv[i2].Text == "/" && slv[i2 + 1].Text == "/")
                    {
                        // Two consecutive '/' entries start a comment as well.
                        F1 = Arial10i;
                        KomentarZacit = true;
                    }
                }

                if (KomentarZacit)
                {
                    slv[i2].Comment = true;
                }

                // Width accumulates in i1 from Tab0, so PosPx is each entry's document x before
                // horizontal scrolling.
                int Width;
                switch (slv[i2].Text)
                {
                    case ",":
                        Width = slv[i2].Text.Length * 8;
                        slv[i2].PosPx = i1;
                        slv[i2].WidthPx = Width;
                        i1+= Width;
                        break;
                    // A tab advances to the next stop beyond the current x; past Tab4 it leaves x
                    // unchanged. A lone tab entry jumps straight to Tab3.
                    case "\t":
                        slv[i2].PosPx = i1;
                        if (slv.Count == 1)
                        {
                            i1 = Tab3;
                            break;
                        }
                        int TX = Tab0;
                        if (i1 > 0 && i1 < Tab1) TX = Tab1;
                        if (i1 >= Tab1 && i1 < Tab2) TX = Tab2;
                        if (i1 >= Tab2 && i1 < Tab3) TX = Tab3;
                        if (i1 >= Tab3 && i1 < Tab4) TX = Tab4;

                        if (i1 < TX) i1 = TX;
                        slv[i2].WidthPx = i1 - slv[i2].PosPx;
                        break;
                    default:
                        slv[i2].PosPx = i1;
                        Width = slv[i2].Text.Length * 8;
                        slv[i2].WidthPx = Width;
                        i1 += Width;
                        break;
                }
            }
            return slv;
        }
        /// <summary>
        /// Draws one entry character by character at an 8 px pitch, painting the selection fill,
        /// the search-match fill and the caret. SelectionPos is the text offset of the entry's
        /// first character, so each cell is compared with the selection and CursorPosition, and
        /// whenever the caret cell is drawn its document position is recorded for vertical
        /// navigation.
        /// </summary>
        private void LnxDrawString(String Text, Font Font, int X, int Y, Color Barva, int SelectionPos, int TabSize, int Line)
        {
            // A tab is one character but spans TabSize pixels, so its selection fill covers the
            // whole gap.
            if (Text == "\t")
            {
                if (SelectionPos >= SelectionStart && SelectionPos < SelectionStart + SelectionLength)
                    gr.FillRectangle(GetBrush(BarvaSelect), X + 2, Y, TabSize, VyskaRadky);

                if (SelectionPos == CursorPosition)
                {
                    if (CursorTick)
                        gr.FillRectangle(GetBrush(Color.Black), X + 2, Y, 2, VyskaRadky);
                    CursorXTruePosition = X + 2 + PxPosX;
                    CursorYTruePosition = Y + PxPosY;
                }
            }
            else
            {
                for (int i = 0; i < Text.Length; i++)
                {
                    if (SelectionPos >= SelectionStart && SelectionPos < SelectionStart + SelectionLength)
                        gr.FillRectangle(GetBrush(BarvaSelect), X + 2, Y, 8, VyskaRadky);

                    if (Text.Substring(i, 1) != " ")
                    {
                        // A whole-entry, case-insensitive match with LnxCompiler.SearchText gets a
                        // translucent green cell behind each glyph.
                        if (Text.ToLower() == LnxCompiler.SearchText.ToLower())
                        {
                            gr.FillRectangle(GetBrush(Color.FromArgb(128, 0, 0xFF, 0)), X + 2, Y, 8, VyskaRadky);
                            gr.DrawString(Text.Substring(i, 1), Font, GetBrush(Barva), X, Y);
                        }
                        else
                            gr.DrawString(Text.Substring(i, 1), Font, GetBrush(Barva), X, Y);
                    }

                    if (SelectionPos == CursorPosition)
                    {
                        if (CursorTick)
                            gr.FillRectangle(GetBrush(Color.Black), X + 2, Y, 2, VyskaRadky);

                        CursorXTruePosition = X + 2 + PxPosX;
                        CursorYTruePosition = Y + PxPosY;
                    }

                    // The newline entry does not advance x, so its cell coincides with the
                    // position right after the last character.
                    if (Text != "\n") X += 8;
                    SelectionPos++;
                }
            }

            // After the loop SelectionPos is one past the entry, so a caret right after the entry
            // is drawn at its end.
            if (SelectionPos == CursorPosition)
                if (Text != "\n")
                {
                    if (CursorTick)
                        gr.FillRectangle(GetBrush(Color.Black), X + 2, Y, 2, VyskaRadky);
                    CursorXTruePosition = X + 2 + PxPosX;
                    CursorYTruePosition = Y + PxPosY;
                }
        }
        private int GetCursorLine()
        {
            if (CursorPosition < 0)
            {
                CursorPosition = TXT[TXT.Count - 1].FirstChar;
                return TXT.Count - 1;
            }

            if (TXT.Count < 2) return TXT.Count - 1;

            int left = 0;
            int right = TXT.Count - 1;
            int result = 0;
            while (left <= right)
            {
                int mid = left + (right - left) / 2;

                if (TXT[mid].FirstChar <= CursorPosition)
                {
                    result = mid;
                    left = mid + 1;
                }
                else
                {
                    right = mid - 1;
                }
            }
            return result;
        }
        /// <summary>
        /// Marks Line for the debugger colour and scrolls it into view.
        /// </summary>
        public void DebuggerPosition(int Line)
        {
            DebuggerPositionTmp = Line;
            LineFocus(Line);
        }
        /// <summary>
        /// Centres the caret's line vertically and keeps the caret horizontally in view.
        /// </summary>
        public void CursorMiddleFocus()
        {
            int Line = GetLineFromCharIndex(CursorPosition);
            LineFocusMiddle(Line);
            CursorHorizontalFocus();
        }
        public void CursorFocus()
        {
            int Line = GetLineFromCharIndex(CursorPosition);
            LineFocus(Line);
            CursorHorizontalFocus();
        }
        public void LineFocus(int Line)
        {
            int TopLine = PxPosY / VyskaRadky;

            if (TopLine > Line)
            {
                PxPosY = Line * VyskaRadky;
                if (PxPosY < 0) PxPosY = 0;
                return;
            }

            int picLines = PicBox.Height / VyskaRadky;
            if (TopLine + picLines < Line + 1)
            {
                PxPosY = (Line - picLines + 1) * VyskaRadky;
            }

            if (PxPosY < 0) PxPosY = 0;
        }
        public void LineFocusMiddle(int Line)
        {
            PxPosY = Line * VyskaRadky - PicBox.Height / 2;
            if (PxPosY < 0) PxPosY = 0;
        }
        public void LineFocusTop(int Line)
        {
            PxPosY = Line * VyskaRadky;
            if (PxPosY < 0) PxPosY = 0;
        }
        /// <summary>
        /// Repaints the whole view into the cached bitmap and shows it: clamps the scroll, syncs
        /// both bars, draws the gutter and every visible line, then the hover box and register
        /// panel when enabled. Exceptions during painting are swallowed, so a failed paint leaves
        /// whatever was drawn up to that point.
        /// </summary>
        public void Refresh()
        {
            try
            {
                if (TXT == null) return;

                // This limit is the plain content height, without the five spare rows
                // ScrollV_Refresh allows; content shorter than the view pins PxPosY at 0.
                int ScrollVmax = (TXT.Count()) * VyskaRadky - PicBox.Height;
                if (PxPosY > ScrollVmax)
                    PxPosY = ScrollVmax;
                if (ScrollVmax < 0)
                    PxPosY = 0;

                if (!Animation) PxPosYtemp = PxPosY;

                if (PicBox.Width < 1 || PicBox.Height < 1)
                {
                    return;
                }
                ScrollV_Refresh();
                ScrollH_Refresh(MaxLineWidthPx);

                if (bi == null || bi.Width != PicBox.Width || bi.Height != PicBox.Height)
                {
                    bi = new Bitmap(PicBox.Width, PicBox.Height);
                    gr = Graphics.FromImage(bi);
                }

                gr.Clear(Color.White);
                gr.FillRectangle(GetBrush(Color.LightGray), new Rectangle(0, 0, Tab0, bi.Height));
                int L1;
                int Line = 0;
                // Rows run from one above the view to one below, so partly visible lines at both
                // edges are drawn while the painted offset is not a multiple of the row height.
                for (L1 = -(VyskaRadky); L1 < (bi.Height + VyskaRadky); L1 += VyskaRadky)
                {
                    Line = L1 / VyskaRadky + (int)PxPosYtemp / VyskaRadky;
                    RefreshLine(Line);
                }

                // Shift and rotate mnemonics show an image one row above the mouse; any other Info
                // is drawn in a dark translucent box at least 80 px wide.
                if (AltKey)
                {
                    if (Info != "")
                    {
                        switch (Info)
                        {
                            case "rla": gr.DrawImage(AssemblerEditor.Obrazky[4], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            case "rl": gr.DrawImage(AssemblerEditor.Obrazky[4], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            case "rlca": gr.DrawImage(AssemblerEditor.Obrazky[3], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            case "rlc": gr.DrawImage(AssemblerEditor.Obrazky[3], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            case "rr": gr.DrawImage(AssemblerEditor.Obrazky[2], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            case "rra": gr.DrawImage(AssemblerEditor.Obrazky[2], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            case "rrc": gr.DrawImage(AssemblerEditor.Obrazky[1], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            case "rrca": gr.DrawImage(AssemblerEditor.Obrazky[1], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            case "sll": gr.DrawImage(AssemblerEditor.Obrazky[0], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            case "srl": gr.DrawImage(AssemblerEditor.Obrazky[5], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            case "sra": gr.DrawImage(AssemblerEditor.Obrazky[6], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            case "sla": gr.DrawImage(AssemblerEditor.Obrazky[7], MouseX + 48, MouseY - VyskaRadky * 1); break;
                            default:
                                var size5 = gr.MeasureString(Info, Fnt9);
                                if (size5.Width < 80) size5.Width = 80;
                                gr.FillRectangle(GetBrush(Color.FromArgb(222, 32, 0, 0)), MouseX + VyskaRadky * 1, MouseY, size5.Width + 8, size5.Height + 8);
                                gr.DrawString(Info, Fnt9, GetBrush(Color.White), MouseX + 20, MouseY + 4);
                                break;
                        }

                        Application.DoEvents();
                    }
                }

                // The register panel is a 200 × 330 px overlay at the right edge, rebuilt from
                // live CPU state on every repaint.
                if (AssemblerEditor.ShowRegisters)
                {
                    EmuLib.HEX = HEX;
                    int p = PicBox.Width - 200, py = 16;
                    string B1 = "";

                    B1 = "PC: " + EmuLib.HexNehex4(Z80.PC) + "\tSP: " + EmuLib.HexNehex4((ushort)Z80.SP) + "\n";

                    if (Z80.IFF1_ei) B1 += "EI"; else B1 += "DI"; B1 += "  IM" + Z80.IM.ToString();
                    // In interrupt mode 2 the word at I × 256 + 255 is shown as well.
                    if (Z80.IM == 2) B1 += " (adr: " + EmuLib.HexNehex2(Z80.peekW_Fast(Z80.I * 256 + 255)) + ")";

                    B1 += "\n\nA: " + EmuLib.HexNehex2(Z80.A) + "  (bin): " + StringExtensions.Right("0000000" + System.Convert.ToString(Z80.A, 2), 8);
                    if (Z80.A > 32 && Z80.A < 128) B1 += " \"" + Convert.ToChar(Z80.A) + "\"";
                    B1 += "\n";
                    B1 += "A': " + Z80.A1.ToString() + "\n\n"; ;

                    B1 += "H: " + EmuLib.HexNehex2(Z80.H) + "\tL: " + EmuLib.HexNehex2(Z80.L) +
                         "\nD: " + EmuLib.HexNehex2(Z80.D) + "\tE: " + EmuLib.HexNehex2(Z80.E) +
                        "\nB: " + EmuLib.HexNehex2(Z80.B) + "\tC: " + EmuLib.HexNehex2(Z80.C) +
                        "\nR: " + EmuLib.HexNehex2(Z80._R) + "\tI: " + EmuLib.HexNehex2(Z80.I) + "\n\n"; ;

                    B1 += "HL: " + EmuLib.HexNehex4((ushort)Z80.HL()) + "\tHL´: " + EmuLib.HexNehex4((ushort)(Z80.H1 * 256 + Z80.L1)) +
                        "\nDE: " + EmuLib.HexNehex4((ushort)Z80.DE()) + "\tDE´: " + EmuLib.HexNehex4((ushort)(Z80.D1 * 256 + Z80.E1)) +
                        "\nBC: " + EmuLib.HexNehex4((ushort)Z80.BC()) + "\tBC´: " + EmuLib.HexNehex4((ushort)(Z80.B1 * 256 + Z80.C1)) +
                        "\nAF: " + EmuLib.HexNehex4((ushort)Z80.AF()) + "\tAF´: " + EmuLib.HexNehex4((ushort)(Z80.A1 * 256 + Z80.F1)) +
                        "\n\nIX: " + EmuLib.HexNehex4((ushort)Z80._IX) + "\tIY:  " + EmuLib.HexNehex4((ushort)Z80._IY) + "\n\n";

                    // Flag bits from bit 7 down to bit 0 print as S Z Y H X P N C, with '-' for a
                    // clear bit, so 0x41 shows "- Z - - - - - C".
                    byte xx = Z80.ReadF();
                    B1 += "F:  " + ((xx & 0x80) != 0 ? "S " : "- ") + ((xx & 0x40) != 0 ? "Z " : "- ") + ((xx & 0x20) != 0 ? "Y " : "- ") +
                                    ((xx & 0x10) != 0 ? "H " : "- ") + ((xx & 0x08) != 0 ? "X " : "- ") + ((xx & 0x04) != 0 ? "P " : "- ") +
                                    ((xx & 0x02) != 0 ? "N " : "- ") + ((xx & 0x01) != 0 ? "C " : "- ");

                    // Scales seconds by 1000 up to three times: 0.0000025 s becomes 2.5 us.
                    string tu = " s";
                    double ttt = Z80.TactRealTime;
                    if (ttt < 1) { ttt *= 1000; tu = " ms"; }
                    if (ttt < 1) { ttt *= 1000; tu = " us"; }
                    if (ttt < 1) { ttt *= 1000; tu = " ns"; }
                    B1 += "\n\nT-states: " + Z80.Tstates.ToString() + "\nTime: " + ttt.ToString() + tu;

                    gr.FillRectangle(GetBrush(Color.FromArgb(222, 32, 0, 0)), p, py, 200, 330);
                    gr.DrawString(B1, Fnt9, GetBrush(Color.White), p + 8, py + 8, AlignLeft);
                    PicBox.Image = bi;
                }
                else
                    PicBox.Image = bi;
            }
            catch
            {
                ;
            }
        }
        /// <summary>
        /// Flags a 0-based line for the error background; an out-of-range line sets no flag but is
        /// still passed, minus one, to LnxCompiler.Nahled_ErrorLine.
        /// </summary>
        public void SetErrorLine(int Line)
        {
            if (Line >= 0 && Line < TXT.Count())
                TXT[Line].ErrorLine = true;
            LnxCompiler.Nahled_ErrorLine = Line - 1;
            LnxCompiler.SourceChecker_Refresh = true;
        }
        /// <summary>
        /// Clears every line's error flag and resets the compiler's error line to -1.
        /// </summary>
        public void ClearErrors()
        {
            if (TXT == null) return;

            for (int i = 0; i < TXT.Count(); i++)
                TXT[i].ErrorLine = false;
            LnxCompiler.Nahled_ErrorLine = -1;
            LnxCompiler.SourceChecker_Refresh = true;
        }
        /// <summary>
        /// Draws a rounded count badge at the right edge of a line that starts with a label the
        /// compiler knows, showing that label's JumpRefs. Lines starting with whitespace, '#',
        /// braces, ';' or '.' and labels without references get nothing.
        /// </summary>
        private void DrawJumpBadge(int Line, int PosY)
        {
            if (!ShowCallCounter || !LnxCompiler.JumpRefsReady) return;
            string t = TXT[Line].Text;
            if (string.IsNullOrEmpty(t)) return; // Stejný výklad „Navest“ jako v DeToken: volitelný znak ●
            int s = t[0] == '●' ? 1 : 0;
            if (s >= t.Length) return;
            char c0 = t[s];
            if (c0 == ' ' || c0 == '\t' || c0 == '#' || c0 == '{' || c0 == '}' || c0 == ';' || c0 == '.') return;
            int e = s;
            while (e < t.Length && t[e] != ' ' && t[e] != '\t' && t[e] != ':' && t[e] != ';') e++;
            if (e == s) return;
            int ixr = LnxCompiler.NavestiVvyhledatIndexBezOhleduNaVykricnik(t.Substring(s, e - s));
            if (ixr < 0) return;
            var Lbl = LnxCompiler.Labels;
            if (ixr >= Lbl.Length) return;
            NavestiDef Def = Lbl[ixr];
            if (Def == null || Def.IsEQU || Def.ParentLabel != "") return; // Master label a vnitřní .*: ponechávají badge; Jump* jen u lokální kopie (ne EQU ani vnitřní .*)
            int n = Def.JumpRefs;
            if (n <= 0) return;

            String txt = n.ToString();
            var sz = gr.MeasureString(txt, FntBadge, 200, StringFormat.GenericTypographic);
            // The badge is at least 20 px wide, otherwise the text width plus 10, and sits 6 px
            // from the right edge; its corners are arcs of 8 px diameter, drawn with anti-aliasing
            // that is restored afterwards.
            int w = Math.Max(20, (int)Math.Ceiling(sz.Width) + 10);
            int h = VyskaRadky - 2;
            int x = bi.Width - w - 6;
            int y = PosY + 2;

            var oldHints = gr.SmoothingMode;
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath gp = new GraphicsPath())
            {
                int d = 8;
                gp.AddArc(x, y, d, d, 180, 90);
                gp.AddArc(x + w - d, y, d, d, 270, 90);
                gp.AddArc(x + w - d, y + h - d, d, d, 0, 90);
                gp.AddArc(x, y + h - d, d, d, 90, 90);
                gp.CloseFigure();
                gr.FillPath(GetBrush(BadgeFill), gp);
                using (Pen pw = new Pen(BadgeBorder))
                    gr.DrawPath(pw, gp);
            }
            gr.SmoothingMode = oldHints;
            gr.DrawString(txt, FntBadge, GetBrush(Color.Black),
                x + (w - sz.Width) / 2, y + (h - sz.Height) / 2, StringFormat.GenericTypographic);
        }
        /// <summary>
        /// Paints one line at its offset from the painted scroll position: gutter colour bar, row
        /// background, each DeToken entry in its colour, then the jump badge and a separator rule.
        /// </summary>
        private void RefreshLine(int Line)
        {
            if (Line >= 0 && Line < TXT.Count())
            {
                int PosY = Line * VyskaRadky - (int)PxPosYtemp;
                Color BarvaRadku = Color.White;
                Color BarvaJednotky = TXT[Line].RegionColor;

                gr.FillRectangle(GetBrush(BarvaJednotky), 4, PosY + 1, 8, VyskaRadky);
                // Background priority: LineHighlight beats an error, which beats the debugger
                // line.
                if (DebuggerPositionTmp == Line) BarvaRadku = Color.LightSalmon;
                if (TXT[Line].ErrorLine) BarvaRadku = Color.FromArgb(255, 192, 192);
                if (LineHighlight - 1 == Line) BarvaRadku = LineHighlightColor;

                gr.FillRectangle(GetBrush(BarvaRadku), Tab0, PosY + 1, bi.Width - Tab0, VyskaRadky);
                String txt = TXT[Line].Text;
                // The '●' marker is drawn as a space so character offsets still line up with
                // FirstChar, and a dark red bar marks it in the gutter.
                if (Text.Length > 0 && StringExtensions.Left(txt, 1) == "●")
                {
                    txt = " " + txt.Substring(1);
                    gr.FillRectangle(GetBrush(Color.DarkRed), 0, PosY + 4, 41, 8);
                }

                List<Slova_Def> sdItems = DeToken(txt);

                Color Barva = Color.Black;
                bool Komentar1 = false;
                Instr = -1;
                Flag = -1;

                Font _F = Arial10;
                // i2 tracks the text offset of each entry, starting at FirstChar, for the
                // selection and caret tests in LnxDrawString.
                int i2 = TXT[Line].FirstChar;

                int SelStart = SelectionStart, SelLength = SelectionLength;
                Boolean JPtmp = false;

                if (sdItems.Count > 0)
                {
                    // BEZ IZ - viz předchozí verze. Obsahuje: Komentáře, Tokeny (instr, flag), selekce výběru, Oddělovače TAB
                    gr.SetClip(new Rectangle(Tab0, 0, Math.Max(0, bi.Width - Tab0), bi.Height));

                    // Clipping to the text area keeps horizontally scrolled entries out of the
                    // gutter.
                    Boolean ignorquote = false;
                    for (int i2b = 0; i2b < sdItems.Count; i2b++)
                    {
                        if (StringExtensions.Left(sdItems[i2b].Text, 1) == "\"") ignorquote = !ignorquote;
                        if (!Komentar1)
                        {
                            Barva = Color.Black;
                        }
                        if (sdItems[i2b].Comment)
                        {
                            Komentar1 = true;
                            Barva = Color.Green;
                            _F = Arial10i;
                        }
                        if (!Komentar1 && sdItems[i2b].Text != " ")
                        {
                            // Parentheses are dropped before the lookup so "(hl)" colours like
                            // "hl".
                            string SearchText = sdItems[i2b].Text.ToLower().Replace(")", "");
                            SearchText = SearchText.Replace("(", "");
                            string Text1 = SearchText;

                            bool found = TokenIndexMap.TryGetValue(Text1, out int i1);
                            if (!found) i1 = tokenArray.Length;

                            if (!ignorquote)  // bez ohledu na EnableToken se nebarvi text v uvozovkach
                                if (i1 != tokenArray.Length)
                                {
                                    Barva = tokenArray[i1].Color;
                                    if (tokenArray[i1].Type == 1) // C_Jump, Call
                                    {
                                        Instr = i2b;
                                        if (tokenArray[i1].Text == "jr" || tokenArray[i1].Text == "jp" || tokenArray[i1].Text == "call" || tokenArray[i1].Text == "ret") JPtmp = true; // C_Jump
                                    }
                                    // After jr, jp, call or ret a "c" is the carry condition:
                                    // index 7 (register c) is swapped for 17 (flag c) so it gets
                                    // the flag colour and counts as the flag operand.
                                    if (JPtmp)
                                        if (i1 == 7) { i1 = tokenC_flag; Barva = tokenArray[i1].Color; } //C_Jump  konverze "c" Registr na "c" Flag Carry

                                    if (tokenArray[i1].Type == 4) // FLAG/REGISTER RKG
                                    {
                                        Flag = i2b;
                                    }
                                }
                        }

                        // Inside a block comment every entry is red, overriding token and comment
                        // colours.
                        if (TXT[Line].IsPoznamka) Barva = Color.Red;

                        LnxDrawString(sdItems[i2b].Text, _F, sdItems[i2b].PosPx - PxPosX, PosY, Barva, i2, sdItems[i2b].WidthPx, Line);
                        i2 += sdItems[i2b].Text.Length;
                    }

                    gr.ResetClip(); // konec BEZ IZ
                }

                DrawJumpBadge(Line, PosY);

                string D1 = "";
                if (Instr != -1)
                    D1 = sdItems[Instr].Text.ToLower();

                string FlagText = "";
                if (Flag != -1)
                    FlagText = sdItems[Flag].Text;

                // A ret, jr or jp line with no flag-type operand gets a grey rule under it.
                if (D1 == "ret" || D1 == "jr" || D1 == "jp")
                {
                    if (FlagText == "")
                        gr.DrawLine(PenDarkGray, Tab0, PosY + 15, bi.Width - Tab0, PosY + 15);

                }
            }
        }
        /// <summary>
        /// Updates region colour state for one line during the Text setter's top-to-bottom scan.
        /// #region or #color followed by a space and a # with three hex digits sets regColorDef,
        /// and regColorTemp is taken before #endregion or #endcolor resets it, so both the opening
        /// and the closing line carry the colour. Parse errors are swallowed, leaving the state as
        /// far as it got.
        /// </summary>
        private void GetRegionColor(String txt)
        {
            try
            {
                txt = txt.ToLower();
                Color TempRegColor = regColorDef;

                // #Region, #EndRegion, #ColorE
                int i = txt.IndexOf("#region");
                if (i == -1) i = txt.IndexOf("#color");
                if (i != -1)
                {
                    i = txt.IndexOf('#', i + 1);
                    // With no '#' after the directive the default is reset and the method returns
                    // before regColorTemp is updated, so the line takes the colour computed for
                    // the line before it.
                    if (i == -1) { regColorDef = Color.White; return; }
                    if (txt.Substring(i - 1, 1) == " " || txt.Substring(i - 1, 1) == "\t")
                    {
                        if (txt.Length > i + 3)
                        {
                            // Each hex digit is multiplied by 16 (VyskaRadky): "#region #f80"
                            // gives 240, 128, 0.
                            int i0 = int.Parse(txt.Substring(i + 1, 1), System.Globalization.NumberStyles.HexNumber) * VyskaRadky;
                            int i1 = int.Parse(txt.Substring(i + 2, 1), System.Globalization.NumberStyles.HexNumber) * VyskaRadky;
                            int i2 = int.Parse(txt.Substring(i + 3, 1), System.Globalization.NumberStyles.HexNumber) * VyskaRadky;
                            regColorDef = Color.FromArgb(255, i0, i1, i2);
                        }
                    }

                }

                // #Ifused, #If, #Endif
                i = txt.IndexOf('{');
                // '{' or #ifused turns IfUsedColor on, and '}' or #endif turns it off below; the
                // flag is reset at the start of each Text assignment.
                if (i == -1) i = txt.ToLower().IndexOf("#ifused");
                if (i != -1)
                {
                    IfUsedColor = true;
                }

                regColorTemp = Color.FromArgb(regColorDef.R, regColorDef.G, regColorDef.B);

                // end
                i = txt.IndexOf("#endregion");
                if (i == -1) i = txt.IndexOf("#endcolor");
                if (i != -1)
                {
                    regColorDef = Color.White;
                }
                i = txt.IndexOf('}');
                if (i == -1) i = txt.ToLower().IndexOf("#endif");
                if (i != -1)
                {
                    IfUsedColor = false;
                }
            }
            catch { }
        }

        private Boolean IfUsedColor = false;
        /// <summary>
        /// Ring of UndoSteps + 1 = 256 snapshots indexed with &amp; UndoSteps. UndoActualPos is the
        /// next slot to write or the snapshot just restored, UndoMaxRedo the newest valid slot, and
        /// UndoLastHistory the oldest one Undo may return to.
        /// </summary>
        public Undo_def[] UndoData;
        public int UndoActualPos, UndoMaxRedo, UndoLastHistory;
        /// <summary>
        /// Hash of the last stored text; an equal hash skips storing, so repeated calls without an
        /// edit add nothing.
        /// </summary>
        private int LastTextHash = 0;
        private int LastCursorPos = 0;
        /// <summary>
        /// Used as a mask, which keeps indices within 0 to 255 because 255 is one less than a power
        /// of two.
        /// </summary>
        const int UndoSteps = 255;
        /// <summary>
        /// Undo works only after this has been called, because StoreNewUndo does nothing while
        /// UndoData is null. It also stores the current text as the first step, even when that
        /// text was stored last before the reset.
        /// </summary>
        public void UndoReset()
        {
            UndoData = new Undo_def[UndoSteps+1];
            UndoActualPos = 0;
            UndoLastHistory = 0;
            UndoMaxRedo = -1;
            LastTextHash = 0;
            StoreNewUndo();
        }
        public string SelectedText
        {
            get { return Text.Substring(SelectionStart, SelectionLength); }
            set { Paste(value); }
        }

        /// <summary>
        /// Saves text, caret, selection and scroll position into the slot at UndoActualPos and
        /// makes it the newest slot, so any redo entries past it become unreachable. CursorTick is
        /// switched on first so the caret is visible after an edit.
        /// </summary>
        public void StoreNewUndo()
        {
            CursorTick = true;
            if (UndoData == null) return;
            int hash = TextTemp.GetHashCode();
            if (hash == LastTextHash) return;
            LastTextHash = hash;
            LastCursorPos = CursorPosition;
            

            int UndoHistory = 256;
            int UndoActualPosTMP = UndoActualPos;

            // Udo-Redo: zkrášlování textu při jeho upadání z max
            Boolean P1 = (UndoMaxRedo == -1 || (UndoActualPosTMP == ((UndoMaxRedo + 1) & UndoSteps)));
            // When writing at the tip with 256 entries already spanning UndoLastHistory to
            // UndoMaxRedo, the oldest is dropped: LastHistory 0 and MaxRedo 255 give ((255 − 0) &
            // 255) + 1 = 256, so LastHistory moves to 1 and slot 0 is overwritten.
            if (P1 && UndoMaxRedo != -1 && ((UndoMaxRedo - UndoLastHistory & UndoSteps) + 1) >= UndoHistory)
            {
                UndoLastHistory++; UndoLastHistory = UndoLastHistory & UndoSteps;
            }

            UndoData[UndoActualPosTMP] = new Undo_def(CursorPosition, Text, PxPosY, SelectionStart, SelectionLength);
            UndoMaxRedo = UndoActualPosTMP;
            UndoActualPos++;
            UndoActualPos = UndoActualPos & UndoSteps;
        }
        public void Undo()
        {
            CursorTick = false;
            if (UndoData == null) return;

            // prvni undo pri nutne aktualizaci dat
            if (UndoActualPos == (UndoMaxRedo + 1 & UndoSteps))
            {
                // At the tip the current text is stored first so Redo can return to it; the
                // pointer is then put back on that slot so the decrement below lands on the
                // snapshot before it.
                int tmpActual = UndoActualPos;
                StoreNewUndo();
                UndoActualPos = tmpActual;
            }

            // UndoLastHistory is the oldest kept state; stepping past it would read overwritten
            // slots.
            if (UndoActualPos == UndoLastHistory) return;  // nutne aktualizace mela data na prvni udpate

            // undo
            UndoActualPos--;
            UndoActualPos &= UndoSteps;

            // Assigning Text rebuilds the lines; caret, selection and scroll are restored
            // afterwards because the setter does not touch them.
            Text = UndoData[UndoActualPos].TXT;
            CursorPosition = UndoData[UndoActualPos].CursorPosition;
            SelectionStart = UndoData[UndoActualPos].SelectionStart;
            SelectionLength = UndoData[UndoActualPos].SelectionLenght;
            PxPosY = UndoData[UndoActualPos].VisPosition;
        }
        /// <summary>
        /// Steps forward one slot and restores it, refusing when the pointer is already at
        /// UndoMaxRedo or just past it.
        /// </summary>
        public void Redo()
        {
            CursorTick = false;
            if (UndoData == null) return;

            if ((UndoActualPos - 1 & UndoSteps) == UndoMaxRedo) return;
            if (UndoActualPos == UndoMaxRedo) return;

            // redo
            UndoActualPos++;
            UndoActualPos &= UndoSteps;

            Text = UndoData[UndoActualPos].TXT;
            CursorPosition = UndoData[UndoActualPos].CursorPosition;
            SelectionStart = UndoData[UndoActualPos].SelectionStart;
            SelectionLength = UndoData[UndoActualPos].SelectionLenght;
            PxPosY = UndoData[UndoActualPos].VisPosition;
        }
        /// <summary>
        /// Derives tab stops from the source. Stops are first counted in characters from minimums
        /// of 12, 20, 30 and 40; the gaps between a line's successive tabs raise them, and any
        /// raise restarts the scan so earlier lines are checked again. Lines containing '#' or
        /// "def", or starting with ';', are ignored. Stops then become pixels as chars × 8 + Tab0,
        /// so the minimums are 128, 192, 272 and 352 px.
        /// </summary>
        private void AutoTab()
        {
            Tab1 = 12 * 1;
            Tab2 = 12 * 1 + 8;
            Tab3 = 12 * 1 + 18;
            Tab4 = 12 * 1 + 28;
            for (int i1 = 0; i1 < TXT.Count; i1++)
            {
                Boolean XX = false;
                if (TXT[i1].Text.IndexOf('#') != -1) XX = true;
                if (TXT[i1].Text.ToLower().IndexOf("def") != -1) XX = true;
                if (StringExtensions.Left(TXT[i1].Text, 1) == ";") XX = true;

                if (!XX)
                {
                    int L1, L2, L3 = TXT[i1].Text.IndexOf('\t');
                    L1 = L3 + 2;
                    // Tab1 must exceed the field before the first tab by two characters: a
                    // 14-character label before it gives 16 characters, which is 16 × 8 + 32 = 160
                    // px.
                    if (L1 > Tab1)
                    {
                        Tab1 = L1;
                        i1 = 0;
                    }
                    if (L3 + 1 < TXT[i1].Text.Length)
                        L2 = TXT[i1].Text.IndexOf('\t', L3 + 1);
                    else L2 = -1;

                    // Tab2 is Tab1 plus the distance between the first two tabs plus one:
                    // "\tld\ta,1" has tabs at 0 and 3, giving 3 + 1 + 12 = 16 characters, below
                    // the 20 minimum, so Tab2 stays.
                    if (L2 > 0) L1 = L2 - L3 + 1 + Tab1;
                    else L1 = 0;
                    if (L1 > Tab2)
                    {
                        Tab2 = L1;
                        i1 = 0;
                    }

                    if (L2 > 0 && TXT[i1].Text.Length > L2 + 1)
                    {
                        int L4;
                        L4 = TXT[i1].Text.IndexOf('\t', L2 + 1);
                        if (L4 > 0) L1 = L4 - L2 + 1 + Tab2;
                        else L1 = 0;
                        if (L1 > Tab3)
                        {
                            Tab3 = L1;
                            i1 = 0;
                        }

                        if (L4 > 0 && TXT[i1].Text.Length > L2 + 1)
                        {
                            int L6;
                            if (L4 + 1 < TXT[i1].Text.Length)
                            {
                                L6 = TXT[i1].Text.IndexOf('\t', L4 + 1);
                            }
                            else
                            {
                                L6 = -1;
                            }

                            if (L6 > 0) L1 = L6 - L4 + 1 + Tab3;
                            else L1 = 0;
                            if (L1 > Tab4)
                            {
                                Tab4 = L1;
                                i1 = 0;
                            }
                        }
                    }
                }
            }
            Tab1 = Tab1 * 8 + Tab0;
            Tab2 = Tab2 * 8 + Tab0;
            Tab3 = Tab3 * 8 + Tab0;
            Tab4 = Tab4 * 8 + Tab0;
        }
    }
}
