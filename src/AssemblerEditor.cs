/*
 * Hosts the assembler editor window: the constructor places a SelectablePictureBox into
 * splitContainer1 and hands it, with the two text scroll bars, to an AsmE instance that draws and
 * edits the source. Load restores the saved window geometry, attaches most event handlers, and
 * leaves editing disabled unless LnxCompiler.ProjectPath is already set; in that case it loads the
 * project settings, refreshes the file list and opens main.asm. Key handlers forward input to ERT
 * and raise static LnxCompiler flags such as StopCompiler and SourceChecker_Refresh. Each typed
 * character also updates a capped history of edited lines. Load finishes by starting a thread
 * running SourcePrev_def.SourceChecker, and clicks on pictureBox_SourcePrev move the cursor to the
 * matching source line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LordeNo.Properties;


namespace LordeNo
{
    public partial class AssemblerEditor : Form
    {
        /// <summary>
        /// Editor engine created in the constructor over PicBox, vScrollBar_text and
        /// hScrollBar_text; the form forwards keystrokes, wheel events and clicks to it and reads
        /// the cursor position and line numbers from it.
        /// </summary>
        AsmE ERT;

        PictureBox PicBox;
        /// <summary>
        /// Static, so every AssemblerEditor instance shares one array; each constructor call
        /// replaces it with a new eight-element array filled from Resource1.r01 through r08.
        /// </summary>
        public static Image[] Obrazky;

        /// <summary>
        /// Set by Form1_KeyPress to one less than the LastEditedPos count read before that keypress
        /// added any entry.
        /// </summary>
        int LastEditedPosIndex;

        /// <summary>
        /// True from a mouse-down on pictureBox_SourcePrev until the next mouse-up, or until the
        /// pointer leaves the control.
        /// </summary>
        bool NahledMouseLMB;
        /// <summary>
        /// Pixel row on pictureBox_SourcePrev that PictureBox_SourcePrev_Click turns into a source
        /// line.
        /// </summary>
        int NahledMouseY;
        /// <summary>
        /// Stays null until LnxAssemblerEditor_Load creates the thread and starts it on
        /// SourceChecker.SourceChecker.
        /// </summary>
        Thread SourcePrev = null;
        SourcePrev_def SourceChecker;

        /// <summary>
        /// Separator set; the next array adds the four arithmetic operators + - * /, and the one
        /// after that adds '.' instead.
        /// </summary>
        char[] RozdelovaciZnaky = { '(', '[', ' ', '\\', '\t', '\n', '{', '}', '(', ')', ':', ';', ',', '\'', ']', ')', '}' };
        char[] RozdelovaciZnaky2 = { '(', '[', ' ', '\\', '\t', '\n', '{', '}', '(', ')', ':', ';', ',', '\'', ']', ')', '}', '+', '-', '*', '/' };
        char[] RozdelovaciZnaky3 = { '(', '[', ' ', '\\', '\t', '\n', '{', '}', '(', ')', ':', ';', ',', '.', '\'', ']', ')', '}' };

        string EditedModuleDiskTextAtSync = "";
        bool IsChangedDuplicityDisable = false;

        string[] Moduly = { "decompress_v1.lib", "decompress_v2.lib", "decompress_v3.slb", "LnxTrackerEngine.slb" };

        int LastCursorPosX;

        List<LastEditedPos_def> LastEditedPos = new List<LastEditedPos_def>();

        ImageList IL = new ImageList();

        DateTime EditedModuleDiskTime = DateTime.MinValue;

        int LastNahledH;

        List<RegionColor_def> ColorRegions = new List<RegionColor_def>(0);


        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so "Main.asm" and "MAIN.ASM" name the same
        /// entry.
        /// </summary>
        public Dictionary<string, string> LinkedFiles =
            new(StringComparer.OrdinalIgnoreCase);





        const int RecentProjectsMax = 15;

        public List<string> ASMfiles;

        bool ModuleListRefresho = true;

        int SearchIndex;
        int FileIndexSearch;
        string LastFileToSearch = "";
        List<CursorPositionArchive_def> CPA = new List<CursorPositionArchive_def>(0);

        int FollowPcPending = 0;

        private IContainer components;
        private StatusStrip statusStrip1;
        private MenuStrip menu_AsmEditor;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ContextMenuStrip Menu_RichTextBox;
        private System.Windows.Forms.Timer timer1;
        private ToolStripMenuItem copyToolStripMenuItem;
        private ToolStripMenuItem pasteToolStripMenuItem;
        private ToolStripMenuItem cutToolStripMenuItem;
        private ToolStripMenuItem newProjectToolStripMenuItem;
        private ToolStripMenuItem openProjectToolStripMenuItem;
        private ToolStripMenuItem recentProjectsToolStripMenuItem;
        private ToolStripMenuItem saveProjectToolStripMenuItem;
        private ToolStripMenuItem closeProjectToolStripMenuItem;
        private ToolStripMenuItem undoToolStripMenuItem;
        private ToolStripMenuItem undoToolStripMenuItem1;
        private ToolStripMenuItem redoToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem cutToolStripMenuItem1;
        private ToolStripMenuItem pasteToolStripMenuItem1;
        private ToolStripMenuItem cutToolStripMenuItem2;
        private ToolStripStatusLabel StatusLabel;
        private ToolStripProgressBar ProgressBar;
        private ToolStripStatusLabel StatusLabel_Line;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem exportToolStripMenuItem;
        private ToolStripMenuItem saveBinaryToolStripMenuItem;
        private ContextMenuStrip Menu_Project;
        private ToolStripMenuItem aSMFileToolStripMenuItem;
        private ToolStripMenuItem importModulebinScrToolStripMenuItem;
        private ToolStripMenuItem deleteFileToolStripMenuItem;
        private ToolStripMenuItem renameFileToolStripMenuItem;
        private ToolStripMenuItem saveProgramWithLoaderToolStripMenuItem;
        private ToolStripMenuItem findReplaceToolStripMenuItem;
        private ToolStripMenuItem findNextToolStripMenuItem;
        private ToolStripMenuItem addRemoveBreakpointToolStripMenuItem;
        private ToolStripMenuItem compilerToolStripMenuItem;
        private ToolStripMenuItem autoCheckToolStripMenuItem;
        private ToolStripMenuItem autoBuildToolStripMenuItem;
        private ToolStripMenuItem autoReplaceJRJPToolStripMenuItem;
        private ToolStripStatusLabel InfoStatus;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripMenuItem findLabelToolStripMenuItem;
        private ContextMenuStrip MenuStrip_Labels;
        private ToolStripMenuItem sortByValueToolStripMenuItem;
        private ToolStripMenuItem sortByValueToolStripMenuItem1;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem selectAllToolStripMenuItem;
        private ToolStripMenuItem removeAllBreakpointsToolStripMenuItem;
        private ToolStripMenuItem debugToolStripMenuItem;
        private ToolStripMenuItem buildToolStripMenuItem;
        private ToolStripMenuItem buildAndStartToolStripMenuItem;
        private ToolStripMenuItem buildAndStartFromBasicToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripMenuItem runToolStripMenuItem_RUN;
        private ToolStripMenuItem stopToolStripMenuItem_STOP;
        private ToolStripMenuItem stepToolStripMenuItem_STEP;
        private ToolStripMenuItem stepIntoToolStripMenuItem_STEP_INTO;
        private ToolStripSeparator toolStripSeparator6;
        private ToolStripMenuItem showCPUStatsToolStripMenuItem;
        private ToolStripMenuItem resetTstatsToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator7;
        private ToolStripMenuItem visibleAllVideoChangesToolStripMenuItem;
        private ToolStripMenuItem visibleBeamPositionToolStripMenuItem;
        private ToolStripMenuItem showInHexToolStripMenuItem;
        private ToolStripMenuItem viewToolStripMenuItem;
        private ToolStripMenuItem watchToolStripMenuItem;
        private ToolStripMenuItem memoryToolStripMenuItem;
        private ToolStripMenuItem testToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator8;
        private ToolStripMenuItem textFormatToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator9;
        private ToolStripMenuItem refreshFilesToolStripMenuItem;
        private SplitContainer splitContainer2;
        private SplitContainer splitContainer3;
        private Panel panel3;
        private TreeView treeView1;
        private TabControl tabControl1;
        private TabPage tabPage3;
        private ListBox RegionlistBox;
        private TabPage tabPage2;
        private Button button_ReplaceAll;
        private CheckBox checkBox_InclComments;
        private CheckBox checkBox_MatchCase;
        private Label label3;
        private Button Replacebutton2;
        private Button Replacebutton1;
        private Label SearchStatuslabel;
        private Label label1;
        private Button SearchButton;
        private TextBox textBoxReplace;
        private TextBox textBox_Search;
        private TabPage tabPage1;
        private ListBox LabelListBox;
        private Panel panel6;
        private Label label4;
        private ComboBox comboBox_Module_filter;
        private Label label2;
        private TextBox textBox_filter;
        private CheckBox checkBox_LocalOnly;
        private SplitContainer splitContainer1;
        private PictureBox pictureBox_Info;
        private PictureBox pictureBox_text;
        private VScrollBar vScrollBar_text;
        private HScrollBar hScrollBar_text;
        private Panel panel_AsmHelper;
        private Label label_autoLabel;
        private ListBox listBox_navesti2;
        private Panel panel;
        private Panel panel2;
        private GroupBox groupBox_Debugger;
        private Button buttonStop;
        private Button buttonRun;
        private Button button_ShowPC;
        private Button button_StepInto;
        private Button button_step;
        private Button button_Start;
        private Button button_Build;
        private PictureBox pictureBox_ImgPreview;
        private ToolStripSeparator toolStripSeparator10;
        private ToolStripMenuItem lastEditedLineToolStripMenuItem;
        private ToolStripMenuItem hGFXMonitorToolStripMenuItem;
        private ToolStripMenuItem openOutpuFolderToolStripMenuItem;
        private ToolStripMenuItem createElementPackageToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator11;
        private Label label_LabelsCount;
        private CheckBox checkBox_sHex;
        private Button button_Skip;
        private ToolStripMenuItem skipInstructionToolStripMenuItem;
        private Button button_StepOut;
        private ToolStripSeparator toolStripSeparator12;
        private ToolStripMenuItem stepOutToolStripMenuItem;
        private ToolStripTextBox toolStripTextBox_openedfile;
        private PictureBox pictureBox_SourcePrev;
        private ToolStripMenuItem viewToolStripMenuItem_StructureHelper;
        private ToolStripSeparator toolStripSeparator13;
        private ToolStripSeparator toolStripSeparator14;
        private ToolStripMenuItem highlightLinksToolStripMenuItem;
        private ToolStripTextBox toolStripTextBox1;
        private CheckBox checkBox_AllASM;
        private ToolStripMenuItem previousEditedLinesToolStripMenuItem;
        private ToolStripMenuItem goToLineToolStripMenuItem;
        private ToolStripMenuItem blablaToolStripMenuItem;
        private ToolStripMenuItem checkEsxDOSAPIToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator15;
        private ToolStripMenuItem startWithResetToolStripMenuItem;
        private ListView Error_listView;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ToolStripSeparator toolStripSeparator16;
        private ToolStripMenuItem clearAllLabelsToolStripMenuItem;
        private ToolStripMenuItem lCURegsToolStripMenuItem;
        private ToolStripMenuItem spriteMonitorToolStripMenuItem;
        private ToolStripMenuItem copperMonitorToolStripMenuItem;
        private ToolStripMenuItem callCounterToolStripMenuItem;
        private ToolStripMenuItem z80ProfilerToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator18;
        private ToolStripSeparator toolStripSeparator17;

        /// <summary>
        /// The order of these steps matters: the designer controls must exist before PicBox can be
        /// added to splitContainer1, and ERT needs PicBox and both scroll bars.
        /// </summary>
        public AssemblerEditor()
        {
            InitializeComponent();
            
            PicBox = new SelectablePictureBox();
            splitContainer1.Panel1.Controls.Add(PicBox);
            PicBox.Dock = DockStyle.Fill; 

            PicBox.MouseDown += PicBox_MouseDown;
            PicBox.Resize += PicBox_Resize;

            // PicBox is brought to the front first and panel_AsmHelper after it, so the helper
            // panel is drawn above the editing surface instead of being hidden behind it.
            PicBox.BringToFront();
            ERT = new AsmE(PicBox, vScrollBar_text, hScrollBar_text);
            panel_AsmHelper.BringToFront();

            

            splitContainer1.BorderStyle = BorderStyle.FixedSingle;

            // Indexes 0 to 7 map to r01 through r08; code that reads Obrazky by index depends on
            // this order.
            Obrazky = new Image[8];
            Obrazky[0] = Resource1.r01;
            Obrazky[1] = Resource1.r02;
            Obrazky[2] = Resource1.r03;
            Obrazky[3] = Resource1.r04;
            Obrazky[4] = Resource1.r05;
            Obrazky[5] = Resource1.r06;
            Obrazky[6] = Resource1.r07;
            Obrazky[7] = Resource1.r08;

            // The search, replace and filter boxes get a shared clipboard context menu; this call
            // must come after InitializeComponent because it uses those text boxes.
            SetupSearchReplaceClipboardMenu();
        }
        /// <summary>
        /// Builds one ContextMenuStrip shared by three text boxes. Each item acts on ActiveTextBox
        /// through ?., so a click does nothing when ActiveTextBox is null.
        /// </summary>
        void SetupSearchReplaceClipboardMenu()
        {
            ContextMenuStrip ClipboardMenu = new ContextMenuStrip();

            ToolStripMenuItem MI_Cut = new ToolStripMenuItem("Cut");
            ToolStripMenuItem MI_Copy = new ToolStripMenuItem("Copy");
            ToolStripMenuItem MI_Paste = new ToolStripMenuItem("Paste");
            ToolStripMenuItem MI_SelectAll = new ToolStripMenuItem("Select All");

            // Hook events
            MI_Cut.Click += (s, e) => ActiveTextBox?.Cut();
            MI_Copy.Click += (s, e) => ActiveTextBox?.Copy();
            MI_Paste.Click += (s, e) => ActiveTextBox?.Paste();
            MI_SelectAll.Click += (s, e) => ActiveTextBox?.SelectAll();

            // Decides the item states each time the menu opens, so they match the text box that
            // was right-clicked at that moment.
            ClipboardMenu.Opening += (s, e) =>
            {
                // If the menu is opened on anything other than a TextBox, it is cancelled and
                // never shown.
                if (!(ClipboardMenu.SourceControl is TextBox tb))
                {
                    e.Cancel = true;
                    return;
                }

                // Cut and Copy need a selection of at least one character, Paste needs text on the
                // clipboard, and Select All needs a non-empty box.
                MI_Cut.Enabled = tb.SelectionLength > 0;
                MI_Copy.Enabled = tb.SelectionLength > 0;
                MI_Paste.Enabled = Clipboard.ContainsText();
                MI_SelectAll.Enabled = tb.TextLength > 0;
            };

            ClipboardMenu.Items.AddRange(new ToolStripItem[]
            {
                MI_Cut, MI_Copy, MI_Paste, MI_SelectAll
            });

            // Assign to all textboxes
            textBox_Search.ContextMenuStrip = ClipboardMenu;
            textBoxReplace.ContextMenuStrip = ClipboardMenu;
            textBox_filter.ContextMenuStrip = ClipboardMenu;
        }
        private void PicBox_Resize(object sender, EventArgs e)
        {
            // Keeps the helper panel at a fixed offset from the lower-right corner: 180 pixels
            // from the right edge and 226 from the bottom. For example, an 800x600 PicBox places
            // it at Left 620, Top 374.
            panel_AsmHelper.Left = PicBox.Width - 180;
            panel_AsmHelper.Top = PicBox.Height - 226;
        }
        /// <summary>
        /// Load calls this before anything else touches the project, and calls EditEnable only when
        /// a project path is set, so the tree, tabs, error list and editing surface stay unusable
        /// while no project is open.
        /// </summary>
        private void EditDisable()
        {
            Menu_Project.Enabled = false;
            tabControl1.Enabled = false;
            PicBox.Enabled = false;
            PicBox.Visible = false;
            Error_listView.Enabled = false;
            treeView1.Enabled = false;
            tabControl1.Enabled = false;
        }
        private void EditEnable()
        {
            Menu_Project.Enabled = true;
            tabControl1.Enabled = true;
            PicBox.Enabled = true;
            PicBox.Visible = true;
            Error_listView.Enabled = true;
            treeView1.Enabled = true;
            tabControl1.Enabled = true;
        }
        private void PicBox_MouseDown(object sender, MouseEventArgs e)
        {
            panel_AsmHelper.Visible = false;
        }


        /// <summary>
        /// StoreNewUndo is called on every click, before the helper panel is hidden.
        /// </summary>
        private void ERT_MouseClick_event(object sender, EventArgs e)
        {
            ERT.StoreNewUndo();
            panel_AsmHelper.Visible = false;
        }
        private void SearchKeyPressEvent(object sender, KeyEventArgs e)
        {
            // Key value 13 is Enter; it runs Search and then gives focus back to the search box so
            // Enter can be pressed again.
            if (e.KeyValue == 13)
            {
                Search();
                textBox_Search.Focus();
            }
        }
        /// <summary>
        /// Replaces the current selection with one tab character and puts the caret right after it.
        /// For example, with text "ab", SelectionStart 1 and SelectionLength 1, Remove gives "a",
        /// Insert gives "a\t", and the caret moves to index 2.
        /// </summary>
        void InsertTabChar(TextBox tb)
        {
            int p = tb.SelectionStart;
            int l = tb.SelectionLength;
            const string t = "\t";

            tb.Text = tb.Text.Remove(p, l).Insert(p, t);
            tb.SelectionStart = p + t.Length;
            tb.SelectionLength = 0;
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // This runs for every command key, before any branch below: it resets RefreshTimeZa to
            // 15 and sets LnxCompiler.StopCompiler.
            RefreshTimeZa = 15;


            LnxCompiler.StopCompiler = true;
            // Tab is always consumed here, so focus never moves between controls by Tab. The
            // search and replace boxes get a literal tab character; everywhere else the key is
            // dropped.
            if (keyData == Keys.Tab)
            {
                panel_AsmHelper.Visible = false;
                if (textBox_Search.Focused)
                {
                    InsertTabChar(textBox_Search);
                    return true;
                }
                if (textBoxReplace.Focused)
                {
                    InsertTabChar(textBoxReplace);
                    return true;
                }
                return true;
            }
            // Delete is left to the search, replace and filter boxes when one of them has focus,
            // so it edits their text; otherwise it goes only to ERT.
            if (keyData == Keys.Delete)
            {
                if (textBox_Search.Focused || textBoxReplace.Focused || textBox_filter.Focused) return false;
                ERT.KeyPress(keyData);
                return true;
            }
            int c = (int)msg.WParam;
            // 0x12 is the Windows virtual-key code for Alt. The flag it sets stays on until
            // Form1_KeyUp sees a key-up without Alt, and this branch returns true, so Alt is not
            // passed on to the base handler.
            if (c == 0x12)
            {
                ERT.AltKey = true;
                return true;
            }
            if (c == 0x11)//CTRL
            {
                LnxCompiler.SearchText = "";
                LnxCompiler.SourceChecker_Refresh = true;

            }
            // Any key not consumed above, including Ctrl after it clears SearchText, goes on to
            // the normal menu-shortcut and dialog-key processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }
        private void Form1_MouseWheel(object sender, MouseEventArgs e)
        {
            // The helper panel is hidden before scrolling, so it never stays over text that has
            // moved.
            panel_AsmHelper.Visible = false;
            ERT.MouseWheel(this, e);
        }
        private void Form1_KeyPress(object sender, KeyPressEventArgs e)
        {
            RefreshTimeZa = 15;
            LnxCompiler.StopCompiler = true;
            // Typing in the search, replace or filter box reaches only that box; ERT receives
            // nothing.
            if (textBox_Search.Focused || textBoxReplace.Focused || textBox_filter.Focused) return;
            // Helper runs only when the editing surface has focus, and it runs before ERT.KeyPress
            // inserts the character.
            if (PicBox.Focused)
            {
                Helper(e);
            }
            ERT.KeyPress(e);
            // Enter does not touch the edit history; every other character records the line the
            // cursor is on after ERT has handled it.
            if (e.KeyChar != '\r')
            {
                int line = ERT.GetLineFromCharIndex(ERT.CursorPosition);
                int count = LastEditedPos.Count;
                // A new entry is added only when the line or the edited module differs from the
                // newest entry. Further typing on the same line only updates that entry's cursor
                // position, so a run of edits on one line counts as one entry.
                if (count == 0
                    || LastEditedPos[count - 1].LastLine != line
                    || LastEditedPos[count - 1].LastEditedModule != LnxCompiler.EditedModule)
                {
                    LastEditedPos_def pos = new LastEditedPos_def();
                    pos.LastCursorPosition = ERT.CursorPosition;
                    pos.LastVisiblePosition = vScrollBar_text.Value;
                    pos.LastLine = line;
                    pos.LastEditedModule = LnxCompiler.EditedModule;
                    LastEditedPos.Add(pos);
                }
                else
                {
                    LastEditedPos[count - 1].LastCursorPosition = ERT.CursorPosition;
                }
                // The check uses the count read before the add. With 51 entries before a new line
                // is recorded, the list grows to 52 and the oldest is removed, leaving 51; with 50
                // before, it grows to 51 and nothing is removed. The list therefore holds at most
                // 51 entries.
                if (count > 50) LastEditedPos.RemoveAt(0);
                LastEditedPosIndex = count - 1;
            }
        }
        /// <summary>
        /// Looks up the token in tokenArray entries 29 through 172 of the editor owned by
        /// ZXspectrumForm.AsmEditor_Window, not this instance's ERT. The braces "{" and "}" are
        /// also accepted, even though they are not in that range.
        /// </summary>
        public bool TestToken(string token)
        {
            for (int i = 29; i < 173; i++)
            {
                if (ZXspectrumForm.AsmEditor_Window.ERT.tokenArray[i].Text == token) return true;
            }
            if (token == "{" || token == "}") return true;
            return false;
        }
        /// <summary>
        /// Pairs with ProcessCmdKey: releasing Shift calls ERT.DeShift, and any key-up without Alt
        /// clears the AltKey flag that the Alt key set.
        /// </summary>
        private void Form1_KeyUp(object sender, KeyEventArgs e)
        {
            if (!e.Shift)
            {
                ERT.DeShift();
            }
            if (!e.Alt) { ERT.AltKey = false; }
        }

        //------------------INIT LOAD AND CLOSE--------------------

        private void LnxAssemblerEditor_Load(object sender, EventArgs e)
        {
            // Restore position + size from persisted settings

            uint encodedPos = Settings.Default.WinAsmPos;
            // An encoded position from settings is decoded here; a zero size setting means none
            // was saved, so the form's current Size is used instead.
            Point pos = WindowPositionHelper.DecodePosition(encodedPos);

            // default size (fallback)
            Size size = Size;

            if (Settings.Default.WinAsmSize != 0)
            {
                uint encodedSize = Settings.Default.WinAsmSize;
                size = WindowPositionHelper.DecodeSize(encodedSize);
            }

            // validate against screens
            pos = WindowPositionHelper.GetSafeLocation(pos, size);
            // Location and size are checked against the available screens, and the size is kept at
            // least 400x300, so a window saved on a display that is no longer attached still opens
            // where it can be seen.
            size = WindowPositionHelper.GetSafeSize(pos, size, new Size(400, 300));

            Location = pos;
            Size = size;

            // The editor split is set from the current Height, so it must be set after Size is
            // restored. For example, a 900-pixel-tall window gives a SplitterDistance of 680.
            splitContainer2.SplitterDistance = 215;
            splitContainer1.SplitterDistance = Height - 220;
            // These handlers are attached only after Location and Size have been set, so restoring
            // the geometry does not write the same values straight back to Settings.
            Resize += DebugWindow_Resize;
            Move += DebugWindow_Move;
            Z80.Z80debugEnable=true;


            // Editing starts disabled. KeyPreview lets the form's KeyPress and KeyUp handlers see
            // keys before the focused child control does.
            EditDisable();
            KeyPreview = true;


            RegionlistBox.SelectedIndexChanged += new EventHandler(RegionlistBox_SelectedIndexChanged);
            treeView1.NodeMouseClick += new TreeNodeMouseClickEventHandler(treeView1_NodeMouseClick);
            treeView1.DoubleClick += new EventHandler(treeView1_DoubleClick);
            treeView1.LostFocus += new EventHandler(treeView1_LostFocus);

            // Images are added in a fixed order because tree nodes refer to them by index: 0 to 5,
            // as noted on each line.
            IL.ColorDepth = ColorDepth.Depth24Bit;
            IL.Images.Add(Resource1.Ikona_nic_16); //0 x
            IL.Images.Add(Resource1.Ikona_ASM_16); //1 x
            IL.Images.Add(Resource1.Ikona_bin_16);//2 x
            IL.Images.Add(Resource1.Ikona_oth_16);//3 x
            IL.Images.Add(Resource1.Ikona_gfx_16);//4 x
            IL.Images.Add(Resource1.play);//5 x
            treeView1.ImageList = IL;

            Resize += AssemblerEditor_Resize;
            MouseWheel += Form1_MouseWheel;
            KeyUp += Form1_KeyUp;
            KeyPress += Form1_KeyPress;
            PicBox.PreviewKeyDown += new PreviewKeyDownEventHandler(PicBox_PreviewKeyDown);

            PicBox.ContextMenuStrip = Menu_RichTextBox;
            PicBox.Click += new EventHandler(PicBox_Click);
            LabelListBox.DoubleClick += new EventHandler(LabelListBox_DoubleClick);
            textBox_Search.KeyDown += new KeyEventHandler(SearchKeyPressEvent);
            toolStripTextBox_openedfile.BackColor = BackColor;
            FormClosing += AssemblerEditor_Closing;
            menu_AsmEditor.Click += new EventHandler(menu_AsmEditor_Click);
            Error_listView.DoubleClick += Error_listView_DoubleClick;
            StatusLabel.Text = "";
            toolStripTextBox_openedfile.Text = "";
            Error_listView.Items.Clear();
            StatusLabel_Line.Text = "";
            StatusLabel_Line.Click += StatusLabel_Line_Click;

            // Each menu check mark is loaded from Settings and then copied into the flag it
            // controls, so the menus and ERT, ShowRegisters and LnxCompiler start in agreement.
            RefreshRecentProjectsMenu();

            autoBuildToolStripMenuItem.Checked = Settings.Default.AutoBuild;
            callCounterToolStripMenuItem.Checked = Settings.Default.CallCounter;
            ERT.ShowCallCounter = callCounterToolStripMenuItem.Checked;
            showCPUStatsToolStripMenuItem.Checked = Settings.Default.ShowCpuStats;
            ShowRegisters = Settings.Default.ShowCpuStats;
            autoCheckToolStripMenuItem.Checked = Settings.Default.AutoCheck;
            autoReplaceJRJPToolStripMenuItem.Checked = Settings.Default.AutoJrJp;
            LnxCompiler.AutoJrJpReplace = autoReplaceJRJPToolStripMenuItem.Checked;
            if (LnxCompiler.ProjectPath != "")
            {
                // Close Project leaves the compiler disabled until a project is opened from the
                // menu; a project reopened here must build too.
                LnxCompiler.CompilerEnable = true;
                EditEnable();
                SettingsProject_Load();
                ProjectFilesRefresh();
                // Project settings and the file list are loaded before main.asm is opened, and the
                // cursor is centred before the final Refresh redraws the editor.
                EditModule("main.asm");
                ERT.CursorMiddleFocus();

                ERT.Refresh();
            }
            AssemblerEditor.RefreshCompiler = true;
            ResizeRecalc();


            // The preview height is published before the checker thread starts, and the click
            // handler divides by this value.
            LnxCompiler.SourceChecker_image_Heigth = pictureBox_SourcePrev.Height;

            vScrollBar_text.Scroll += VScrollBar_text_Scroll;
            pictureBox_SourcePrev.MouseMove += PictureBox_SourcePrev_MouseMove;
            pictureBox_SourcePrev.Click += PictureBox_SourcePrev_Click;
            pictureBox_SourcePrev.MouseDown += PictureBox_SourcePrev_MouseDown;
            pictureBox_SourcePrev.MouseUp += PictureBox_SourcePrev_MouseUp;
            pictureBox_SourcePrev.MouseLeave += PictureBox_SourcePrev_MouseLeave;
            LoadSettings();

            // --- Start source preview background thread ---
            SourceChecker = new SourcePrev_def();
            // The checker loop runs on its own thread, started only after all handlers and
            // settings above are in place.
            SourcePrev = new Thread(SourceChecker.SourceChecker);
            SourcePrev.Start();


            checkEsxDOSAPIToolStripMenuItem.Checked = Z80.EsxCheck;

        }
        /// <summary>
        /// The encoded size and position are written to Settings.Default on every resize or move,
        /// so the last values are the ones saved.
        /// </summary>
        private void DebugWindow_Resize(object sender, EventArgs e)
        {
            Settings.Default.WinAsmSize = WindowPositionHelper.EncodeSize(Size);
        }

        private void DebugWindow_Move(object sender, EventArgs e)
        {
            Settings.Default.WinAsmPos = WindowPositionHelper.EncodePosition(Location);
        }

        /// <summary>
        /// Leaving the control clears the button state along with mouse-up, so a drag does not stay
        /// active after the pointer leaves while the button is still held.
        /// </summary>
        private void PictureBox_SourcePrev_MouseLeave(object sender, EventArgs e)
        {
            NahledMouseLMB = false;
        }

        private void PictureBox_SourcePrev_MouseUp(object sender, MouseEventArgs e)
        {
            NahledMouseLMB = false;
        }

        private void PictureBox_SourcePrev_MouseDown(object sender, MouseEventArgs e)
        {
            NahledMouseLMB = true;
        }

        /// <summary>
        /// Maps a pixel row to a line in proportion, then centres the view on that line.
        /// </summary>
        private void PictureBox_SourcePrev_Click(object sender, EventArgs e)
        {
            float posun = ((float)ERT.GetLinesCount() / (float)LnxCompiler.SourceChecker_image_Heigth);
            ERT.CursorPosition = ERT.GetFirstCharIndexFromLine((int)(posun * NahledMouseY));
            ERT.CursorMiddleFocus();
        }
    }
}
