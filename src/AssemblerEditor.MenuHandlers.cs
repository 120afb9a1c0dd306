using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using LordeNo.Properties;

namespace LordeNo
{
    public partial class AssemblerEditor : Form
    {
        /// <summary>
        /// Countdown in timer ticks (250 ms) until the compiler is started; the compile runs when it reaches 1.
        /// </summary>
        public static int RefreshTimeZa;
        public static bool RefreshCompiler;
        /// <summary>
        /// Set by the compiler when the #region list changed; timer1_Tick then rebuilds RegionlistBox.
        /// </summary>
        public static bool RegionRefresh;
        /// <summary>
        /// Draws the register panel over the text (Debug > Show CPU stats).
        /// </summary>
        public static bool ShowRegisters;

        /// <summary>
        /// Fade counters of the red file name (A) and the status text (B): 255, then -16 per tick.
        /// </summary>
        int RedZvyrazneniA, RedZvyrazneniB;
        string ProjectName = "";
        bool TextChangeCallEnable = true;

        static Copper_monitor CopperMonitor_Window;
        static Sprite_monitor SpriteMonitor_Window;
        static LCU_monitor LCUMonitor_Window;

        /// <summary>
        /// The search, replace or filter box the clipboard popup was opened on.
        /// </summary>
        TextBox ActiveTextBox => textBox_Search.ContextMenuStrip?.SourceControl as TextBox;

        /// <summary>
        /// Check marks of the items whose state lives outside the menu.
        /// </summary>
        void MenuRefresh()
        {
            showCPUStatsToolStripMenuItem.Checked = ShowRegisters;
            showInHexToolStripMenuItem.Checked = ERT != null && ERT.HEX;
            checkEsxDOSAPIToolStripMenuItem.Checked = Z80.EsxCheck;
            startWithResetToolStripMenuItem.Checked = Z80.StartWithReset;
        }

        void LoadSettings()
        {
            MenuRefresh();
            // The source preview thread ends with the window.
            HandleDestroyed += (s, e) => { if (!RecreatingHandle && SourceChecker != null) SourceChecker.Exit = true; };
        }

        public void GoToLabel(string Name)
        {
            int i = LnxCompiler.NavestiVvyhledatIndexBezOhleduNaVykricnik(Name);
            if (i == -1 || LnxCompiler.Labels[i].DefinedInModule.Right(4) == ".slb") return;
            Activate();
            SelectLine(LnxCompiler.Labels[i].Line, LnxCompiler.Labels[i].DefinedInModule, Color.LightSkyBlue);
            ERT.CursorPosition = ERT.GetFirstCharIndexFromLine(LnxCompiler.Labels[i].Line - 1);
            ERT.ClearSelection();
        }

        #region Project tree
        void treeView1_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // A right click selects the node too, so the project popup works on the clicked file.
            treeView1.SelectedNode = e.Node;
            ShowImgPreview(e.Node);
        }

        void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ShowImgPreview(e.Node);
        }

        void ShowImgPreview(TreeNode Node)
        {
            string Ext = Path.GetExtension(Node.Text).ToLower();
            if ((Ext != ".png" && Ext != ".jpg" && Ext != ".gif") || !File.Exists(ResolveFilePath(Node.Text)))
            {
                pictureBox_ImgPreview.Visible = false;
                return;
            }
            try
            {
                Image Old = pictureBox_ImgPreview.Image;
                using (FileStream FS = new FileStream(ResolveFilePath(Node.Text), FileMode.Open, FileAccess.Read))
                    pictureBox_ImgPreview.Image = new Bitmap(Image.FromStream(FS));
                Old?.Dispose();
                pictureBox_ImgPreview.Visible = true;
                pictureBox_ImgPreview.BringToFront();
            }
            catch { pictureBox_ImgPreview.Visible = false; }
        }

        void refreshFilesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ProjectFilesRefresh();
            ModuleSelectByName(LnxCompiler.EditedModule);
        }
        #endregion

        #region Edit / search
        void textFormatToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ERT.StoreNewUndo();
            ERT.Reformat();
            ERT.Refresh();
        }

        void clearAllLabelsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LnxCompiler.Labels = new NavestiDef[0];
            ShowLabels();
        }

        void textBox_Search_TextChanged(object sender, EventArgs e)
        {
            // The selection is no hit of the new text, so replacing waits for the next search.
            Replacebutton1.Enabled = false;
            Replacebutton2.Enabled = false;
            SearchStatuslabel.Text = "";
            LnxCompiler.SearchText = textBox_Search.Text;
            LnxCompiler.SourceChecker_Refresh = true;
        }

        /// <summary>
        /// Replaces every hit in the edited module, with the same rules as Search: match case, hits after
        /// a ';' only with comments included, "\t" in the replace text is a tab.
        /// </summary>
        void button_ReplaceAll_Click(object sender, EventArgs e)
        {
            string Find = textBox_Search.Text;
            if (Find == "") return;
            string Repl = textBoxReplace.Text.Replace("\\t", "\t");
            StringComparison Cmp = checkBox_MatchCase.Checked ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            string T = ERT.Text;
            StringBuilder SB = new StringBuilder();
            int Pos = 0, Hit, Count = 0;
            while ((Hit = T.IndexOf(Find, Pos, Cmp)) != -1)
            {
                SB.Append(T, Pos, Hit - Pos);
                bool InComment = T.LastIndexOf(';', Hit) > T.LastIndexOf('\n', Hit);
                if (InComment && !checkBox_InclComments.Checked)
                    SB.Append(T, Hit, Find.Length);
                else { SB.Append(Repl); Count++; }
                Pos = Hit + Find.Length;
            }
            SearchStatuslabel.Text = Count + " replaced";
            if (Count == 0) return;
            SB.Append(T, Pos, T.Length - Pos);

            ERT.StoreNewUndo();
            int Cursor = ERT.CursorPosition;
            ERT.Text = SB.ToString();
            ERT.CursorPosition = Math.Min(Cursor, ERT.Text.Length);
            ERT.ClearSelection();
            ERT.Refresh();
        }

        void checkBox_sHex_CheckedChanged(object sender, EventArgs e)
        {
            ShowLabels();
        }

        void lastEditedLineToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (LastEditedPos.Count == 0) return;
            LastEditedPosIndex = LastEditedPos.Count - 2;
            GoToEditedPos(LastEditedPos[LastEditedPos.Count - 1]);
        }

        /// <summary>
        /// Each call goes one entry further back in the edit history, from the end again after the oldest.
        /// </summary>
        void previousEditedLinesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (LastEditedPos.Count == 0) return;
            if (LastEditedPosIndex < 0 || LastEditedPosIndex >= LastEditedPos.Count) LastEditedPosIndex = LastEditedPos.Count - 1;
            GoToEditedPos(LastEditedPos[LastEditedPosIndex--]);
        }

        void GoToEditedPos(LastEditedPos_def P)
        {
            if (P.LastEditedModule != LnxCompiler.EditedModule && !EditModule(P.LastEditedModule)) return;
            ERT.CursorPosition = Math.Min(P.LastCursorPosition, ERT.Text.Length);
            ERT.ClearSelection();
            ERT.CursorMiddleFocus();
            PicBox.Focus();
            ERT.Refresh();
        }
        #endregion

        #region Debug
        void buttonRun_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            Z80.Debug_RUN();
        }

        void buttonStop_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            Z80.Debug_STOP();
        }

        void stepOutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.Debug_STEP_OUT();
        }

        /// <summary>
        /// PC moves past the instruction at PC without running it.
        /// </summary>
        void button_Skip_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            Z80.PC = (ushort)EmuLib.Decode(Z80.PC, false).AdresaNasledujiciInstrukce;
            CursorNaAdresu(Z80.PC);
            ERT.Refresh();
        }

        void skipInstructionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            button_Skip_Click(sender, e);
        }

        void showCPUStatsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowRegisters = !ShowRegisters;
            Settings.Default.ShowCpuStats = ShowRegisters;
            MenuRefresh();
            ERT.Refresh();
        }

        void resetTstatsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.Tstates = 0;
            ERT.Refresh();
        }

        void showInHexToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ERT.HEX = !ERT.HEX;
            MenuRefresh();
            ERT.Refresh();
        }

        void checkEsxDOSAPIToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.EsxCheck = !Z80.EsxCheck;
            MenuRefresh();
        }

        void startWithResetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.StartWithReset = !Z80.StartWithReset;
            MenuRefresh();
        }
        #endregion

        #region Tool windows
        void openOutpuFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string Dir = LnxCompiler.ProjectPath + "Output";
            if (LnxCompiler.ProjectPath == "" || !Directory.Exists(Dir))
            {
                MessageBox.Show("Output folder not found - build the project first.", "Open Output Folder", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try { System.Diagnostics.Process.Start(Dir); } catch { }
        }

        void createElementPackageToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // ProjectName holds the project folder's full path; the package is named after the folder.
            using (PackageCreatorForm F = new PackageCreatorForm(LnxCompiler.ProjectPath + "Output", Path.GetFileName(ProjectName.TrimEnd('\\', '/'))))
                F.ShowDialog(this);
        }

        /// <summary>Shows the one window of its kind: a new one when none is open, else the open one comes to the front.</summary>
        static void ShowOnce<T>(ref T Window) where T : Form, new()
        {
            if (Window == null || Window.IsDisposed)
            {
                Window = new T();
                Window.Show();
            }
            else Window.Activate();
        }

        void copperMonitorToolStripMenuItem_Click(object sender, EventArgs e) => ShowOnce(ref CopperMonitor_Window);

        void spriteMonitorToolStripMenuItem_Click(object sender, EventArgs e) => ShowOnce(ref SpriteMonitor_Window);

        void lCURegsToolStripMenuItem_Click(object sender, EventArgs e) => ShowOnce(ref LCUMonitor_Window);

        void z80ProfilerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Profiler_window.ShowWindow();
        }
        #endregion
    }
}
