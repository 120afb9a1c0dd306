/*
 * Implements the assembler editor window: it hosts a custom-drawn text editor on a picture box,
 * routes keyboard and mouse input into it, and opens project modules from the project folder into
 * it. Keystrokes pass through ProcessCmdKey, PicBox_PreviewKeyDown and Form1_KeyPress, and each of
 * these reloads the RefreshTimeZa countdown and sets NorvinoCompiler.StopCompiler. Editing state
 * is shared through static NorvinoCompiler fields such as ProjectPath, EditedModule, EditedCode
 * and SourceChecker_Refresh. A background thread started at load reads those flags to draw the
 * source preview strip, which can be clicked or dragged to jump to a line. Typing records a list
 * of last-edited positions, and Region_Refresh scans the text for colour directives.
 */
using NorvinoLib7;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

namespace LordeNo;

public partial class AssemblerEditor : Form
{
    /// <summary>
    /// Editor that owns text, cursor, selection and undo; it draws onto PicBox and drives
    /// vScrollBar_text.
    /// </summary>
    private AsmTextEditor Editor;
    private PictureBox PicBox;
    /// <summary>
    /// Cursor positions per module, read back through GetCursorPositionInArchive when a module is
    /// reopened.
    /// </summary>
    private List<CursorPositionArchive_def> CursorPositionArchive = new(0);
    /// <summary>
    /// Static so it can be reached without a form instance; filled with eight resource images in
    /// the constructor.
    /// </summary>
    public static Image[] Obrazky;
    /// <summary>
    /// Index into LastEditedPos, set after each typed character; -1 before anything has been typed.
    /// </summary>
    int LastEditedPosIndex = -1;
    /// <summary>
    /// True only while the left button is held over pictureBox_SourcePrev, which turns mouse moves
    /// into drag-scrolling.
    /// </summary>
    bool NahledMouseLMB = false;
    /// <summary>
    /// Last mouse Y over the preview strip, kept within its height so a later Click can use it.
    /// </summary>
    int NahledMouseY = 0;
    /// <summary>
    /// Background thread running SourceChecker.SourceChecker, created and started at the end of
    /// form load.
    /// </summary>
    Thread SourcePrev;
    SourcePrev_def SourceChecker;

    private System.ComponentModel.IContainer components;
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

    public AssemblerEditor()
    {
        InitializeComponent();
        // The drawing surface is created in code rather than by the designer, so it is added and
        // docked here and brought in front of the other controls in the panel.
        PicBox = new SelectablePictureBox();
        splitContainer1.Panel1.Controls.Add(PicBox);
        PicBox.Dock = DockStyle.Fill;
        PicBox.MouseDown += PicBox_MouseDown;
        PicBox.Resize += PicBox_Resize;
        PicBox.BringToFront();

        // The editor must be built after PicBox exists, because it draws onto PicBox and scrolls
        // through the designer's scrollbar.
        Editor = new AsmTextEditor(PicBox, vScrollBar_text);


        // Raised after PicBox.BringToFront so the helper panel stays drawn above the editor
        // surface.
        panel_AsmHelper.BringToFront();
        splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;


        // Exactly eight slots; indices 0 to 7 map in order to resources r01 to r08.
        Obrazky = new Image[8];

        Obrazky[0] = Resource1.r01;
        Obrazky[1] = Resource1.r02;
        Obrazky[2] = Resource1.r03;
        Obrazky[3] = Resource1.r04;
        Obrazky[4] = Resource1.r05;
        Obrazky[5] = Resource1.r06;
        Obrazky[6] = Resource1.r07;
        Obrazky[7] = Resource1.r08;
    }

    /// <summary>
    /// Keeps the helper panel pinned near the lower right corner of the editor; for example a
    /// PicBox 800 by 600 puts the panel at Left 620, Top 374.
    /// </summary>
    private void PicBox_Resize(object? sender, EventArgs e)
    {
        panel_AsmHelper.Left = PicBox.Width - 180;
        panel_AsmHelper.Top = PicBox.Height - 226;
    }



    /// <summary>
    /// Mirror of EditEnable, used at load until a project path is known, so the editor, project
    /// menu, tree and error list cannot be used without a project.
    /// </summary>
    void EditDisable() //Pokud neni opem otevren projekt nebo je zavren
    {
        Menu_Project.Enabled = false;
        tabControl1.Enabled = false;
        PicBox.Enabled = false;
        PicBox.Visible = false;
        Error_listView.Enabled = false;
        treeView1.Enabled = false;
        tabControl1.Enabled = false;
    }

    void EditEnable() //Povoleni editace
    {
        Menu_Project.Enabled = true;
        tabControl1.Enabled = true;
        PicBox.Enabled = true;
        PicBox.Visible = true;
        Error_listView.Enabled = true;
        treeView1.Enabled = true;
        tabControl1.Enabled = true;
    }

 
    /// <summary>
    /// Any press on the editor hides the helper popup.
    /// </summary>
    private void PicBox_MouseDown(object? sender, MouseEventArgs e)
    {
        panel_AsmHelper.Visible = false;
    }

    private void ERT_MouseClick_event(object? sender, EventArgs e)
    {
        // A click moves the cursor, so an undo snapshot is taken first to let the edit before the
        // click be undone as its own step.
        Editor.StoreNewUndo();
        panel_AsmHelper.Visible = false;
    }



    private void SearchKeyPressEvent(object? sender, System.Windows.Forms.KeyEventArgs e)
    {
        // KeyValue 13 is Enter; the search runs and focus goes back to the search box so Enter can
        // be pressed again for the next hit.
        if (e.KeyValue == 13)
        {
            Search();
            textBox_Search.Focus();
        }
    }


    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Every command key reloads the countdown to 15 and asks the compiler to stop, so
        // background building waits while the user is typing.
        RefreshTimeZa=15;
        NorvinoCompiler.StopCompiler = true;

        // Tab is consumed in all cases: it swaps focus between the search and replace boxes, and
        // in the editor it only hides the helper panel.
        if (keyData == Keys.Tab)
        {
            panel_AsmHelper.Visible = false;
            if (textBox_Search.Focused)
            {
                textBoxReplace.Focus();
            }
            else if (textBoxReplace.Focused)
            {
                textBox_Search.Focus();
            }
            return true;
        }
        else if (keyData == Keys.Delete)
        {
            // Returning false leaves Delete to the focused search or replace box; otherwise the
            // editor handles it and the key is consumed.
            if (textBox_Search.Focused || textBoxReplace.Focused)
            {
                return false;
            }
            Editor.KeyPress(keyData);
            return true;
        }
        else if ((int)msg.WParam == 17)// CTRL
        {
            NorvinoCompiler.SearchText = "";
            NorvinoCompiler.SourceChecker_Refresh = true;
        }
        else if ((int)msg.WParam == 18)
        {
            Editor.AltKey = true;
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void Form1_MouseWheel(object? sender, MouseEventArgs e)
    {
        // The helper panel is hidden before scrolling because its suggestions belong to the
        // position being typed at.
        panel_AsmHelper.Visible = false;//Nededi se na mouswhell
        Editor.MouseWheel(this, e);            
    }

    /// <summary>
    /// Most recent entry is last; holds at most one entry per run of typing on the same line of the
    /// same module.
    /// </summary>
    private List<LastEditedPos_def> LastEditedPos = new List<LastEditedPos_def>();
    private void Form1_KeyPress(object? sender, KeyPressEventArgs e)
    {
        RefreshTimeZa = 15;
        NorvinoCompiler.StopCompiler = true;

        // Helper runs only while the editor surface has focus, so keys typed into search boxes get
        // no suggestions.
        if (PicBox.Focused)
        {
            Helper(e);
        }

        Editor.KeyPress(e);


        // Enter is not recorded, so creating a new line does not add a history entry by itself.
        if (e.KeyChar!='\r')
        {
            int ac_Linka = Editor.GetLineFromCharIndex(Editor.CursorPosition);

            int AECtotal = LastEditedPos.Count();

            if (AECtotal == 0 || LastEditedPos[AECtotal - 1].LastLine != ac_Linka
               | LastEditedPos[AECtotal - 1].LastEditedModule != NorvinoCompiler.EditedModule)
            {
                LastEditedPos_def A = new LastEditedPos_def();
                A.LastCursorPosition = Editor.CursorPosition;
                A.LastVisiblePosition = vScrollBar_text.Value;
                A.LastLine = ac_Linka;
                A.LastEditedModule = NorvinoCompiler.EditedModule;
                LastEditedPos.Add(A);
            }
            else
            {
                LastEditedPos[AECtotal - 1].LastCursorPosition = Editor.CursorPosition;
            }

            // Removes the oldest entry once the count read before the add is above 50, keeping the
            // list near that size.
            if (AECtotal > 50)
            {
                LastEditedPos.RemoveAt(0);
            }
            LastEditedPosIndex = AECtotal - 1;

        }
    }


    /// <summary>
    /// Reports whether token is one of the editor's tokens at indices 29 to 147 (119 entries) or a
    /// curly brace; it reads the editor of ZXspectrumForm.AsmEditor_Window, not this instance's
    /// Editor.
    /// </summary>
    public bool TestToken(string token)
    {
        for (int q = 29; q < 148; q++)
        {
            if (ZXspectrumForm.AsmEditor_Window.Editor.tokenArray[q].Text == token)
            {
                return true;
            }
        }

        if (token == "{" || token == "}")
        {
            return true;
        }

        return false;
    }



    private void Form1_KeyUp(object? sender, KeyEventArgs e)
    {
        // Shift and Alt state are held by the editor, so they are cleared here on key release to
        // stop a later key from being read as shifted or with Alt.
        if (e.Shift == false)
        {
            Editor.DeShift();
        }

        if(e.Alt==false)
        {
            Editor.AltKey = false;
        }

    }



    /// <summary>
    /// Separator character sets; the second adds the four arithmetic operators and the third adds
    /// the dot, so a dotted name splits only with the third.
    /// </summary>
    char[] RozdelovaciZnaky = new char[] { '(', '[', ' ', '\\', '\t', '\n', '{', '}', '(', ')', ':', ';', ',', '\'', ']', ')', '}' };
    char[] RozdelovaciZnaky2 = new char[] { '(', '[', ' ', '\\', '\t', '\n', '{', '}', '(', ')', ':', ';', ',', '\'', ']', ')', '}', '+', '-', '*', '/' };
    char[] RozdelovaciZnaky3 = new char[] { '(', '[', ' ', '\\', '\t', '\n', '{', '}', '(', ')', ':', ';', ',', '.', '\'', ']', ')', '}' };
    /// <summary>
    /// Four library file names; the existing comment marks them as modules that may be taken from
    /// more than one location.
    /// </summary>
    string[] Moduly = new string[] { "decompress_v1.lib", "decompress_v2.lib" , "decompress_v3.slb", "NorvinoTrackerEngine.slb" };  // Platnych moduly volitelnych z vice umisteni




    private void NorvinoAssemblerEditor_Load(object? sender, EventArgs e)
    {
        // Turns on the Z80 debug flag in the shared library as soon as the editor window loads.
        NorvinoLib7.Z80.Z80debugEnable = true;
        // Editing stays disabled unless a project path is already set further down.
        EditDisable();
        // KeyPreview lets the form's KeyPress and KeyUp handlers see keys before the focused
        // control does.
        this.KeyPreview = true;

        RegionlistBox.SelectedIndexChanged += RegionlistBox_SelectedIndexChanged;
        treeView1.NodeMouseClick += new TreeNodeMouseClickEventHandler(treeView1_NodeMouseClick);
        treeView1.DoubleClick += treeView1_DoubleClick;
        treeView1.LostFocus += treeView1_LostFocus;


        // The order of the Images.Add calls fixes each icon's index in the list, which tree nodes
        // refer to by number.
        IconList.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;

        IconList.Images.Add(Resource1.Ikona_nic_16);
        IconList.Images.Add(Resource1.Ikona_ASM_16);
        IconList.Images.Add(Resource1.Ikona_bin_16);
        IconList.Images.Add(Resource1.Ikona_oth_16);
        IconList.Images.Add(Resource1.Ikona_gfx_16);
        IconList.Images.Add(Resource1.play);

        treeView1.ImageList = IconList;

        this.Resize += AssemblerEditor_Resize;
        this.MouseWheel += Form1_MouseWheel;
        this.KeyUp += Form1_KeyUp;
        this.KeyPress += Form1_KeyPress;
        PicBox.PreviewKeyDown += PicBox_PreviewKeyDown;
        PicBox.ContextMenuStrip = Menu_RichTextBox;
        PicBox.Click += PicBox_Click;
        LabelListBox.DoubleClick += LabelListBox_DoubleClick;
        textBox_Search.KeyDown += SearchKeyPressEvent;
        this.toolStripTextBox_openedfile.BackColor = this.BackColor;
        this.FormClosing += AssemblerEditor_Closing;
        menu_AsmEditor.Click += menu_AsmEditor_Click;
        Error_listView.DoubleClick += Error_listView_DoubleClick;

        StatusLabel.Text = "";
        toolStripTextBox_openedfile.Text = "";
        Error_listView.Items.Clear();
        StatusLabel_Line.Text = "";
        // Menu check marks and compiler flags are restored from saved user settings; ShowRegisters
        // follows the same setting as its menu item.
        autoBuildToolStripMenuItem.Checked = Properties.Settings.Default.AutoBuild;
        showCPUStatsToolStripMenuItem.Checked = Properties.Settings.Default.ShowCpuStats;
        ShowRegisters = Properties.Settings.Default.ShowCpuStats;
        autoCheckToolStripMenuItem.Checked = Properties.Settings.Default.AutoCheck;
        autoReplaceJRJPToolStripMenuItem.Checked = Properties.Settings.Default.AutoJrJp;
        NorvinoCompiler.AutoJrJpReplace = autoReplaceJRJPToolStripMenuItem.Checked;
 
        // With a project already set, main.asm is opened and the cursor is centred on screen.
        if (!(NorvinoCompiler.ProjectPath == ""))
        {
            EditEnable();
            SettingsProject_Load();
            ProjectFilesRefresh();

            EditModule("main.asm");
            Editor.CursorMiddleFocus();
            Editor.Refresh();
        }

        RefreshCompiler = true;
        ResizeRecalc();

        // The preview thread scales its image to this height, so it is set before the thread is
        // started below.
        NorvinoCompiler.SourceChecker_image_Heigth = pictureBox_SourcePrev.Height;
        vScrollBar_text.Scroll += VScrollBar_text_Scroll;
        pictureBox_SourcePrev.MouseMove += PictureBox_SourcePrev_MouseMove;
        pictureBox_SourcePrev.Click += PictureBox_SourcePrev_Click;
        pictureBox_SourcePrev.MouseDown += PictureBox_SourcePrev_MouseDown;
        pictureBox_SourcePrev.MouseUp += PictureBox_SourcePrev_MouseUp;
        pictureBox_SourcePrev.MouseLeave += PictureBox_SourcePrev_MouseLeave;

        // Settings are loaded before the preview thread starts, so the thread begins with them in
        // place.
        LoadSettings();
        SourceChecker = new SourcePrev_def();
        SourcePrev = new Thread(SourceChecker.SourceChecker);
        SourcePrev.Start();

        checkEsxDOSAPIToolStripMenuItem.Checked = NorvinoLib7.Z80.EsxCheck;
    }

    private void PictureBox_SourcePrev_MouseLeave(object? sender, EventArgs e)
    {
        // Leaving the strip ends a drag, so moving back in without a press does not scroll.
        NahledMouseLMB = false;
    }

    private void PictureBox_SourcePrev_MouseUp(object? sender, MouseEventArgs e)
    {
        NahledMouseLMB = false;
    }

    private void PictureBox_SourcePrev_MouseDown(object? sender, MouseEventArgs e)
    {
        NahledMouseLMB = true;
    }

    private void PictureBox_SourcePrev_Click(object? sender, EventArgs e)
    {
        float ASCK = (float)Editor.GetLinesCount() / (float)NorvinoCompiler.SourceChecker_image_Heigth;
        Editor.CursorPosition = Editor.GetFirstCharIndexFromLine((int)(ASCK * NahledMouseY));
        Editor.CursorMiddleFocus();

    }

    private void PictureBox_SourcePrev_MouseMove(object? sender, MouseEventArgs e)
    {
        NahledMouseY = e.Y;
        // Y is clamped to height minus 1 because a drag can report positions beyond the strip.
        if (NahledMouseY >= pictureBox_SourcePrev.Height)
        {
            NahledMouseY = pictureBox_SourcePrev.Height - 1;
        }

        // Only while the button is held does moving jump the editor, with the same scaling as the
        // click handler.
        if (NahledMouseLMB)
        {
            float ASCK = (float)Editor.GetLinesCount() / (float)NorvinoCompiler.SourceChecker_image_Heigth;
            Editor.CursorPosition = Editor.GetFirstCharIndexFromLine((int)(ASCK * NahledMouseY));
            Editor.CursorMiddleFocus();
        }
    }

    int LastNahledH = -1;


    private void VScrollBar_text_Scroll(object? sender, ScrollEventArgs e)
    {
        // Scrolling changes what the preview must mark as visible, so the flag asks the preview
        // thread to redraw.
        NorvinoCompiler.SourceChecker_Refresh = true;
    }

    void PicBox_Click(object? sender, EventArgs e)
    {
        // A click may move the cursor, so the editor stores an undo point first.
        Editor.StoreNewUndo();
    }



    void treeView1_LostFocus(object? sender, EventArgs e)
    {
        // The image preview belongs to the tree selection and is hidden once the tree loses focus.
        pictureBox_ImgPreview.Visible = false;
    }



    void treeView1_GotFocus(object? sender, EventArgs e)
    {
        // Passes focus on to the editor surface.
        PicBox.Focus();
    }



    private void menu_AsmEditor_Click(object? sender, EventArgs e)
    {
        // Menu items are refreshed on click so their state matches the current project.
        MenuRefresh();
    }




    int LastCursorPosX = -1;

    private void PicBox_PreviewKeyDown(object? sender, PreviewKeyDownEventArgs e)
    {
        // The countdown is reloaded only while it is still running; once it has reached zero a key
        // press alone does not reload it here.
        if (RefreshTimeZa > 0)
        {
            RefreshTimeZa = 15;
            NorvinoCompiler.StopCompiler = true;
        }
        // Helper2 gets the key first; when it takes it, IsInputKey makes the control receive the
        // key as ordinary input, and otherwise the editor handles it.
        if (!Helper2(e.KeyCode))
        {
            Editor.PreviewKeyDown(e);
        }
        else
        {
            e.IsInputKey = true;
        }

        PicBox.Refresh();
    }




    /// <summary>
    /// Coloured spans found in the text, rebuilt from scratch by Region_Refresh each time it runs.
    /// </summary>
    private List<RegionColor_def> ColorRegions = new List<RegionColor_def>(0);


    /// <summary>
    /// Two passes over the text collect #region and #color directives; each directive with a colour
    /// that Hex3toColor accepts becomes a span from the directive to its closing #endregion or
    /// #endcolor, or to the end of the text when none follows.
    /// </summary>
    private void Region_Refresh()
    {

        ColorRegions = new List<RegionColor_def>(0);

        if (Editor != null)
        {
            int x;

            int i = 0;
            do
            {
                // The search restarts one character after each hit, so every occurrence is visited
                // and the loop ends when IndexOf returns -1.
                x = Editor.Text.IndexOf("#region", i);
                if (x != -1)
                {
                    int W1 = Editor.Text.LastIndexOf("\n", x);
                    if (W1 < 0)
                    {
                        W1 = 0;
                    }
                    // A semicolon between the start of the line and the directive means the
                    // directive lies inside a comment, so it is skipped.
                    if (Editor.Text.IndexOf(";", W1, x - W1) != -1)
                    {
                        i = x + 1;
                        continue;//je v komentáři
                    }

                    int Q1 = Editor.Text.IndexOf("\n", x + 1);
                    // Length of the rest of the line after offset 7; it goes negative when no
                    // newline follows, and is clamped to 0 so Substring gets a valid length.
                    int a = Q1 - x - 7;
                    if (a < 0)
                    {
                        a = 0;
                    }
                    string AA = Editor.Text.Substring(x + 7, a);
                    Q1 = AA.IndexOf("#");
                    int b = Editor.Text.IndexOf("#endregion", x);

                    if (b == -1)
                    {
                        b = Editor.Text.Length;
                    }

                    // At least three characters must follow the '#', so for a line like "#region
                    // Main #F00" only "F00" is passed to Hex3toColor.
                    if (Q1 != -1 && AA.Length > Q1 + 3)
                    {
                        bool CorectC;
                        Color LocalColor = Hex3toColor(AA.Substring(Q1 + 1, 3), out CorectC);
                        if (CorectC == true)
                        {
                            // The final argument is 0 for #region spans and 1 for #color spans, so
                            // later code can tell the two kinds apart.
                            ColorRegions.Add(new RegionColor_def(LocalColor, x, b, 0));
                        }
                    }

                    i = x + 1;

                    continue;
                }
            } while (x != -1);



            i = 0;
            do
            {
                x = Editor.Text.IndexOf("#color", i);
                if (x != -1)
                {

                    
                    int W1 = Editor.Text.LastIndexOf("\n", x);
                    if (W1 < 0)
                    {
                        W1 = 0;
                    }
                    if (Editor.Text.IndexOf(";", W1, x - W1) != -1)
                    {
                        i = x + 1;
                        continue;//je v komentáři
                    }

                    int Q1 = Editor.Text.IndexOf("\n", x + 1);
                    int a = Q1 - x - 7;
                    if (a < 0)
                    {
                        a = 0;
                    }
                    // Guards against a directive at the very end of the text, where offset 7 would
                    // pass the end of the string.
                    string AA = x + 7 <= Editor.Text.Length ? Editor.Text.Substring(x + 7, a) : "";

                    Q1 = AA.IndexOf("#");

                    Color LocalColor = Color.LightGreen;
                    bool CorectC = false;
                    if (Q1 != -1)
                    {
                        // Unlike #region, all text after the '#' is passed on, and Hex3toColor's
                        // out flag alone decides whether the span is kept.
                        LocalColor = Hex3toColor(AA.Substring(Q1 + 1), out CorectC);
                    }

                    int b = Editor.Text.IndexOf("#endcolor", x);

                    if (b == -1)//Nemá ukončovac dam to na konec
                    {
                        b = Editor.Text.Length;
                    }

                    if (CorectC==true)
                    {
                        ColorRegions.Add(new RegionColor_def(LocalColor, x, b,1));
                    }

                    i = x + 1;

                    continue;
                }
            } while (x != -1);
        }
    }

    /// <summary>
    /// Closes the current module, then loads the named file into the editor; returns false when
    /// closing is refused or the file does not exist.
    /// </summary>
    bool EditModule(String Name)
    {
        if (NorvinoCompiler.EditedModule != "")
        {
            // A false return from CloseEditedModule leaves the current module open and unchanged.
            if (CloseEditedModule() == false) return false;
        }

        // Highlight, selection and cursor are reset before the file check, so a missing file still
        // leaves them cleared.
        Editor.LineHighlight = -1;
        Editor.SelectionStart = 0;
        Editor.SelectionEnd = 0;
        Editor.CursorPosition = 0;
        if (!System.IO.File.Exists(NorvinoCompiler.ProjectPath + Name))
        {
            return false;
        }
        string Celejmeno = Name.Substring(0, Name.Length - 4);

        StreamReader Soubor_Txt = new StreamReader(NorvinoCompiler.ProjectPath + Name);
        Editor.Text = Soubor_Txt.ReadToEnd();
        Soubor_Txt.Close();
        // Undo history is reset after loading, so undo cannot bring back text from the previous
        // module.
        Editor.UndoReset();

        // Stored in lower case, so later name checks against EditedModule see one spelling
        // whatever case the caller used.
        NorvinoCompiler.EditedModule = Name.ToLower();
        toolStripTextBox_openedfile.Text = Name;


        RedZvyrazneniA = 0xFF;//Zrušení
        // The compiler's copy of the source is set to the freshly loaded text.
        NorvinoCompiler.EditedCode = Editor.Text;


        Editor.SelectionStart = 0;
        Editor.SelectionLength = 0;
        NorvinoCompiler.ProgressBar = 0;
        ModuleSelectByName(Name);
        // The cursor goes back to where it was when this module was last edited.
        Editor.CursorPosition = GetCursorPositionInArchive(Name);
        Editor.ClearSelection();

        return true;
    }


    string LastFileToSearch = "";


    private ImageList IconList = new ImageList();
    /// <summary>
    /// Starts true, so the module list is built on first use.
    /// </summary>
    bool ModuleListRefresho = true;

    public List<string> ASMfiles;
    int SearchIndex;
    int FileIndexSearch;





    /// <summary>
    /// Starts an unsaved module holding only a one-line header comment with today's date; nothing
    /// is written to disk here, and the name is stored exactly as given, without the lower-casing
    /// EditModule applies.
    /// </summary>
    bool CreateAndEditNewModule(String Name)
    {
        if (NorvinoCompiler.EditedModule != "")
        {
            if (CloseEditedModule() == false) return false;
        }

        string Data = "; LordeNo ASM editor (www.zxtools.example) " + DateTime.Now.ToShortDateString() + "\n";

        // Undo is reset before the header text is set, so the header itself cannot be undone.
        Editor.UndoReset();
        Editor.Text = Data;
        Editor.Refresh();
        NorvinoCompiler.EditedModule = Name;
        return true;
    }
}
