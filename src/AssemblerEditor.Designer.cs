using System;
using System.Drawing;
using System.Windows.Forms;

using Image = System.Drawing.Image;


namespace LordeNo
{
    public partial class AssemblerEditor : Form
    {

        /// <summary>
        /// Builds every control, menu and handler of the editor window. Layout is suspended on each
        /// container first and resumed at the end, so sizes and docking are worked out once rather
        /// than after every property set. Each item's place in its menu comes from the order of the
        /// AddRange arrays, not from where the item is created below.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            Menu_RichTextBox = new ContextMenuStrip(components);
            copyToolStripMenuItem = new ToolStripMenuItem();
            pasteToolStripMenuItem = new ToolStripMenuItem();
            cutToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator14 = new ToolStripSeparator();
            highlightLinksToolStripMenuItem = new ToolStripMenuItem();
            hScrollBar_text = new HScrollBar();
            recentProjectsToolStripMenuItem = new ToolStripMenuItem();
            goToLineToolStripMenuItem = new ToolStripMenuItem();
            callCounterToolStripMenuItem = new ToolStripMenuItem();
            lCURegsToolStripMenuItem = new ToolStripMenuItem();
            spriteMonitorToolStripMenuItem = new ToolStripMenuItem();
            copperMonitorToolStripMenuItem = new ToolStripMenuItem();
            z80ProfilerToolStripMenuItem = new ToolStripMenuItem();
            createElementPackageToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator17 = new ToolStripSeparator();
            toolStripSeparator18 = new ToolStripSeparator();
            statusStrip1 = new StatusStrip();
            StatusLabel = new ToolStripStatusLabel();
            ProgressBar = new ToolStripProgressBar();
            StatusLabel_Line = new ToolStripStatusLabel();
            InfoStatus = new ToolStripStatusLabel();
            menu_AsmEditor = new MenuStrip();
            fileToolStripMenuItem = new ToolStripMenuItem();
            newProjectToolStripMenuItem = new ToolStripMenuItem();
            openProjectToolStripMenuItem = new ToolStripMenuItem();
            saveProjectToolStripMenuItem = new ToolStripMenuItem();
            closeProjectToolStripMenuItem = new ToolStripMenuItem();
            undoToolStripMenuItem = new ToolStripMenuItem();
            undoToolStripMenuItem1 = new ToolStripMenuItem();
            redoToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            cutToolStripMenuItem1 = new ToolStripMenuItem();
            pasteToolStripMenuItem1 = new ToolStripMenuItem();
            cutToolStripMenuItem2 = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            selectAllToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator3 = new ToolStripSeparator();
            findReplaceToolStripMenuItem = new ToolStripMenuItem();
            findNextToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator4 = new ToolStripSeparator();
            findLabelToolStripMenuItem = new ToolStripMenuItem();
            addRemoveBreakpointToolStripMenuItem = new ToolStripMenuItem();
            removeAllBreakpointsToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator8 = new ToolStripSeparator();
            blablaToolStripMenuItem = new ToolStripMenuItem();
            textFormatToolStripMenuItem = new ToolStripMenuItem();
            viewToolStripMenuItem = new ToolStripMenuItem();
            watchToolStripMenuItem = new ToolStripMenuItem();
            memoryToolStripMenuItem = new ToolStripMenuItem();
            hGFXMonitorToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator10 = new ToolStripSeparator();
            viewToolStripMenuItem_StructureHelper = new ToolStripMenuItem();
            toolStripSeparator13 = new ToolStripSeparator();
            lastEditedLineToolStripMenuItem = new ToolStripMenuItem();
            previousEditedLinesToolStripMenuItem = new ToolStripMenuItem();
            exportToolStripMenuItem = new ToolStripMenuItem();
            saveBinaryToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator11 = new ToolStripSeparator();
            openOutpuFolderToolStripMenuItem = new ToolStripMenuItem();
            saveProgramWithLoaderToolStripMenuItem = new ToolStripMenuItem();
            compilerToolStripMenuItem = new ToolStripMenuItem();
            autoCheckToolStripMenuItem = new ToolStripMenuItem();
            autoBuildToolStripMenuItem = new ToolStripMenuItem();
            autoReplaceJRJPToolStripMenuItem = new ToolStripMenuItem();
            debugToolStripMenuItem = new ToolStripMenuItem();
            buildToolStripMenuItem = new ToolStripMenuItem();
            buildAndStartToolStripMenuItem = new ToolStripMenuItem();
            buildAndStartFromBasicToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator5 = new ToolStripSeparator();
            runToolStripMenuItem_RUN = new ToolStripMenuItem();
            stopToolStripMenuItem_STOP = new ToolStripMenuItem();
            toolStripSeparator12 = new ToolStripSeparator();
            stepToolStripMenuItem_STEP = new ToolStripMenuItem();
            stepIntoToolStripMenuItem_STEP_INTO = new ToolStripMenuItem();
            stepOutToolStripMenuItem = new ToolStripMenuItem();
            skipInstructionToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator6 = new ToolStripSeparator();
            showCPUStatsToolStripMenuItem = new ToolStripMenuItem();
            resetTstatsToolStripMenuItem = new ToolStripMenuItem();
            showInHexToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator7 = new ToolStripSeparator();
            checkEsxDOSAPIToolStripMenuItem = new ToolStripMenuItem();
            startWithResetToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator15 = new ToolStripSeparator();
            visibleAllVideoChangesToolStripMenuItem = new ToolStripMenuItem();
            visibleBeamPositionToolStripMenuItem = new ToolStripMenuItem();
            testToolStripMenuItem = new ToolStripMenuItem();
            toolStripTextBox1 = new ToolStripTextBox();
            toolStripTextBox_openedfile = new ToolStripTextBox();
            MenuStrip_Labels = new ContextMenuStrip(components);
            sortByValueToolStripMenuItem = new ToolStripMenuItem();
            sortByValueToolStripMenuItem1 = new ToolStripMenuItem();
            Menu_Project = new ContextMenuStrip(components);
            aSMFileToolStripMenuItem = new ToolStripMenuItem();
            importModulebinScrToolStripMenuItem = new ToolStripMenuItem();
            renameFileToolStripMenuItem = new ToolStripMenuItem();
            deleteFileToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator9 = new ToolStripSeparator();
            refreshFilesToolStripMenuItem = new ToolStripMenuItem();
            timer1 = new System.Windows.Forms.Timer(components);
            splitContainer2 = new SplitContainer();
            splitContainer3 = new SplitContainer();
            panel3 = new Panel();
            treeView1 = new TreeView();
            tabControl1 = new TabControl();
            tabPage3 = new TabPage();
            RegionlistBox = new ListBox();
            tabPage2 = new TabPage();
            checkBox_AllASM = new CheckBox();
            button_ReplaceAll = new Button();
            checkBox_InclComments = new CheckBox();
            checkBox_MatchCase = new CheckBox();
            label3 = new Label();
            Replacebutton2 = new Button();
            Replacebutton1 = new Button();
            SearchStatuslabel = new Label();
            label1 = new Label();
            SearchButton = new Button();
            textBoxReplace = new TextBox();
            textBox_Search = new TextBox();
            tabPage1 = new TabPage();
            LabelListBox = new ListBox();
            label_LabelsCount = new Label();
            panel6 = new Panel();
            checkBox_sHex = new CheckBox();
            label4 = new Label();
            comboBox_Module_filter = new ComboBox();
            label2 = new Label();
            textBox_filter = new TextBox();
            checkBox_LocalOnly = new CheckBox();
            splitContainer1 = new SplitContainer();
            pictureBox_ImgPreview = new PictureBox();
            pictureBox_Info = new PictureBox();
            vScrollBar_text = new VScrollBar();
            panel_AsmHelper = new Panel();
            label_autoLabel = new Label();
            listBox_navesti2 = new ListBox();
            pictureBox_text = new PictureBox();
            pictureBox_SourcePrev = new PictureBox();
            panel = new Panel();
            panel2 = new Panel();
            groupBox_Debugger = new GroupBox();
            button_StepOut = new Button();
            button_Skip = new Button();
            buttonStop = new Button();
            buttonRun = new Button();
            button_ShowPC = new Button();
            button_StepInto = new Button();
            button_step = new Button();
            button_Start = new Button();
            button_Build = new Button();
            Error_listView = new ListView();
            columnHeader1 = new ColumnHeader();
            columnHeader2 = new ColumnHeader();
            columnHeader3 = new ColumnHeader();
            columnHeader4 = new ColumnHeader();
            toolStripSeparator16 = new ToolStripSeparator();
            clearAllLabelsToolStripMenuItem = new ToolStripMenuItem();
            Menu_RichTextBox.SuspendLayout();
            statusStrip1.SuspendLayout();
            menu_AsmEditor.SuspendLayout();
            MenuStrip_Labels.SuspendLayout();
            Menu_Project.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitContainer2).BeginInit();
            splitContainer2.Panel1.SuspendLayout();
            splitContainer2.Panel2.SuspendLayout();
            splitContainer2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitContainer3).BeginInit();
            splitContainer3.Panel1.SuspendLayout();
            splitContainer3.Panel2.SuspendLayout();
            splitContainer3.SuspendLayout();
            panel3.SuspendLayout();
            tabControl1.SuspendLayout();
            tabPage3.SuspendLayout();
            tabPage2.SuspendLayout();
            tabPage1.SuspendLayout();
            panel6.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitContainer1).BeginInit();
            splitContainer1.Panel1.SuspendLayout();
            splitContainer1.Panel2.SuspendLayout();
            splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox_ImgPreview).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox_Info).BeginInit();
            panel_AsmHelper.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox_text).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox_SourcePrev).BeginInit();
            panel.SuspendLayout();
            panel2.SuspendLayout();
            groupBox_Debugger.SuspendLayout();
            SuspendLayout();
            // 
            // Menu_RichTextBox
            // 
            Menu_RichTextBox.Items.AddRange(new ToolStripItem[] { copyToolStripMenuItem, pasteToolStripMenuItem, cutToolStripMenuItem, toolStripSeparator14, highlightLinksToolStripMenuItem });
            Menu_RichTextBox.Name = "contextMenuStrip1";
            Menu_RichTextBox.Size = new Size(155, 98);
            // 
            // copyToolStripMenuItem
            // 
            copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            copyToolStripMenuItem.Size = new Size(154, 22);
            copyToolStripMenuItem.Text = "Copy";
            copyToolStripMenuItem.Click += copyToolStripMenuItem_Click;
            // 
            // pasteToolStripMenuItem
            // 
            pasteToolStripMenuItem.Name = "pasteToolStripMenuItem";
            pasteToolStripMenuItem.Size = new Size(154, 22);
            pasteToolStripMenuItem.Text = "Paste";
            pasteToolStripMenuItem.Click += pasteToolStripMenuItem_Click;
            // 
            // cutToolStripMenuItem
            // 
            cutToolStripMenuItem.Name = "cutToolStripMenuItem";
            cutToolStripMenuItem.Size = new Size(154, 22);
            cutToolStripMenuItem.Text = "Cut";
            cutToolStripMenuItem.Click += cutToolStripMenuItem_Click;
            // 
            // toolStripSeparator14
            // 
            toolStripSeparator14.Name = "toolStripSeparator14";
            toolStripSeparator14.Size = new Size(151, 6);
            toolStripSeparator14.Visible = false;
            // 
            // highlightLinksToolStripMenuItem
            // 
            highlightLinksToolStripMenuItem.Name = "highlightLinksToolStripMenuItem";
            highlightLinksToolStripMenuItem.Size = new Size(154, 22);
            highlightLinksToolStripMenuItem.Text = "Highlight Links";
            highlightLinksToolStripMenuItem.Visible = false;
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new ToolStripItem[] { StatusLabel, ProgressBar, StatusLabel_Line, InfoStatus });
            statusStrip1.Location = new Point(0, 538);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(1008, 25);
            statusStrip1.TabIndex = 1;
            statusStrip1.Text = "statusStrip1";
            // 
            // StatusLabel
            // 
            StatusLabel.AutoSize = false;
            StatusLabel.Name = "StatusLabel";
            StatusLabel.Size = new Size(350, 20);
            StatusLabel.Text = "toolStripStatusLabel1";
            StatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // ProgressBar
            // 
            ProgressBar.Name = "ProgressBar";
            ProgressBar.Size = new Size(100, 19);
            ProgressBar.Style = ProgressBarStyle.Continuous;
            // 
            // StatusLabel_Line
            // 
            StatusLabel_Line.AutoSize = false;
            StatusLabel_Line.Name = "StatusLabel_Line";
            StatusLabel_Line.Size = new Size(175, 20);
            StatusLabel_Line.Text = "Line";
            StatusLabel_Line.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // InfoStatus
            // 
            InfoStatus.Name = "InfoStatus";
            InfoStatus.Size = new Size(22, 20);
            InfoStatus.Text = "     ";
            // 
            // menu_AsmEditor
            // 
            menu_AsmEditor.BackColor = SystemColors.Control;
            menu_AsmEditor.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, undoToolStripMenuItem, viewToolStripMenuItem, exportToolStripMenuItem, compilerToolStripMenuItem, debugToolStripMenuItem, toolStripTextBox1, toolStripTextBox_openedfile });
            menu_AsmEditor.Location = new Point(0, 0);
            menu_AsmEditor.Name = "menu_AsmEditor";
            menu_AsmEditor.Size = new Size(1008, 27);
            menu_AsmEditor.TabIndex = 2;
            menu_AsmEditor.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { newProjectToolStripMenuItem, openProjectToolStripMenuItem, recentProjectsToolStripMenuItem, saveProjectToolStripMenuItem, closeProjectToolStripMenuItem });
            fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            fileToolStripMenuItem.Size = new Size(37, 23);
            fileToolStripMenuItem.Text = "File";
            // 
            // newProjectToolStripMenuItem
            // 
            newProjectToolStripMenuItem.Name = "newProjectToolStripMenuItem";
            newProjectToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.N;
            newProjectToolStripMenuItem.Size = new Size(238, 22);
            newProjectToolStripMenuItem.Text = "New Project";
            newProjectToolStripMenuItem.Click += newProjectToolStripMenuItem_Click;
            // 
            // openProjectToolStripMenuItem
            // 
            openProjectToolStripMenuItem.Name = "openProjectToolStripMenuItem";
            openProjectToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.O;
            openProjectToolStripMenuItem.Size = new Size(238, 22);
            openProjectToolStripMenuItem.Text = "Open Project";
            openProjectToolStripMenuItem.Click += openProjectToolStripMenuItem_Click;
            // 
            // recentProjectsToolStripMenuItem
            // 
            recentProjectsToolStripMenuItem.Name = "recentProjectsToolStripMenuItem";
            recentProjectsToolStripMenuItem.Size = new Size(238, 22);
            recentProjectsToolStripMenuItem.Text = "Open Recent";
            // 
            // saveProjectToolStripMenuItem
            // 
            saveProjectToolStripMenuItem.Name = "saveProjectToolStripMenuItem";
            saveProjectToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.S;
            saveProjectToolStripMenuItem.Size = new Size(238, 22);
            saveProjectToolStripMenuItem.Text = "Save Project";
            saveProjectToolStripMenuItem.Click += saveProjectToolStripMenuItem_Click;
            // 
            // closeProjectToolStripMenuItem
            // 
            closeProjectToolStripMenuItem.Name = "closeProjectToolStripMenuItem";
            closeProjectToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.W;
            closeProjectToolStripMenuItem.Size = new Size(238, 22);
            closeProjectToolStripMenuItem.Text = "Save and Close Project";
            closeProjectToolStripMenuItem.Click += closeProjectToolStripMenuItem_Click;
            // 
            // undoToolStripMenuItem
            // 
            undoToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { undoToolStripMenuItem1, redoToolStripMenuItem, toolStripSeparator2, cutToolStripMenuItem1, pasteToolStripMenuItem1, cutToolStripMenuItem2, toolStripSeparator1, selectAllToolStripMenuItem, toolStripSeparator3, findReplaceToolStripMenuItem, findNextToolStripMenuItem, goToLineToolStripMenuItem, toolStripSeparator4, findLabelToolStripMenuItem, addRemoveBreakpointToolStripMenuItem, removeAllBreakpointsToolStripMenuItem, toolStripSeparator16, clearAllLabelsToolStripMenuItem, toolStripSeparator8, blablaToolStripMenuItem, textFormatToolStripMenuItem });
            undoToolStripMenuItem.Name = "undoToolStripMenuItem";
            undoToolStripMenuItem.ShortcutKeys = Keys.F3;
            undoToolStripMenuItem.Size = new Size(39, 23);
            undoToolStripMenuItem.Text = "Edit";
            // 
            // undoToolStripMenuItem1
            // 
            undoToolStripMenuItem1.Name = "undoToolStripMenuItem1";
            undoToolStripMenuItem1.ShortcutKeys = Keys.Control | Keys.Z;
            undoToolStripMenuItem1.Size = new Size(250, 22);
            undoToolStripMenuItem1.Text = "Undo";
            undoToolStripMenuItem1.Click += undoToolStripMenuItem1_Click;
            // 
            // redoToolStripMenuItem
            // 
            redoToolStripMenuItem.Name = "redoToolStripMenuItem";
            redoToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.Z;
            redoToolStripMenuItem.Size = new Size(250, 22);
            redoToolStripMenuItem.Text = "Redo";
            redoToolStripMenuItem.Click += redoToolStripMenuItem_Click;
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(247, 6);
            // 
            // cutToolStripMenuItem1
            // 
            cutToolStripMenuItem1.Name = "cutToolStripMenuItem1";
            cutToolStripMenuItem1.ShortcutKeys = Keys.Control | Keys.C;
            cutToolStripMenuItem1.Size = new Size(250, 22);
            cutToolStripMenuItem1.Text = "Copy";
            cutToolStripMenuItem1.Click += cutToolStripMenuItem1_Click;
            // 
            // pasteToolStripMenuItem1
            // 
            pasteToolStripMenuItem1.Name = "pasteToolStripMenuItem1";
            pasteToolStripMenuItem1.ShortcutKeys = Keys.Control | Keys.V;
            pasteToolStripMenuItem1.Size = new Size(250, 22);
            pasteToolStripMenuItem1.Text = "Paste";
            pasteToolStripMenuItem1.Click += pasteToolStripMenuItem1_Click;
            // 
            // cutToolStripMenuItem2
            // 
            cutToolStripMenuItem2.Name = "cutToolStripMenuItem2";
            cutToolStripMenuItem2.ShortcutKeys = Keys.Control | Keys.X;
            cutToolStripMenuItem2.Size = new Size(250, 22);
            cutToolStripMenuItem2.Text = "Cut";
            cutToolStripMenuItem2.Click += cutToolStripMenuItem2_Click;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(247, 6);
            // 
            // selectAllToolStripMenuItem
            // 
            selectAllToolStripMenuItem.Name = "selectAllToolStripMenuItem";
            selectAllToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.A;
            selectAllToolStripMenuItem.Size = new Size(250, 22);
            selectAllToolStripMenuItem.Text = "Select All";
            selectAllToolStripMenuItem.Click += selectAllToolStripMenuItem_Click;
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(247, 6);
            // 
            // findReplaceToolStripMenuItem
            // 
            findReplaceToolStripMenuItem.Name = "findReplaceToolStripMenuItem";
            findReplaceToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.F;
            findReplaceToolStripMenuItem.Size = new Size(250, 22);
            findReplaceToolStripMenuItem.Text = "Find / Replace";
            findReplaceToolStripMenuItem.Click += findReplaceToolStripMenuItem_Click;
            // 
            // findNextToolStripMenuItem
            // 
            findNextToolStripMenuItem.Name = "findNextToolStripMenuItem";
            findNextToolStripMenuItem.ShortcutKeys = Keys.F3;
            findNextToolStripMenuItem.Size = new Size(250, 22);
            findNextToolStripMenuItem.Text = "Find next";
            findNextToolStripMenuItem.Click += findNextToolStripMenuItem_Click;
            // 
            // goToLineToolStripMenuItem
            // 
            goToLineToolStripMenuItem.Name = "goToLineToolStripMenuItem";
            goToLineToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.G;
            goToLineToolStripMenuItem.Size = new Size(250, 22);
            goToLineToolStripMenuItem.Text = "Go To Line";
            goToLineToolStripMenuItem.Click += goToLineToolStripMenuItem_Click;
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new Size(247, 6);
            // 
            // findLabelToolStripMenuItem
            // 
            findLabelToolStripMenuItem.Name = "findLabelToolStripMenuItem";
            findLabelToolStripMenuItem.ShortcutKeys = Keys.F12;
            findLabelToolStripMenuItem.Size = new Size(250, 22);
            findLabelToolStripMenuItem.Text = "Find Label";
            findLabelToolStripMenuItem.Click += findLabelToolStripMenuItem_Click;
            // 
            // addRemoveBreakpointToolStripMenuItem
            // 
            addRemoveBreakpointToolStripMenuItem.Name = "addRemoveBreakpointToolStripMenuItem";
            addRemoveBreakpointToolStripMenuItem.ShortcutKeys = Keys.F9;
            addRemoveBreakpointToolStripMenuItem.Size = new Size(250, 22);
            addRemoveBreakpointToolStripMenuItem.Text = "Add/Remove Breakpoint";
            addRemoveBreakpointToolStripMenuItem.Click += addRemoveBreakpointToolStripMenuItem_Click;
            // 
            // removeAllBreakpointsToolStripMenuItem
            // 
            removeAllBreakpointsToolStripMenuItem.Name = "removeAllBreakpointsToolStripMenuItem";
            removeAllBreakpointsToolStripMenuItem.ShortcutKeys = Keys.Shift | Keys.F9;
            removeAllBreakpointsToolStripMenuItem.Size = new Size(250, 22);
            removeAllBreakpointsToolStripMenuItem.Text = "Remove All Breakpoints";
            removeAllBreakpointsToolStripMenuItem.Click += removeAllBreakpointsToolStripMenuItem_Click;
            // 
            // toolStripSeparator8
            // 
            toolStripSeparator8.Name = "toolStripSeparator8";
            toolStripSeparator8.Size = new Size(247, 6);
            // 
            // blablaToolStripMenuItem
            // 
            blablaToolStripMenuItem.Name = "blablaToolStripMenuItem";
            blablaToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.M;
            blablaToolStripMenuItem.Size = new Size(250, 22);
            blablaToolStripMenuItem.Text = "Annotate Line";
            blablaToolStripMenuItem.Visible = false;
            // 
            // textFormatToolStripMenuItem
            // 
            textFormatToolStripMenuItem.Name = "textFormatToolStripMenuItem";
            textFormatToolStripMenuItem.Size = new Size(250, 22);
            textFormatToolStripMenuItem.Text = "Reformat Text";
            textFormatToolStripMenuItem.Click += textFormatToolStripMenuItem_Click;
            // 
            // viewToolStripMenuItem
            // 
            viewToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { watchToolStripMenuItem, memoryToolStripMenuItem, hGFXMonitorToolStripMenuItem, lCURegsToolStripMenuItem, spriteMonitorToolStripMenuItem, copperMonitorToolStripMenuItem, z80ProfilerToolStripMenuItem, toolStripSeparator17, callCounterToolStripMenuItem, toolStripSeparator10, viewToolStripMenuItem_StructureHelper, toolStripSeparator13, lastEditedLineToolStripMenuItem, previousEditedLinesToolStripMenuItem });
            viewToolStripMenuItem.Name = "viewToolStripMenuItem";
            viewToolStripMenuItem.Size = new Size(44, 23);
            viewToolStripMenuItem.Text = "View";
            // 
            // watchToolStripMenuItem
            // 
            watchToolStripMenuItem.Name = "watchToolStripMenuItem";
            watchToolStripMenuItem.Size = new Size(257, 22);
            watchToolStripMenuItem.Text = "Watch / CallStack";
            watchToolStripMenuItem.Visible = false;
            // 
            // memoryToolStripMenuItem
            // 
            memoryToolStripMenuItem.Name = "memoryToolStripMenuItem";
            memoryToolStripMenuItem.Size = new Size(257, 22);
            memoryToolStripMenuItem.Text = "Memory";
            memoryToolStripMenuItem.Visible = false;
            // 
            // hGFXMonitorToolStripMenuItem
            // 
            hGFXMonitorToolStripMenuItem.Name = "hGFXMonitorToolStripMenuItem";
            hGFXMonitorToolStripMenuItem.Size = new Size(257, 22);
            hGFXMonitorToolStripMenuItem.Text = "HGFX Monitor";
            hGFXMonitorToolStripMenuItem.Visible = false;
            // 
            // lCURegsToolStripMenuItem
            // 
            lCURegsToolStripMenuItem.Name = "lCURegsToolStripMenuItem";
            lCURegsToolStripMenuItem.Size = new Size(257, 22);
            lCURegsToolStripMenuItem.Text = "LCU Registers";
            lCURegsToolStripMenuItem.Click += lCURegsToolStripMenuItem_Click;
            // 
            // spriteMonitorToolStripMenuItem
            // 
            spriteMonitorToolStripMenuItem.Name = "spriteMonitorToolStripMenuItem";
            spriteMonitorToolStripMenuItem.Size = new Size(257, 22);
            spriteMonitorToolStripMenuItem.Text = "Sprite Monitor";
            spriteMonitorToolStripMenuItem.Click += spriteMonitorToolStripMenuItem_Click;
            // 
            // copperMonitorToolStripMenuItem
            // 
            copperMonitorToolStripMenuItem.Name = "copperMonitorToolStripMenuItem";
            copperMonitorToolStripMenuItem.Size = new Size(257, 22);
            copperMonitorToolStripMenuItem.Text = "Copper Monitor";
            copperMonitorToolStripMenuItem.Click += copperMonitorToolStripMenuItem_Click;
            // 
            // z80ProfilerToolStripMenuItem
            // 
            z80ProfilerToolStripMenuItem.Name = "z80ProfilerToolStripMenuItem";
            z80ProfilerToolStripMenuItem.Size = new Size(257, 22);
            z80ProfilerToolStripMenuItem.Text = "Z80 Profiler";
            z80ProfilerToolStripMenuItem.Click += z80ProfilerToolStripMenuItem_Click;
            // 
            // toolStripSeparator17
            // 
            toolStripSeparator17.Name = "toolStripSeparator17";
            toolStripSeparator17.Size = new Size(254, 6);
            // 
            // callCounterToolStripMenuItem
            // 
            callCounterToolStripMenuItem.Name = "callCounterToolStripMenuItem";
            callCounterToolStripMenuItem.Size = new Size(257, 22);
            callCounterToolStripMenuItem.Text = "Call Counter";
            callCounterToolStripMenuItem.Click += callCounterToolStripMenuItem_Click;
            // 
            // toolStripSeparator10
            // 
            toolStripSeparator10.Name = "toolStripSeparator10";
            toolStripSeparator10.Size = new Size(254, 6);
            // 
            // viewToolStripMenuItem_StructureHelper
            // 
            viewToolStripMenuItem_StructureHelper.Name = "viewToolStripMenuItem_StructureHelper";
            viewToolStripMenuItem_StructureHelper.Size = new Size(257, 22);
            viewToolStripMenuItem_StructureHelper.Text = "Structure Helper";
            viewToolStripMenuItem_StructureHelper.Visible = false;
            // 
            // toolStripSeparator13
            // 
            toolStripSeparator13.Name = "toolStripSeparator13";
            toolStripSeparator13.Size = new Size(254, 6);
            toolStripSeparator13.Visible = false;
            // 
            // lastEditedLineToolStripMenuItem
            // 
            lastEditedLineToolStripMenuItem.Name = "lastEditedLineToolStripMenuItem";
            lastEditedLineToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.E;
            lastEditedLineToolStripMenuItem.Size = new Size(257, 22);
            lastEditedLineToolStripMenuItem.Text = "Last Edited Line";
            lastEditedLineToolStripMenuItem.Click += lastEditedLineToolStripMenuItem_Click;
            // 
            // previousEditedLinesToolStripMenuItem
            // 
            previousEditedLinesToolStripMenuItem.Name = "previousEditedLinesToolStripMenuItem";
            previousEditedLinesToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.E;
            previousEditedLinesToolStripMenuItem.Size = new Size(257, 22);
            previousEditedLinesToolStripMenuItem.Text = "Previous Edited Lines";
            previousEditedLinesToolStripMenuItem.Click += previousEditedLinesToolStripMenuItem_Click;
            // 
            // exportToolStripMenuItem
            // 
            exportToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { saveBinaryToolStripMenuItem, toolStripSeparator11, openOutpuFolderToolStripMenuItem, saveProgramWithLoaderToolStripMenuItem, toolStripSeparator18, createElementPackageToolStripMenuItem });
            exportToolStripMenuItem.Name = "exportToolStripMenuItem";
            exportToolStripMenuItem.Size = new Size(52, 23);
            exportToolStripMenuItem.Text = "Export";
            // 
            // saveBinaryToolStripMenuItem
            // 
            saveBinaryToolStripMenuItem.Name = "saveBinaryToolStripMenuItem";
            saveBinaryToolStripMenuItem.Size = new Size(209, 22);
            saveBinaryToolStripMenuItem.Text = "Save Binary";
            saveBinaryToolStripMenuItem.Click += saveBinaryToolStripMenuItem_Click;
            // 
            // toolStripSeparator11
            // 
            toolStripSeparator11.Name = "toolStripSeparator11";
            toolStripSeparator11.Size = new Size(206, 6);
            // 
            // openOutpuFolderToolStripMenuItem
            // 
            openOutpuFolderToolStripMenuItem.Name = "openOutpuFolderToolStripMenuItem";
            openOutpuFolderToolStripMenuItem.Size = new Size(209, 22);
            openOutpuFolderToolStripMenuItem.Text = "Open Output Folder";
            openOutpuFolderToolStripMenuItem.Click += openOutpuFolderToolStripMenuItem_Click;
            // 
            // saveProgramWithLoaderToolStripMenuItem
            // 
            saveProgramWithLoaderToolStripMenuItem.Name = "saveProgramWithLoaderToolStripMenuItem";
            saveProgramWithLoaderToolStripMenuItem.Size = new Size(209, 22);
            saveProgramWithLoaderToolStripMenuItem.Text = "Save program with loader";
            saveProgramWithLoaderToolStripMenuItem.Visible = false;
            // 
            // toolStripSeparator18
            // 
            toolStripSeparator18.Name = "toolStripSeparator18";
            toolStripSeparator18.Size = new Size(206, 6);
            // 
            // createElementPackageToolStripMenuItem
            // 
            createElementPackageToolStripMenuItem.Name = "createElementPackageToolStripMenuItem";
            createElementPackageToolStripMenuItem.Size = new Size(209, 22);
            createElementPackageToolStripMenuItem.Text = "Create Element Package";
            createElementPackageToolStripMenuItem.Click += createElementPackageToolStripMenuItem_Click;
            // 
            // compilerToolStripMenuItem
            // 
            compilerToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { autoCheckToolStripMenuItem, autoBuildToolStripMenuItem, autoReplaceJRJPToolStripMenuItem });
            compilerToolStripMenuItem.Name = "compilerToolStripMenuItem";
            compilerToolStripMenuItem.Size = new Size(68, 23);
            compilerToolStripMenuItem.Text = "Compiler";
            // 
            // autoCheckToolStripMenuItem
            // 
            autoCheckToolStripMenuItem.Name = "autoCheckToolStripMenuItem";
            autoCheckToolStripMenuItem.Size = new Size(180, 22);
            autoCheckToolStripMenuItem.Text = "AutoCheck";
            autoCheckToolStripMenuItem.Click += autoCheckToolStripMenuItem_Click;
            // 
            // autoBuildToolStripMenuItem
            // 
            autoBuildToolStripMenuItem.Name = "autoBuildToolStripMenuItem";
            autoBuildToolStripMenuItem.Size = new Size(180, 22);
            autoBuildToolStripMenuItem.Text = "AutoBuild";
            autoBuildToolStripMenuItem.Click += autoBuildToolStripMenuItem_Click;
            // 
            // autoReplaceJRJPToolStripMenuItem
            // 
            autoReplaceJRJPToolStripMenuItem.Name = "autoReplaceJRJPToolStripMenuItem";
            autoReplaceJRJPToolStripMenuItem.Size = new Size(180, 22);
            autoReplaceJRJPToolStripMenuItem.Text = "AutoReplace JR > JP";
            autoReplaceJRJPToolStripMenuItem.Click += autoReplaceJRJPToolStripMenuItem_Click;
            // 
            // debugToolStripMenuItem
            // 
            debugToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { buildToolStripMenuItem, buildAndStartToolStripMenuItem, buildAndStartFromBasicToolStripMenuItem, toolStripSeparator5, runToolStripMenuItem_RUN, stopToolStripMenuItem_STOP, toolStripSeparator12, stepToolStripMenuItem_STEP, stepIntoToolStripMenuItem_STEP_INTO, stepOutToolStripMenuItem, skipInstructionToolStripMenuItem, toolStripSeparator6, showCPUStatsToolStripMenuItem, resetTstatsToolStripMenuItem, showInHexToolStripMenuItem, toolStripSeparator7, checkEsxDOSAPIToolStripMenuItem, startWithResetToolStripMenuItem, toolStripSeparator15, visibleAllVideoChangesToolStripMenuItem, visibleBeamPositionToolStripMenuItem, testToolStripMenuItem });
            debugToolStripMenuItem.Name = "debugToolStripMenuItem";
            debugToolStripMenuItem.Size = new Size(54, 23);
            debugToolStripMenuItem.Text = "Debug";
            // 
            // buildToolStripMenuItem
            // 
            buildToolStripMenuItem.Name = "buildToolStripMenuItem";
            buildToolStripMenuItem.Size = new Size(210, 22);
            buildToolStripMenuItem.Text = "Build";
            buildToolStripMenuItem.Click += buildToolStripMenuItem_Click;
            // 
            // buildAndStartToolStripMenuItem
            // 
            buildAndStartToolStripMenuItem.Name = "buildAndStartToolStripMenuItem";
            buildAndStartToolStripMenuItem.Size = new Size(210, 22);
            buildAndStartToolStripMenuItem.Text = "Build and Start";
            buildAndStartToolStripMenuItem.Click += buildAndStartToolStripMenuItem_Click;
            // 
            // buildAndStartFromBasicToolStripMenuItem
            // 
            buildAndStartFromBasicToolStripMenuItem.Name = "buildAndStartFromBasicToolStripMenuItem";
            buildAndStartFromBasicToolStripMenuItem.Size = new Size(210, 22);
            buildAndStartFromBasicToolStripMenuItem.Text = "Build and Start from Basic";
            buildAndStartFromBasicToolStripMenuItem.Click += buildAndStartFromBasicToolStripMenuItem_Click;
            // 
            // toolStripSeparator5
            // 
            toolStripSeparator5.Name = "toolStripSeparator5";
            toolStripSeparator5.Size = new Size(207, 6);
            // 
            // runToolStripMenuItem_RUN
            // 
            runToolStripMenuItem_RUN.Name = "runToolStripMenuItem_RUN";
            runToolStripMenuItem_RUN.ShortcutKeys = Keys.F5;
            runToolStripMenuItem_RUN.Size = new Size(210, 22);
            runToolStripMenuItem_RUN.Text = "Run";
            runToolStripMenuItem_RUN.Click += runToolStripMenuItem_Click;
            // 
            // stopToolStripMenuItem_STOP
            // 
            stopToolStripMenuItem_STOP.Name = "stopToolStripMenuItem_STOP";
            stopToolStripMenuItem_STOP.ShortcutKeys = Keys.F6;
            stopToolStripMenuItem_STOP.Size = new Size(210, 22);
            stopToolStripMenuItem_STOP.Text = "Stop";
            stopToolStripMenuItem_STOP.Click += stopToolStripMenuItem_Click;
            // 
            // toolStripSeparator12
            // 
            toolStripSeparator12.Name = "toolStripSeparator12";
            toolStripSeparator12.Size = new Size(207, 6);
            // 
            // stepToolStripMenuItem_STEP
            // 
            stepToolStripMenuItem_STEP.Name = "stepToolStripMenuItem_STEP";
            stepToolStripMenuItem_STEP.ShortcutKeys = Keys.F11;
            stepToolStripMenuItem_STEP.Size = new Size(210, 22);
            stepToolStripMenuItem_STEP.Text = "Step";
            stepToolStripMenuItem_STEP.Click += stepToolStripMenuItem_Click;
            // 
            // stepIntoToolStripMenuItem_STEP_INTO
            // 
            stepIntoToolStripMenuItem_STEP_INTO.Name = "stepIntoToolStripMenuItem_STEP_INTO";
            stepIntoToolStripMenuItem_STEP_INTO.ShortcutKeys = Keys.F10;
            stepIntoToolStripMenuItem_STEP_INTO.Size = new Size(210, 22);
            stepIntoToolStripMenuItem_STEP_INTO.Text = "Step Over";
            stepIntoToolStripMenuItem_STEP_INTO.Click += stepIntoToolStripMenuItem_Click;
            // 
            // stepOutToolStripMenuItem
            // 
            stepOutToolStripMenuItem.Name = "stepOutToolStripMenuItem";
            stepOutToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.F10;
            stepOutToolStripMenuItem.Size = new Size(210, 22);
            stepOutToolStripMenuItem.Text = "Step Out";
            stepOutToolStripMenuItem.Click += stepOutToolStripMenuItem_Click;
            // 
            // skipInstructionToolStripMenuItem
            // 
            skipInstructionToolStripMenuItem.Name = "skipInstructionToolStripMenuItem";
            skipInstructionToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.F11;
            skipInstructionToolStripMenuItem.Size = new Size(210, 22);
            skipInstructionToolStripMenuItem.Text = "Skip Instruction";
            skipInstructionToolStripMenuItem.Click += skipInstructionToolStripMenuItem_Click;
            // 
            // toolStripSeparator6
            // 
            toolStripSeparator6.Name = "toolStripSeparator6";
            toolStripSeparator6.Size = new Size(207, 6);
            // 
            // showCPUStatsToolStripMenuItem
            // 
            showCPUStatsToolStripMenuItem.Name = "showCPUStatsToolStripMenuItem";
            showCPUStatsToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.T;
            showCPUStatsToolStripMenuItem.Size = new Size(210, 22);
            showCPUStatsToolStripMenuItem.Text = "Show CPU stats";
            showCPUStatsToolStripMenuItem.Click += showCPUStatsToolStripMenuItem_Click;
            // 
            // resetTstatsToolStripMenuItem
            // 
            resetTstatsToolStripMenuItem.Name = "resetTstatsToolStripMenuItem";
            resetTstatsToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.R;
            resetTstatsToolStripMenuItem.Size = new Size(210, 22);
            resetTstatsToolStripMenuItem.Text = "Reset T-stats";
            resetTstatsToolStripMenuItem.Click += resetTstatsToolStripMenuItem_Click;
            // 
            // showInHexToolStripMenuItem
            // 
            showInHexToolStripMenuItem.Name = "showInHexToolStripMenuItem";
            showInHexToolStripMenuItem.Size = new Size(210, 22);
            showInHexToolStripMenuItem.Text = "Show in Hex";
            showInHexToolStripMenuItem.Click += showInHexToolStripMenuItem_Click;
            // 
            // toolStripSeparator7
            // 
            toolStripSeparator7.Name = "toolStripSeparator7";
            toolStripSeparator7.Size = new Size(207, 6);
            // 
            // checkEsxDOSAPIToolStripMenuItem
            // 
            checkEsxDOSAPIToolStripMenuItem.Name = "checkEsxDOSAPIToolStripMenuItem";
            checkEsxDOSAPIToolStripMenuItem.Size = new Size(210, 22);
            checkEsxDOSAPIToolStripMenuItem.Text = "Check EsxDOS API";
            checkEsxDOSAPIToolStripMenuItem.Click += checkEsxDOSAPIToolStripMenuItem_Click;
            // 
            // startWithResetToolStripMenuItem
            // 
            startWithResetToolStripMenuItem.Name = "startWithResetToolStripMenuItem";
            startWithResetToolStripMenuItem.Size = new Size(210, 22);
            startWithResetToolStripMenuItem.Text = "Machine AutoReset";
            startWithResetToolStripMenuItem.Click += startWithResetToolStripMenuItem_Click;
            // 
            // toolStripSeparator15
            // 
            toolStripSeparator15.Name = "toolStripSeparator15";
            toolStripSeparator15.Size = new Size(207, 6);
            toolStripSeparator15.Visible = false;
            // 
            // visibleAllVideoChangesToolStripMenuItem
            // 
            visibleAllVideoChangesToolStripMenuItem.Name = "visibleAllVideoChangesToolStripMenuItem";
            visibleAllVideoChangesToolStripMenuItem.Size = new Size(210, 22);
            visibleAllVideoChangesToolStripMenuItem.Text = "Visible all video changes";
            visibleAllVideoChangesToolStripMenuItem.Visible = false;
            // 
            // visibleBeamPositionToolStripMenuItem
            // 
            visibleBeamPositionToolStripMenuItem.Name = "visibleBeamPositionToolStripMenuItem";
            visibleBeamPositionToolStripMenuItem.Size = new Size(210, 22);
            visibleBeamPositionToolStripMenuItem.Text = "Visible Beam position";
            visibleBeamPositionToolStripMenuItem.Visible = false;
            // 
            // testToolStripMenuItem
            // 
            testToolStripMenuItem.Name = "testToolStripMenuItem";
            testToolStripMenuItem.Size = new Size(210, 22);
            testToolStripMenuItem.Text = "test";
            testToolStripMenuItem.Visible = false;
            // 
            // toolStripTextBox1
            // 
            toolStripTextBox1.BackColor = SystemColors.Control;
            toolStripTextBox1.Name = "toolStripTextBox1";
            toolStripTextBox1.Size = new Size(16, 23);
            // 
            // toolStripTextBox_openedfile
            // 
            toolStripTextBox_openedfile.BorderStyle = BorderStyle.None;
            toolStripTextBox_openedfile.Name = "toolStripTextBox_openedfile";
            toolStripTextBox_openedfile.ReadOnly = true;
            toolStripTextBox_openedfile.Size = new Size(150, 23);
            // 
            // MenuStrip_Labels
            // 
            MenuStrip_Labels.Items.AddRange(new ToolStripItem[] { sortByValueToolStripMenuItem, sortByValueToolStripMenuItem1 });
            MenuStrip_Labels.Name = "MenuStrip_Labels";
            MenuStrip_Labels.Size = new Size(147, 48);
            // 
            // sortByValueToolStripMenuItem
            // 
            sortByValueToolStripMenuItem.Checked = true;
            sortByValueToolStripMenuItem.CheckState = CheckState.Checked;
            sortByValueToolStripMenuItem.Name = "sortByValueToolStripMenuItem";
            sortByValueToolStripMenuItem.Size = new Size(146, 22);
            sortByValueToolStripMenuItem.Text = "Sort by Name";
            sortByValueToolStripMenuItem.Click += sortByValueToolStripMenuItem_Click;
            // 
            // sortByValueToolStripMenuItem1
            // 
            sortByValueToolStripMenuItem1.Name = "sortByValueToolStripMenuItem1";
            sortByValueToolStripMenuItem1.Size = new Size(146, 22);
            sortByValueToolStripMenuItem1.Text = "Sort by Value";
            sortByValueToolStripMenuItem1.Click += sortByValueToolStripMenuItem1_Click;
            // 
            // Menu_Project
            // 
            Menu_Project.Items.AddRange(new ToolStripItem[] { aSMFileToolStripMenuItem, importModulebinScrToolStripMenuItem, renameFileToolStripMenuItem, deleteFileToolStripMenuItem, toolStripSeparator9, refreshFilesToolStripMenuItem });
            Menu_Project.Name = "Menu_Project";
            Menu_Project.Size = new Size(224, 120);
            // 
            // aSMFileToolStripMenuItem
            // 
            aSMFileToolStripMenuItem.Name = "aSMFileToolStripMenuItem";
            aSMFileToolStripMenuItem.Size = new Size(223, 22);
            aSMFileToolStripMenuItem.Text = "Create new ASM file";
            aSMFileToolStripMenuItem.Click += aSMFileToolStripMenuItem_Click;
            // 
            // importModulebinScrToolStripMenuItem
            // 
            importModulebinScrToolStripMenuItem.Name = "importModulebinScrToolStripMenuItem";
            importModulebinScrToolStripMenuItem.Size = new Size(223, 22);
            importModulebinScrToolStripMenuItem.Text = "Import (asm, bin, scr, png...)";
            importModulebinScrToolStripMenuItem.Click += importModulebinScrToolStripMenuItem_Click;
            // 
            // renameFileToolStripMenuItem
            // 
            renameFileToolStripMenuItem.Name = "renameFileToolStripMenuItem";
            renameFileToolStripMenuItem.Size = new Size(223, 22);
            renameFileToolStripMenuItem.Text = "Rename file";
            renameFileToolStripMenuItem.Click += renameFileToolStripMenuItem_Click;
            // 
            // deleteFileToolStripMenuItem
            // 
            deleteFileToolStripMenuItem.Name = "deleteFileToolStripMenuItem";
            deleteFileToolStripMenuItem.Size = new Size(223, 22);
            deleteFileToolStripMenuItem.Text = "Delete file";
            deleteFileToolStripMenuItem.Click += deleteFileToolStripMenuItem_Click;
            // 
            // toolStripSeparator9
            // 
            toolStripSeparator9.Name = "toolStripSeparator9";
            toolStripSeparator9.Size = new Size(220, 6);
            // 
            // refreshFilesToolStripMenuItem
            // 
            refreshFilesToolStripMenuItem.Name = "refreshFilesToolStripMenuItem";
            refreshFilesToolStripMenuItem.Size = new Size(223, 22);
            refreshFilesToolStripMenuItem.Text = "Refresh files";
            refreshFilesToolStripMenuItem.Click += refreshFilesToolStripMenuItem_Click;
            // 
            // timer1
            // 
            timer1.Enabled = true;
            timer1.Interval = 250;
            timer1.Tick += timer1_Tick;
            // 
            // splitContainer2
            // 
            splitContainer2.Dock = DockStyle.Fill;
            splitContainer2.Location = new Point(0, 27);
            splitContainer2.MinimumSize = new Size(0, 100);
            splitContainer2.Name = "splitContainer2";
            splitContainer2.Panel1.Controls.Add(splitContainer3);
            splitContainer2.Panel1MinSize = 215;
            splitContainer2.Panel2.Controls.Add(splitContainer1);
            splitContainer2.Size = new Size(1008, 511);
            splitContainer2.SplitterDistance = 230;
            splitContainer2.TabIndex = 5;
            splitContainer2.TabStop = false;
            // 
            // splitContainer3
            // 
            splitContainer3.Dock = DockStyle.Fill;
            splitContainer3.Location = new Point(0, 0);
            splitContainer3.Name = "splitContainer3";
            splitContainer3.Orientation = Orientation.Horizontal;
            splitContainer3.Panel1.Controls.Add(panel3);
            splitContainer3.Panel1MinSize = 100;
            splitContainer3.Panel2.Controls.Add(tabControl1);
            splitContainer3.Size = new Size(230, 511);
            splitContainer3.SplitterDistance = 196;
            splitContainer3.TabIndex = 5;
            splitContainer3.TabStop = false;
            // 
            // panel3
            // 
            panel3.Controls.Add(treeView1);
            panel3.Dock = DockStyle.Fill;
            panel3.Location = new Point(0, 0);
            panel3.Name = "panel3";
            panel3.Size = new Size(230, 196);
            panel3.TabIndex = 7;
            // 
            // treeView1
            // 
            treeView1.ContextMenuStrip = Menu_Project;
            treeView1.Dock = DockStyle.Fill;
            treeView1.ItemHeight = 16;
            treeView1.Location = new Point(0, 0);
            treeView1.Name = "treeView1";
            treeView1.Size = new Size(230, 196);
            treeView1.TabIndex = 2;
            treeView1.TabStop = false;
            treeView1.AfterSelect += treeView1_AfterSelect;
            // 
            // tabControl1
            // 
            tabControl1.Controls.Add(tabPage3);
            tabControl1.Controls.Add(tabPage2);
            tabControl1.Controls.Add(tabPage1);
            tabControl1.Dock = DockStyle.Fill;
            tabControl1.Location = new Point(0, 0);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new Size(230, 311);
            tabControl1.TabIndex = 6;
            // 
            // tabPage3
            // 
            tabPage3.Controls.Add(RegionlistBox);
            tabPage3.Location = new Point(4, 22);
            tabPage3.Name = "tabPage3";
            tabPage3.Padding = new Padding(3);
            tabPage3.Size = new Size(222, 285);
            tabPage3.TabIndex = 2;
            tabPage3.Text = "Regions";
            tabPage3.UseVisualStyleBackColor = true;
            // 
            // RegionlistBox
            // 
            RegionlistBox.Dock = DockStyle.Fill;
            RegionlistBox.FormattingEnabled = true;
            RegionlistBox.ItemHeight = 13;
            RegionlistBox.Location = new Point(3, 3);
            RegionlistBox.Name = "RegionlistBox";
            RegionlistBox.Size = new Size(216, 279);
            RegionlistBox.TabIndex = 0;
            // 
            // tabPage2
            // 
            tabPage2.Controls.Add(checkBox_AllASM);
            tabPage2.Controls.Add(button_ReplaceAll);
            tabPage2.Controls.Add(checkBox_InclComments);
            tabPage2.Controls.Add(checkBox_MatchCase);
            tabPage2.Controls.Add(label3);
            tabPage2.Controls.Add(Replacebutton2);
            tabPage2.Controls.Add(Replacebutton1);
            tabPage2.Controls.Add(SearchStatuslabel);
            tabPage2.Controls.Add(label1);
            tabPage2.Controls.Add(SearchButton);
            tabPage2.Controls.Add(textBoxReplace);
            tabPage2.Controls.Add(textBox_Search);
            tabPage2.Location = new Point(4, 24);
            tabPage2.Name = "tabPage2";
            tabPage2.Padding = new Padding(3);
            tabPage2.Size = new Size(222, 283);
            tabPage2.TabIndex = 1;
            tabPage2.Text = "Search / Replace";
            tabPage2.UseVisualStyleBackColor = true;
            // 
            // checkBox_AllASM
            // 
            checkBox_AllASM.AutoSize = true;
            checkBox_AllASM.Location = new Point(80, 105);
            checkBox_AllASM.Name = "checkBox_AllASM";
            checkBox_AllASM.Size = new Size(122, 17);
            checkBox_AllASM.TabIndex = 10;
            checkBox_AllASM.Text = "Include All ASM files";
            checkBox_AllASM.UseVisualStyleBackColor = true;
            // 
            // button_ReplaceAll
            // 
            button_ReplaceAll.Location = new Point(6, 227);
            button_ReplaceAll.Name = "button_ReplaceAll";
            button_ReplaceAll.Size = new Size(124, 23);
            button_ReplaceAll.TabIndex = 9;
            button_ReplaceAll.Text = "Replace All";
            button_ReplaceAll.UseVisualStyleBackColor = true;
            button_ReplaceAll.Click += button_ReplaceAll_Click;
            // 
            // checkBox_InclComments
            // 
            checkBox_InclComments.AutoSize = true;
            checkBox_InclComments.Location = new Point(80, 83);
            checkBox_InclComments.Name = "checkBox_InclComments";
            checkBox_InclComments.Size = new Size(112, 17);
            checkBox_InclComments.TabIndex = 8;
            checkBox_InclComments.Text = "Include comments";
            checkBox_InclComments.UseVisualStyleBackColor = true;
            // 
            // checkBox_MatchCase
            // 
            checkBox_MatchCase.AutoSize = true;
            checkBox_MatchCase.Location = new Point(80, 61);
            checkBox_MatchCase.Name = "checkBox_MatchCase";
            checkBox_MatchCase.Size = new Size(82, 17);
            checkBox_MatchCase.TabIndex = 6;
            checkBox_MatchCase.Text = "Match case";
            checkBox_MatchCase.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(8, 125);
            label3.Name = "label3";
            label3.Size = new Size(50, 13);
            label3.TabIndex = 7;
            label3.Text = "Replace:";
            // 
            // Replacebutton2
            // 
            Replacebutton2.Enabled = false;
            Replacebutton2.Location = new Point(6, 198);
            Replacebutton2.Name = "Replacebutton2";
            Replacebutton2.Size = new Size(124, 23);
            Replacebutton2.TabIndex = 6;
            Replacebutton2.Text = "Replace, search next";
            Replacebutton2.UseVisualStyleBackColor = true;
            Replacebutton2.Click += Replacebutton2_Click;
            // 
            // Replacebutton1
            // 
            Replacebutton1.Enabled = false;
            Replacebutton1.Location = new Point(6, 171);
            Replacebutton1.Name = "Replacebutton1";
            Replacebutton1.Size = new Size(124, 23);
            Replacebutton1.TabIndex = 5;
            Replacebutton1.Text = "Replace";
            Replacebutton1.UseVisualStyleBackColor = true;
            Replacebutton1.Click += Replacebutton1_Click;
            // 
            // SearchStatuslabel
            // 
            SearchStatuslabel.AutoSize = true;
            SearchStatuslabel.Location = new Point(16, 273);
            SearchStatuslabel.Name = "SearchStatuslabel";
            SearchStatuslabel.Size = new Size(10, 13);
            SearchStatuslabel.TabIndex = 4;
            SearchStatuslabel.Text = "-";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(10, 13);
            label1.Name = "label1";
            label1.Size = new Size(44, 13);
            label1.TabIndex = 3;
            label1.Text = "Search:";
            // 
            // SearchButton
            // 
            SearchButton.Location = new Point(6, 57);
            SearchButton.Name = "SearchButton";
            SearchButton.Size = new Size(64, 23);
            SearchButton.TabIndex = 2;
            SearchButton.Text = "Search";
            SearchButton.UseVisualStyleBackColor = true;
            SearchButton.Click += SearchButton_Click;
            // 
            // textBoxReplace
            // 
            textBoxReplace.Location = new Point(6, 145);
            textBoxReplace.Name = "textBoxReplace";
            textBoxReplace.Size = new Size(194, 20);
            textBoxReplace.TabIndex = 1;
            // 
            // textBox_Search
            // 
            textBox_Search.Location = new Point(6, 31);
            textBox_Search.Name = "textBox_Search";
            textBox_Search.Size = new Size(194, 20);
            textBox_Search.TabIndex = 0;
            textBox_Search.TextChanged += textBox_Search_TextChanged;
            // 
            // tabPage1
            // 
            tabPage1.Controls.Add(LabelListBox);
            tabPage1.Controls.Add(label_LabelsCount);
            tabPage1.Controls.Add(panel6);
            tabPage1.Location = new Point(4, 24);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new Padding(3);
            tabPage1.Size = new Size(222, 283);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "Labels";
            tabPage1.UseVisualStyleBackColor = true;
            // 
            // LabelListBox
            // 
            LabelListBox.ContextMenuStrip = MenuStrip_Labels;
            LabelListBox.Dock = DockStyle.Fill;
            LabelListBox.FormattingEnabled = true;
            LabelListBox.ItemHeight = 13;
            LabelListBox.Location = new Point(3, 80);
            LabelListBox.Name = "LabelListBox";
            LabelListBox.Size = new Size(216, 185);
            LabelListBox.TabIndex = 5;
            // 
            // label_LabelsCount
            // 
            label_LabelsCount.Dock = DockStyle.Bottom;
            label_LabelsCount.Location = new Point(3, 265);
            label_LabelsCount.Name = "label_LabelsCount";
            label_LabelsCount.Size = new Size(216, 15);
            label_LabelsCount.TabIndex = 9;
            label_LabelsCount.Text = "Labels:";
            label_LabelsCount.TextAlign = ContentAlignment.BottomLeft;
            // 
            // panel6
            // 
            panel6.Controls.Add(checkBox_sHex);
            panel6.Controls.Add(label4);
            panel6.Controls.Add(comboBox_Module_filter);
            panel6.Controls.Add(label2);
            panel6.Controls.Add(textBox_filter);
            panel6.Controls.Add(checkBox_LocalOnly);
            panel6.Dock = DockStyle.Top;
            panel6.Location = new Point(3, 3);
            panel6.Name = "panel6";
            panel6.Size = new Size(216, 77);
            panel6.TabIndex = 8;
            // 
            // checkBox_sHex
            // 
            checkBox_sHex.AutoSize = true;
            checkBox_sHex.Location = new Point(111, 4);
            checkBox_sHex.Name = "checkBox_sHex";
            checkBox_sHex.Size = new Size(86, 17);
            checkBox_sHex.TabIndex = 13;
            checkBox_sHex.Text = "Show in Hex";
            checkBox_sHex.UseVisualStyleBackColor = true;
            checkBox_sHex.CheckedChanged += checkBox_sHex_CheckedChanged;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(5, 53);
            label4.Name = "label4";
            label4.Size = new Size(45, 13);
            label4.TabIndex = 12;
            label4.Text = "Module:";
            // 
            // comboBox_Module_filter
            // 
            comboBox_Module_filter.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox_Module_filter.FormattingEnabled = true;
            comboBox_Module_filter.Location = new Point(56, 50);
            comboBox_Module_filter.Name = "comboBox_Module_filter";
            comboBox_Module_filter.Size = new Size(134, 21);
            comboBox_Module_filter.TabIndex = 11;
            comboBox_Module_filter.SelectedIndexChanged += comboBox_Module_filter_SelectedIndexChanged;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(5, 27);
            label2.Name = "label2";
            label2.Size = new Size(32, 13);
            label2.TabIndex = 10;
            label2.Text = "Filter:";
            // 
            // textBox_filter
            // 
            textBox_filter.Location = new Point(56, 24);
            textBox_filter.Name = "textBox_filter";
            textBox_filter.Size = new Size(134, 20);
            textBox_filter.TabIndex = 9;
            textBox_filter.TextChanged += textBox_filter_TextChanged;
            // 
            // checkBox_LocalOnly
            // 
            checkBox_LocalOnly.AutoSize = true;
            checkBox_LocalOnly.Checked = true;
            checkBox_LocalOnly.CheckState = CheckState.Checked;
            checkBox_LocalOnly.Location = new Point(8, 4);
            checkBox_LocalOnly.Name = "checkBox_LocalOnly";
            checkBox_LocalOnly.Size = new Size(96, 17);
            checkBox_LocalOnly.TabIndex = 8;
            checkBox_LocalOnly.Text = "Show all labels";
            checkBox_LocalOnly.UseVisualStyleBackColor = true;
            checkBox_LocalOnly.CheckedChanged += checkBox_LocalOnly_CheckedChanged;
            // 
            // splitContainer1
            // 
            splitContainer1.Dock = DockStyle.Fill;
            splitContainer1.Location = new Point(0, 0);
            splitContainer1.Name = "splitContainer1";
            splitContainer1.Orientation = Orientation.Horizontal;
            splitContainer1.Panel1.ContextMenuStrip = Menu_RichTextBox;
            splitContainer1.Panel1.Controls.Add(pictureBox_ImgPreview);
            splitContainer1.Panel1.Controls.Add(pictureBox_Info);
            splitContainer1.Panel1.Controls.Add(vScrollBar_text);
            splitContainer1.Panel1.Controls.Add(hScrollBar_text);
            splitContainer1.Panel1.Controls.Add(panel_AsmHelper);
            splitContainer1.Panel1.Controls.Add(pictureBox_text);
            splitContainer1.Panel1.Controls.Add(pictureBox_SourcePrev);
            splitContainer1.Panel2.Controls.Add(panel);
            splitContainer1.Size = new Size(774, 511);
            splitContainer1.SplitterDistance = 377;
            splitContainer1.TabIndex = 4;
            // 
            // pictureBox_ImgPreview
            // 
            pictureBox_ImgPreview.BackColor = Color.Black;
            pictureBox_ImgPreview.BorderStyle = BorderStyle.FixedSingle;
            pictureBox_ImgPreview.Location = new Point(14, 13);
            pictureBox_ImgPreview.Name = "pictureBox_ImgPreview";
            pictureBox_ImgPreview.Size = new Size(100, 100);
            pictureBox_ImgPreview.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox_ImgPreview.TabIndex = 6;
            pictureBox_ImgPreview.TabStop = false;
            pictureBox_ImgPreview.Visible = false;
            // 
            // pictureBox_Info
            // 
            pictureBox_Info.Image = (Image)Resource1.r01;
            pictureBox_Info.Location = new Point(448, 31);
            pictureBox_Info.Name = "pictureBox_Info";
            pictureBox_Info.Size = new Size(136, 40);
            pictureBox_Info.TabIndex = 5;
            pictureBox_Info.TabStop = false;
            pictureBox_Info.Visible = false;
            // 
            // vScrollBar_text
            // 
            vScrollBar_text.Dock = DockStyle.Right;
            vScrollBar_text.LargeChange = 80;
            vScrollBar_text.Location = new Point(710, 0);
            vScrollBar_text.Name = "vScrollBar_text";
            vScrollBar_text.Size = new Size(16, 377);
            vScrollBar_text.SmallChange = 16;
            vScrollBar_text.TabIndex = 4;
            // 
            // hScrollBar_text
            // 
            hScrollBar_text.Dock = DockStyle.Bottom;
            hScrollBar_text.Name = "hScrollBar_text";
            hScrollBar_text.Size = new Size(710, 16);
            hScrollBar_text.SmallChange = 8;
            hScrollBar_text.TabIndex = 8;
            // 
            // panel_AsmHelper
            // 
            panel_AsmHelper.BackColor = SystemColors.HotTrack;
            panel_AsmHelper.Controls.Add(label_autoLabel);
            panel_AsmHelper.Controls.Add(listBox_navesti2);
            panel_AsmHelper.Location = new Point(434, 107);
            panel_AsmHelper.Name = "panel_AsmHelper";
            panel_AsmHelper.Size = new Size(150, 196);
            panel_AsmHelper.TabIndex = 1;
            panel_AsmHelper.Visible = false;
            // 
            // label_autoLabel
            // 
            label_autoLabel.AutoSize = true;
            label_autoLabel.ForeColor = SystemColors.ControlLightLight;
            label_autoLabel.Location = new Point(5, 4);
            label_autoLabel.Name = "label_autoLabel";
            label_autoLabel.Size = new Size(35, 13);
            label_autoLabel.TabIndex = 1;
            label_autoLabel.Text = "label2";
            // 
            // listBox_navesti2
            // 
            listBox_navesti2.BackColor = SystemColors.ButtonFace;
            listBox_navesti2.BorderStyle = BorderStyle.None;
            listBox_navesti2.FormattingEnabled = true;
            listBox_navesti2.ItemHeight = 13;
            listBox_navesti2.Location = new Point(4, 22);
            listBox_navesti2.Name = "listBox_navesti2";
            listBox_navesti2.Size = new Size(141, 169);
            listBox_navesti2.TabIndex = 0;
            // 
            // pictureBox_text
            // 
            pictureBox_text.Dock = DockStyle.Fill;
            pictureBox_text.Location = new Point(0, 0);
            pictureBox_text.Name = "pictureBox_text";
            pictureBox_text.Size = new Size(726, 377);
            pictureBox_text.TabIndex = 5;
            pictureBox_text.TabStop = false;
            // 
            // pictureBox_SourcePrev
            // 
            pictureBox_SourcePrev.Dock = DockStyle.Right;
            pictureBox_SourcePrev.Location = new Point(726, 0);
            pictureBox_SourcePrev.Name = "pictureBox_SourcePrev";
            pictureBox_SourcePrev.Size = new Size(48, 377);
            pictureBox_SourcePrev.TabIndex = 7;
            pictureBox_SourcePrev.TabStop = false;
            // 
            // panel
            // 
            panel.Controls.Add(panel2);
            panel.Controls.Add(Error_listView);
            panel.Dock = DockStyle.Fill;
            panel.Location = new Point(0, 0);
            panel.Name = "panel";
            panel.Size = new Size(774, 130);
            panel.TabIndex = 5;
            // 
            // panel2
            // 
            panel2.Controls.Add(groupBox_Debugger);
            panel2.Controls.Add(button_Start);
            panel2.Controls.Add(button_Build);
            panel2.Dock = DockStyle.Bottom;
            panel2.Location = new Point(0, 76);
            panel2.Name = "panel2";
            panel2.Size = new Size(774, 54);
            panel2.TabIndex = 1;
            // 
            // groupBox_Debugger
            // 
            groupBox_Debugger.Controls.Add(button_StepOut);
            groupBox_Debugger.Controls.Add(button_Skip);
            groupBox_Debugger.Controls.Add(buttonStop);
            groupBox_Debugger.Controls.Add(buttonRun);
            groupBox_Debugger.Controls.Add(button_ShowPC);
            groupBox_Debugger.Controls.Add(button_StepInto);
            groupBox_Debugger.Controls.Add(button_step);
            groupBox_Debugger.Location = new Point(126, 5);
            groupBox_Debugger.Name = "groupBox_Debugger";
            groupBox_Debugger.Size = new Size(524, 43);
            groupBox_Debugger.TabIndex = 8;
            groupBox_Debugger.TabStop = false;
            groupBox_Debugger.Text = "Debugger";
            // 
            // button_StepOut
            // 
            button_StepOut.Location = new Point(272, 14);
            button_StepOut.Name = "button_StepOut";
            button_StepOut.Size = new Size(75, 23);
            button_StepOut.TabIndex = 13;
            button_StepOut.Text = "Step Out";
            button_StepOut.UseVisualStyleBackColor = true;
            button_StepOut.Click += button_StepOut_Click;
            // 
            // button_Skip
            // 
            button_Skip.Location = new Point(353, 14);
            button_Skip.Name = "button_Skip";
            button_Skip.Size = new Size(58, 23);
            button_Skip.TabIndex = 12;
            button_Skip.Text = "Skip";
            button_Skip.UseVisualStyleBackColor = true;
            button_Skip.Click += button_Skip_Click;
            // 
            // buttonStop
            // 
            buttonStop.Location = new Point(66, 14);
            buttonStop.Name = "buttonStop";
            buttonStop.Size = new Size(54, 23);
            buttonStop.TabIndex = 11;
            buttonStop.Text = "Stop";
            buttonStop.UseVisualStyleBackColor = true;
            buttonStop.Click += buttonStop_Click;
            // 
            // buttonRun
            // 
            buttonRun.Location = new Point(6, 14);
            buttonRun.Name = "buttonRun";
            buttonRun.Size = new Size(54, 23);
            buttonRun.TabIndex = 10;
            buttonRun.Text = "Run";
            buttonRun.UseVisualStyleBackColor = true;
            buttonRun.Click += buttonRun_Click;
            // 
            // button_ShowPC
            // 
            button_ShowPC.Location = new Point(417, 14);
            button_ShowPC.Name = "button_ShowPC";
            button_ShowPC.Size = new Size(99, 23);
            button_ShowPC.TabIndex = 4;
            button_ShowPC.Text = "Find debug line";
            button_ShowPC.UseVisualStyleBackColor = true;
            button_ShowPC.Click += button_ShowPC_Click;
            // 
            // button_StepInto
            // 
            button_StepInto.Location = new Point(190, 14);
            button_StepInto.Name = "button_StepInto";
            button_StepInto.Size = new Size(76, 23);
            button_StepInto.TabIndex = 7;
            button_StepInto.Text = "Step Over";
            button_StepInto.UseVisualStyleBackColor = true;
            button_StepInto.Click += button_StepInto_Click;
            // 
            // button_step
            // 
            button_step.Location = new Point(126, 14);
            button_step.Name = "button_step";
            button_step.Size = new Size(58, 23);
            button_step.TabIndex = 6;
            button_step.Text = "Step";
            button_step.UseVisualStyleBackColor = true;
            button_step.Click += button_step_Click;
            // 
            // button_Start
            // 
            button_Start.Location = new Point(66, 19);
            button_Start.Name = "button_Start";
            button_Start.Size = new Size(54, 23);
            button_Start.TabIndex = 1;
            button_Start.Text = "Start";
            button_Start.UseVisualStyleBackColor = true;
            button_Start.Click += button_Run_Click;
            // 
            // button_Build
            // 
            button_Build.Location = new Point(6, 19);
            button_Build.Name = "button_Build";
            button_Build.Size = new Size(54, 23);
            button_Build.TabIndex = 0;
            button_Build.TabStop = false;
            button_Build.Text = "Build";
            button_Build.UseVisualStyleBackColor = true;
            button_Build.Click += button_ReCompile_Click;
            // 
            // Error_listView
            // 
            Error_listView.Columns.AddRange(new ColumnHeader[] { columnHeader1, columnHeader2, columnHeader3, columnHeader4 });
            Error_listView.Dock = DockStyle.Fill;
            Error_listView.FullRowSelect = true;
            Error_listView.Location = new Point(0, 0);
            Error_listView.MinimumSize = new Size(4, 50);
            Error_listView.Name = "Error_listView";
            Error_listView.Size = new Size(774, 130);
            Error_listView.TabIndex = 2;
            Error_listView.UseCompatibleStateImageBehavior = false;
            Error_listView.View = View.Details;
            // 
            // columnHeader1
            // 
            columnHeader1.Text = "ID";
            columnHeader1.Width = 29;
            // 
            // columnHeader2
            // 
            columnHeader2.Text = "Line";
            columnHeader2.Width = 66;
            // 
            // columnHeader3
            // 
            columnHeader3.Text = "Message";
            columnHeader3.Width = 323;
            // 
            // columnHeader4
            // 
            columnHeader4.Text = "Module";
            columnHeader4.Width = 93;
            // 
            // toolStripSeparator16
            // 
            toolStripSeparator16.Name = "toolStripSeparator16";
            toolStripSeparator16.Size = new Size(247, 6);
            // 
            // clearAllLabelsToolStripMenuItem
            // 
            clearAllLabelsToolStripMenuItem.Name = "clearAllLabelsToolStripMenuItem";
            clearAllLabelsToolStripMenuItem.Size = new Size(250, 22);
            clearAllLabelsToolStripMenuItem.Text = "Clear all labels";
            clearAllLabelsToolStripMenuItem.Click += clearAllLabelsToolStripMenuItem_Click;
            // 
            // AssemblerEditor
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1008, 563);
            Controls.Add(splitContainer2);
            Controls.Add(statusStrip1);
            Controls.Add(menu_AsmEditor);
            Font = new Font("Microsoft Sans Serif", 8.25F);
            MainMenuStrip = menu_AsmEditor;
            MinimumSize = new Size(890, 300);
            Name = "AssemblerEditor";
            Text = "AssemblerEditor";
            Load += LnxAssemblerEditor_Load;
            Menu_RichTextBox.ResumeLayout(false);
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            menu_AsmEditor.ResumeLayout(false);
            menu_AsmEditor.PerformLayout();
            MenuStrip_Labels.ResumeLayout(false);
            Menu_Project.ResumeLayout(false);
            splitContainer2.Panel1.ResumeLayout(false);
            splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainer2).EndInit();
            splitContainer2.ResumeLayout(false);
            splitContainer3.Panel1.ResumeLayout(false);
            splitContainer3.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainer3).EndInit();
            splitContainer3.ResumeLayout(false);
            panel3.ResumeLayout(false);
            tabControl1.ResumeLayout(false);
            tabPage3.ResumeLayout(false);
            tabPage2.ResumeLayout(false);
            tabPage2.PerformLayout();
            tabPage1.ResumeLayout(false);
            panel6.ResumeLayout(false);
            panel6.PerformLayout();
            splitContainer1.Panel1.ResumeLayout(false);
            splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainer1).EndInit();
            splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pictureBox_ImgPreview).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox_Info).EndInit();
            panel_AsmHelper.ResumeLayout(false);
            panel_AsmHelper.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox_text).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox_SourcePrev).EndInit();
            panel.ResumeLayout(false);
            panel2.ResumeLayout(false);
            groupBox_Debugger.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
