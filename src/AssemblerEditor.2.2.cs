/*
 * Backs the assembler editor window: it opens, saves and closes project modules, refreshes the
 * project tree, label list, error list and region list from the shared LnxCompiler state, and
 * stores per-image conversion settings in the project's settings.cfg. Most state lives in static
 * LnxCompiler fields, for example EditedModule, EditedCode, ProjectPath, Chyby, Labels and the
 * SourceChecker fields, which background compiler code fills while this form reads them. The state
 * meets the controls in timer1_Tick, which runs on every timer tick: it turns ready flags into
 * control updates, fades status colours and restarts the compiler a few ticks after the text stops
 * changing. Project commands follow one order: stop and disable the compiler, close the current
 * module (which saves it), clear windows, act, then enable the compiler again.
 */
using LordeNo.LnxDialogs;
using LordeNo.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LordeNo
{
    public partial class AssemblerEditor : Form
    {
        /// <summary>
        /// Returns false and leaves everything open when the save fails, so callers such as the
        /// project commands and the form-closing handler can abort. The cursor position is archived
        /// before saving, while EditedModule still names the module being closed; only after a good
        /// save are the file box, editor text and both LnxCompiler fields emptied.
        /// </summary>
        private bool CloseEditedModule()
        {
            // The compiler is stopped first so it no longer works on the module text that is about
            // to be cleared.
            LnxCompiler.CompilerStop();
            if (LnxCompiler.EditedModule != "")
            {
                SaveCursorPositionInArchive(LnxCompiler.EditedModule, Editor.CursorPosition);
                if (!SaveEditedModule())
                    return false;
            }
            toolStripTextBox_openedfile.Text = "";
            if (Editor != null)
            {
                Editor.Text = "";
            }
            LnxCompiler.EditedModule = "";
            LnxCompiler.EditedCode = "";
            return true;
        }

        /// <summary>
        /// Writes the editor text to ProjectPath + EditedModule, for example "C:\Proj\" +
        /// "main.asm". With no module open there is nothing to write and it counts as success. Any
        /// exception from the write is turned into a false result, which callers use to cancel
        /// closing or to show an error box.
        /// </summary>
        private bool SaveEditedModule()
        {
            if (LnxCompiler.EditedModule == "")
                return true;
            try
            {
                System.IO.File.WriteAllText(LnxCompiler.ProjectPath + LnxCompiler.EditedModule, Editor.Text);
                InfoStatus.Text = LnxCompiler.EditedModule + " saved";
                // Setting the fade counter to 255 makes timer1_Tick show the "saved" message in
                // bright red and darken it over the next ticks before it is cleared.
                RedZvyrazneniB = 255;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// StopCompiler is raised before the module is closed. If the save fails, e.Cancel keeps
        /// the form open so no edits are lost. On success the RAM info is disabled, the emulated
        /// CPU is unpaused, the editor is released and the main form is told through
        /// KillAssemblerEditor.
        /// </summary>
        void AssemblerEditor_Closing(System.Object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            LnxCompiler.StopCompiler = true;
            if (CloseEditedModule() == false)
            {
                e.Cancel = true;
            }
            else
            {
                LnxCompiler.RamInfo_Disable();
                if (Editor != null)
                    Editor.Editor_Exit();
                Z80.CPU_pause = false;
                Editor = null;
                ZXspectrumForm.KillAssemblerEditor = true;
            }
            // Breakpoints are emptied only when no debug window is open. The lock is taken on the
            // current array object, which is then replaced by an empty one.
            if (ZXspectrumForm.Debug_Window == null)
            {
                lock (Z80.BreakPoints)
                {
                    Z80.BreakPoints = new BreakPointDef[0];
                }
            }
        }

        /// <summary>
        /// Reads a three-digit hex colour such as "F80", one digit per channel. Each digit is
        /// multiplied by 0x11 to fill 8 bits: F gives 15*17 = 255, 8 gives 136 and 0 gives 0, so
        /// "F80" becomes (255,136,0). Any other length or a non-hex digit returns LightGray with OK
        /// left false, so the caller can tell a real light grey from a failed parse.
        /// </summary>
        private Color Hex3toColor(string HexColor, out bool OK)
        {
            OK = false;
            try
            {
                if (HexColor.Length != 3)
                    return Color.LightGray;
                int R = int.Parse(HexColor.Substring(0, 1), System.Globalization.NumberStyles.HexNumber) * 0x11;
                int G = int.Parse(HexColor.Substring(1, 1), System.Globalization.NumberStyles.HexNumber) * 0x11;
                int B = int.Parse(HexColor.Substring(2, 1), System.Globalization.NumberStyles.HexNumber) * 0x11;
                OK = true;
                return Color.FromArgb(255, R, G, B);
            }
            catch
            {
                return Color.LightGray;
            }
        }

        /// <summary>
        /// Maps the current Z80 program counter back to source through GetRamInfo. When the address
        /// belongs to a module, the warning carries that module and its asm line. Otherwise it gets
        /// line -1 and no module, which the error list shows with an empty line column.
        /// ErrorsListReady makes the next timer tick rebuild the list.
        /// </summary>
        public void AddError(string text, int Priority)
        {
            RamInfoDef ri = GetRamInfo(Z80.PC);
            if (ri.Module != "")
                LnxCompiler.AddWarning(ri.LineInAsm, ri.Module, text, Priority);
            else
                LnxCompiler.AddWarning(-1, "", text, Priority);
            LnxCompiler.ErrorsListReady = true;
        }

        /// <summary>
        /// The UI side of the background compiler, run on every timer tick. The whole body is
        /// inside an empty catch, so any exception just ends this tick and the next tick runs the
        /// steps again.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                if (Z80.CPU_is_paused)
                {
                    buttonRun.BackColor = Control.DefaultBackColor;
                    buttonStop.BackColor = Color.LightGreen;
                }
                else
                {
                    buttonRun.BackColor = Color.LightGreen;
                    buttonStop.BackColor = Control.DefaultBackColor;
                }
                // RedZvyrazneniA and RedZvyrazneniB are fade counters: starting at 255 they go
                // 255, 239, ... 15 and then -1 in steps of 0x10, so a fade lasts 16 ticks. Below
                // zero nothing is repainted.
                if (RedZvyrazneniA >= 0)
                {
                    toolStripTextBox_openedfile.ForeColor = Color.FromArgb(RedZvyrazneniA, 0, 0);
                    RedZvyrazneniA -= 0x10;
                }
                if (RedZvyrazneniB >= 0)
                {
                    // The status text is cleared on the last fade step, when the counter is 15, so
                    // the message disappears as its colour nears black.
                    if (RedZvyrazneniB < 0x10)
                        InfoStatus.Text = "";
                    InfoStatus.ForeColor = Color.FromArgb(RedZvyrazneniB, 0, 0);
                    RedZvyrazneniB -= 0x10;
                }
                // A disabled Project menu is used as the no-project state. The method returns
                // here, so the progress bar, lists and auto-compile below are not touched.
                if (Menu_Project.Enabled == false)
                {
                    StatusLabel.Text = "";
                    this.Text = "Assembler editor";
                    return;
                }
                else
                {
                    this.Text = "Assembler editor Project: " + ProjectName;
                }
                // The value is copied only if it fits both 0..100 and the bar's Maximum, because
                // setting ProgressBar.Value out of range would throw.
                if (LnxCompiler.ProgressBar >= 0 && LnxCompiler.ProgressBar <= 100 && ProgressBar.Maximum >= LnxCompiler.ProgressBar)
                    ProgressBar.Value = LnxCompiler.ProgressBar;
                StatusLabel.Text = LnxCompiler.InfoText_1;
                // InfoText_2 from the compiler takes priority. Otherwise the caret's line is shown
                // 1-based: character index to 0-based line, plus one.
                if (LnxCompiler.InfoText_2 != "")
                    StatusLabel_Line.Text = LnxCompiler.InfoText_2;
                else
                    StatusLabel_Line.Text = "Line: " + (Editor.GetLineFromCharIndex(Editor.CursorPosition) + 1).ToString();
                // The flag is cleared before rebuilding, so a later AddError or compiler pass can
                // set it again and cause one more rebuild. The loop runs from the end of Chyby to
                // index 0, so the last errors appear first, and entries with an empty Description
                // are skipped.
                if (LnxCompiler.ErrorsListReady)
                {
                    LnxCompiler.ErrorsListReady = false;
                    Error_listView.Items.Clear();
                    Editor.ClearErrors();
                    for (int i = (LnxCompiler.Chyby.Length - 1); i >= 0; i += -1)
                    {
                        if (LnxCompiler.Chyby[i].Description != "")
                        {
                            ErrorDef Chyba = LnxCompiler.Chyby[i];
                            System.Windows.Forms.ListViewItem BR = new System.Windows.Forms.ListViewItem();
                            BR.ForeColor = Color.Black;
                            // Priority 0 is orange, 2 light yellow, and 3 red with white text. Any
                            // other priority keeps the default background.
                            switch (Chyba.Priority)
                            {
                                case 0:
                                    BR.BackColor = System.Drawing.Color.Orange;
                                    break;
                                case 2:
                                    BR.BackColor = System.Drawing.Color.LightYellow;
                                    break;
                                case 3:
                                    BR.BackColor = System.Drawing.Color.Red;
                                    BR.ForeColor = Color.White;
                                    break;
                            }
                            // The item text is the index into Chyby, and
                            // Error_listView_DoubleClick parses it back to find the error. It must
                            // stay the raw index.
                            BR.Text = i.ToString();
                            if (Chyba.Line == -1)
                                BR.SubItems.Add("");
                            else
                                BR.SubItems.Add(Chyba.Line.ToString());
                            BR.SubItems.Add(Chyba.Description);
                            BR.SubItems.Add(Chyba.Module);
                            Error_listView.Items.Add(BR);
                        }
                    }
                    ShowLabels();
                    Editor.Refresh();
                    pictureBox_text.Refresh();
                }
                // Regions are sorted by Description and listed only after the compiler has
                // finished (Progress false), so the array is not sorted while it is still being
                // filled.
                if (RegionRefresh == true && LnxCompiler.Progress == false)
                {
                    RegionlistBox.Items.Clear();
                    Array.Sort(LnxCompiler.RegionAsm, delegate (ErrorDef S1, ErrorDef S2)
                    { return S1.Description.CompareTo(S2.Description); });
                    foreach (ErrorDef i in LnxCompiler.RegionAsm)
                        RegionlistBox.Items.Add(i.Description);
                    RegionRefresh = false;
                }
                //'OTIMER - Start compiler allways when modify source
                if (autoCheckToolStripMenuItem.Checked && LnxCompiler.EditedCode != Editor.Text)
                {
                    RefreshTimeZa = 15; // 'Wait time in tick
                    LnxCompiler.EditedCode = Editor.Text;
                    RefreshCompiler = true;
                    LnxCompiler.StopCompiler = true;
                }
                if (RefreshTimeZa > 0)
                    RefreshTimeZa -= 1;
                // Compiling starts on the tick where the countdown reaches 1. Trace: the edit tick
                // sets 15 and then counts down to 14, and the compile runs 13 ticks later. If
                // CompilerEnable is false at that moment the counter goes on to 0 and
                // RefreshCompiler stays set, but nothing compiles until the next edit restarts the
                // countdown.
                if (RefreshTimeZa == 1 && RefreshCompiler && LnxCompiler.CompilerEnable)
                {
                    LnxCompiler.CompilerStop();
                    RefreshCompiler = false;
                    if (autoBuildToolStripMenuItem.Checked)
                        LnxCompiler.Build = true;
                    if (LnxCompiler.EditedCode != "")
                        LnxCompiler.CompilerStart();
                }
                // TryEnter is used so the UI never waits on the thread drawing the preview image;
                // if it is busy, the image is taken on a later tick. Monitor.Exit is called on the
                // same image object that was entered.
                if (LnxCompiler.SourceChecker_image != null && System.Threading.Monitor.TryEnter(LnxCompiler.SourceChecker_image) == true)
                {
                    // když se používá obrazový prohlížeč na malé sířce dojde k jeho nestabilitě
                    // proto se zde řeší
                    if (pictureBox_SourcePrev.Height != LnxCompiler.SourceChecker_image_Heigth)
                        LnxCompiler.SourceChecker_image_Heigth = pictureBox_SourcePrev.Height;
                    else
                        pictureBox_SourcePrev.Image = LnxCompiler.SourceChecker_image;
                    System.Threading.Monitor.Exit(LnxCompiler.SourceChecker_image);
                }
                // The scroll bar value and the preview height are both divided by 16, so the
                // source checker gets its first visible row and its row count in the same unit.
                // Any change sets SourceChecker_Refresh so the preview is redrawn.
                LnxCompiler.CursorPosX = vScrollBar_text.Value / 16;
                if (LastCursorPosX != LnxCompiler.CursorPosX)
                {
                    LastCursorPosX = LnxCompiler.CursorPosX;
                    LnxCompiler.SourceChecker_Refresh = true;
                }
                if (LastNahledH != pictureBox_text.Height)
                {
                    LastNahledH = pictureBox_text.Height;
                    LnxCompiler.RadkuVokne = pictureBox_text.Height / 16;
                    LnxCompiler.SourceChecker_Refresh = true;
                }
                // A text change also recomputes the row count, so the preview is refreshed when
                // the text, the scroll position or the height changes.
                if (LnxCompiler.SourceChecker_TXT != Editor.Text)
                {
                    LnxCompiler.RadkuVokne = pictureBox_text.Height / 16;
                    LnxCompiler.SourceChecker_TXT = Editor.Text;
                    LnxCompiler.SourceChecker_Refresh = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds LabelListBox from LnxCompiler.Labels. The array is sorted in place, so the
        /// shared Labels order changes too. Each label starts visible and is hidden by any filter
        /// that rejects it; a hidden label never becomes visible again in the same pass.
        /// </summary>
        private void ShowLabels()
        {
            int CCounter = 0;
            LabelListBox.Items.Clear();
            if (LnxCompiler.Labels.Length < 0)
                return;
            if (sortByValueToolStripMenuItem.Checked)
                Array.Sort(LnxCompiler.Labels, delegate (NavestiDef S1, NavestiDef S2)
                { return S1.Name.CompareTo(S2.Name); });
            else
                Array.Sort(LnxCompiler.Labels, delegate (NavestiDef S1, NavestiDef S2)
                { return S1.Value.CompareTo(S2.Value); });
            foreach (NavestiDef i in LnxCompiler.Labels)
            {
                bool Visible = true;
                // With the local-only box unchecked, only labels with PriorityH set are listed.
                if (checkBox_LocalOnly.Checked == false)
                {
                    if (i.PriorityH == false)
                        Visible = false;
                }
                // A filter of exactly "*" lists only unused labels (UsedCounter 0) and skips the
                // module and name filters.
                if (textBox_filter.Text == "*")
                {
                    if (i.UsedCounter > 0)
                        Visible = false;
                }
                else
                {
                    // The module filter compares the lowercased combo text with DefinedInModule,
                    // except that "Macro" is compared as written.
                    if (comboBox_Module_filter.Text != "All" && i.DefinedInModule != (comboBox_Module_filter.Text == "Macro" ? "Macro" : comboBox_Module_filter.Text.ToLower()))
                        Visible = false;
                    // The name filter is a case-insensitive substring match: "loop" matches
                    // "MainLoop".
                    if (textBox_filter.Text != "" && i.Name.ToLower().IndexOf(textBox_filter.Text.ToLower()) == -1)
                        Visible = false;
                }
                // These two checks run in every filter mode: macro labels show only when "Macro"
                // is picked, and labels from ".slb" modules need PriorityH.
                if (i.DefinedInModule == "Macro" && comboBox_Module_filter.Text != "Macro")
                    Visible = false;
                if (StringExtensions.Right(i.DefinedInModule, 4) == ".slb" && i.PriorityH == false)
                    Visible = false;
                if (Visible)
                {
                    string LabCislo = "";
                    // Values are written as four hex digits or five zero-padded decimals: 32768
                    // gives "8000" or "32768", 100 gives "0064" or "00100". Values outside
                    // 0..65535 get an empty number column.
                    if (checkBox_sHex.Checked == true)
                        LabCislo = i.Value.ToString("X4");
                    else
                        LabCislo = i.Value.ToString("00000");
                    if (i.Value < 0 || i.Value > 65535)
                        LabCislo = "";
                    CCounter += 1;
                    // A "*" after the number marks a label that is not used anywhere, the same
                    // test the "*" filter uses.
                    if (i.UsedCounter > 0)
                        LabelListBox.Items.Add(LabCislo + "\t" + i.Name);
                    else
                        LabelListBox.Items.Add(LabCislo + "*\t" + i.Name);
                }
            }
            label_LabelsCount.Text = ("Labels: " + CCounter.ToString());
        }

        private void undoToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            Editor.Undo();
        }

        private void redoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Editor.Redo();
        }

        /// <summary>
        /// Copies the selection from whichever of the editor, search box or replace box has focus.
        /// Each check is separate, so the focused control decides.
        /// </summary>
        private void cutToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            if (PicBox.Focused)
                Editor.Copy();
            if (textBox_Search.Focused == true)
                textBox_Search.Copy();
            if (textBoxReplace.Focused == true)
                textBoxReplace.Copy();
        }

        /// <summary>
        /// In the editor, the undo state is stored before the text changes. TextChangeCallEnable is
        /// false only while the paste runs and is set back to true afterwards. The search and
        /// replace boxes use their own paste.
        /// </summary>
        private void pasteToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            if (PicBox.Focused)
            {
                Editor.StoreNewUndo();
                TextChangeCallEnable = false;
                Editor.PasteFromClipboard();
                Editor.CursorFocus();
                TextChangeCallEnable = true;
            }
            if (textBox_Search.Focused == true)
                textBox_Search.Paste();
            if (textBoxReplace.Focused == true)
                textBoxReplace.Paste();
        }

        /// <summary>
        /// Only an editor cut stores an undo state first; the two text boxes use their own cut.
        /// </summary>
        private void cutToolStripMenuItem2_Click(object sender, EventArgs e)
        {
            if (PicBox.Focused)
            {
                Editor.StoreNewUndo();
                Editor.Cut();
            }
            if (textBox_Search.Focused == true)
                textBox_Search.Cut();
            if (textBoxReplace.Focused == true)
                textBoxReplace.Cut();
        }

        private void Error_listView_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                if (LnxCompiler.Chyby.Length == 0)
                    return;
                System.Windows.Forms.ListViewItem itm = Error_listView.SelectedItems[0];
                string ErrModule = LnxCompiler.Chyby[Convert.ToInt32(itm.Text)].Module;
                if (ErrModule == "")
                    return;
                if ((ErrModule) != LnxCompiler.EditedModule)
                    if (EditModule((ErrModule)) == false)
                        return;
                int GoToLine = LnxCompiler.Chyby[Convert.ToInt32(itm.Text)].Line - 1;
                if (GoToLine < 0)
                    return;
                Editor.LineFocusMiddle(GoToLine);
                Editor.SelectionStart = Editor.GetFirstCharIndexFromLine(GoToLine);
                Editor.SelectionLength = 0;
                Editor.CursorPosition = Editor.SelectionStart;
                Editor.SetErrorLine(GoToLine);
                PicBox.Focus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates a project folder chosen through a save dialog. The compiler is disabled during
        /// the switch and enabled again on every path out, including a failed close and a cancelled
        /// dialog. If the old module cannot be saved, nothing else changes. After the close, the
        /// old project's windows are cleared whether or not a new project is created.
        /// </summary>
        private void newProjectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LnxCompiler.InfoText_1 = "";
            LnxCompiler.CompilerStop();
            LnxCompiler.CompilerEnable = false;
            if (!CloseEditedModule())
            {
                LnxCompiler.CompilerEnable = true;
                return;
            }
            ProjectName = "";
            EditDisable();
            ClearWindows();
            // A missing ProjectPath falls back to the user's Documents folder, so the dialog gets
            // a directory that exists.
            if (System.IO.Directory.Exists(LnxCompiler.ProjectPath) == false)
                LnxCompiler.ProjectPath = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\";
            var dlg = new SaveFileDialog();
            dlg.InitialDirectory = LnxCompiler.ProjectPath;
            dlg.Title = "Create Project";
            dlg.FileName = "";
            dlg.Filter = "LordeNo assembler Project|";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // The name typed in the dialog becomes a directory. ProjectPath always ends in a
                // backslash because module paths are built as ProjectPath + file name.
                LnxCompiler.ProjectPath = dlg.FileName + @"\";
                System.IO.Directory.CreateDirectory(dlg.FileName);
                LordeNo.Properties.Settings.Default.AsmProjectPath = dlg.FileName + @"\";
                // main.asm is created and saved at once so the new folder is a project that the
                // Open dialog, filtered on main.asm, can find. The cursor archive and image
                // settings are reset, and undo history is cleared so the new file cannot be undone
                // into old text.
                CreateAndEditNewModule("main.asm");
                SaveEditedModule();
                ProjectFilesRefresh();
                Editor.CursorPosition = 0;
                Editor.ClearSelection();
                Editor.LineFocus(0);
                EditEnable();
                CursorPositionArchive = new List<CursorPositionArchive_def>(0);
                SettingsProject_New();
                Editor.UndoReset();
            }
            LnxCompiler.CompilerEnable = true;
        }

        /// <summary>
        /// Opens a project by choosing its main.asm, with the same disable, close and enable order
        /// as creating a project. A failed close returns with the old project untouched.
        /// </summary>
        private void openProjectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LnxCompiler.InfoText_1 = "";
            LnxCompiler.CompilerStop();
            LnxCompiler.CompilerEnable = false;
            if (!CloseEditedModule())
            {
                LnxCompiler.CompilerEnable = true;
                return;
            }
            ClearWindows();
            ProjectName = "";
            if (System.IO.Directory.Exists(LnxCompiler.ProjectPath) == false)
                LnxCompiler.ProjectPath = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\";
            var dlg = new OpenFileDialog();
            dlg.InitialDirectory = LnxCompiler.ProjectPath;
            dlg.Title = "Open Project";
            dlg.FileName = "";
            dlg.Filter = "LordeNo assembler Project|main.asm";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Cutting the last 8 characters removes "main.asm" and keeps the trailing
                // backslash: "C:\Proj\main.asm" becomes "C:\Proj\". This only holds because the
                // dialog filter lists only main.asm.
                LnxCompiler.ProjectPath = dlg.FileName.Substring(0, dlg.FileName.Length - 8);
                LordeNo.Properties.Settings.Default.AsmProjectPath = LnxCompiler.ProjectPath;
                DirectoryInfo Inf = new DirectoryInfo(LnxCompiler.ProjectPath);
                FileInfo[] Files = Inf.GetFiles();
                // The tree is built before main.asm is opened. The cursor archive is reset before
                // the project's settings.cfg is read, and undo history is cleared so nothing from
                // the previous project can be undone into this one.
                ProjectFilesRefresh();
                EditModule("main.asm");
                EditEnable();
                Editor.CursorPosition = 0;
                Editor.ClearSelection();
                Editor.LineFocus(0);
                CursorPositionArchive = new List<CursorPositionArchive_def>(0);
                SettingsProject_Load();
                Editor.UndoReset();
                Editor.Refresh();
            }
            LnxCompiler.CompilerEnable = true;
        }

        /// <summary>
        /// Invokes when creating a new ASM project
        /// </summary>
        public static void SettingsProject_New()
        {
            // Starts an empty image-settings list for a new project, so no entries from the
            // previous project remain.
            LnxCompiler.ImagesBINdata = new List<ImageConvertor_def>(0);
        }

        /// <summary>
        /// Linear search for the image-settings entry whose File equals Name exactly, case
        /// included. Returns its index, or -1 when there is none.
        /// </summary>
        public static int SettingsProject_SearchByName(string Name)
        {
            for (int i = 0; i <= LnxCompiler.ImagesBINdata.Count - 1; i++)
            {
                if (LnxCompiler.ImagesBINdata[i].File == Name)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Same lookup over the HGFXBPL list, which is created empty first if it is still null, so
        /// a miss returns -1.
        /// </summary>
        public static int HGFXBPL_SearchByName(string Name)
        {
            if (LnxCompiler.HGFXBPLdata == null)
                LnxCompiler.HGFXBPLdata = new List<HGFXBPLconvertor_def>(0);
            for (int i = 0; i <= LnxCompiler.HGFXBPLdata.Count - 1; i++)
            {
                if (LnxCompiler.HGFXBPLdata[i].File == Name)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Stores converted image bytes in the entry at ImgIndex, which callers get from
        /// SettingsProject_SearchByName.
        /// </summary>
        public static void SettingsProject_WriteData(int ImgIndex, byte[] dt)
        {
            LnxCompiler.ImagesBINdata[ImgIndex].Data = dt;
        }

        /// <summary>
        /// Rewrites settings.cfg from scratch: one comment line, then four key=value lines per
        /// image, always in the order ImageName, DarkerFirst, CompressData, ImageConvertMode.
        /// SettingsProject_Load depends on that order.
        /// </summary>
        public static void SettingsProject_Save()
        {
            if (System.IO.File.Exists(LnxCompiler.ProjectPath + "settings.cfg"))
                System.IO.File.Delete(LnxCompiler.ProjectPath + "settings.cfg");
            System.IO.StreamWriter sw = new System.IO.StreamWriter(LnxCompiler.ProjectPath + "settings.cfg");
            sw.WriteLine("; Settings file for Assembler Project (LordeNo)\n");
            for (int i = 0; i <= LnxCompiler.ImagesBINdata.Count - 1; i++)
            {
                sw.WriteLine("ImageName=" + LnxCompiler.ImagesBINdata[i].File);
                sw.WriteLine("DarkerFirst=" + LnxCompiler.ImagesBINdata[i].DarkerFirst.ToString());
                sw.WriteLine("CompressData=" + LnxCompiler.ImagesBINdata[i].CompressData.ToString());
                sw.WriteLine("ImageConvertMode=" + LnxCompiler.ImagesBINdata[i].Mode.ToString());
            }
            sw.Close();
        }

        /// <summary>
        /// Rebuilds ImagesBINdata from settings.cfg; with no file the list stays empty. Lines
        /// without "=" are skipped, and keys are matched case-insensitively. An ImageName line
        /// starts a new entry, the next two lines fill its flags, and only the ImageConvertMode
        /// line adds it to the list. A group missing its mode line is dropped. Flags are true only
        /// for "true" in any case, which matches the "True" written by bool.ToString.
        /// </summary>
        public static void SettingsProject_Load()
        {
            LnxCompiler.ImagesBINdata = new List<ImageConvertor_def>(0);
            if (System.IO.File.Exists(LnxCompiler.ProjectPath + "settings.cfg"))
            {
                ImageConvertor_def x = new ImageConvertor_def();
                IEnumerable<string> rd;
                rd = System.IO.File.ReadLines(LnxCompiler.ProjectPath + "settings.cfg");
                foreach (var itm1 in rd)
                {
                    int cp = itm1.IndexOf("=");
                    if (cp != -1)
                    {
                        string rt = StringExtensions.Left(itm1, cp);
                        string dt = itm1.Substring(cp + 1);
                        switch (rt.ToLower())
                        {
                            case "imagename":
                                x = new ImageConvertor_def();
                                x.File = dt;
                                break;
                            case "darkerfirst":
                                x.DarkerFirst = dt.ToLower() == "true" ? true : false;
                                break;
                            case "compressdata":
                                x.CompressData = dt.ToLower() == "true" ? true : false;
                                break;
                            case "imageconvertmode":
                                x.Mode = System.Convert.ToInt16(dt);
                                LnxCompiler.ImagesBINdata.Add(x);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get project files, structures ProjectMoude, ProjectImages, ProjectModules
        /// </summary>
        public void ProjectFilesRefresh()
        {
            try
            {
                ASMfiles = new List<string>(0);
                System.IO.DirectoryInfo Inf = new System.IO.DirectoryInfo(LnxCompiler.ProjectPath);
                if (Inf.Exists == false)
                    return;
                Inf.Refresh();
                System.IO.FileInfo[] Files = Inf.GetFiles();
                treeView1.Nodes.Clear();
                TreeNode ASM = new TreeNode("ASM");
                ASM.Name = "ASM";
                ASM.Expand();
                TreeNode Binary = null;
                TreeNode Pics = null;
                TreeNode Oter = null;
                ASM.ImageIndex = 1;
                ASM.SelectedImageIndex = 1;
                // The project name shown in the window title is the folder's own name.
                ProjectName = Inf.Name;
                comboBox_Module_filter.Items.Clear();
                comboBox_Module_filter.Items.Add("All");
                comboBox_Module_filter.Text = "All";
                ASM.Nodes.Add("main.asm");
                ASMfiles.Add("main.asm");
                foreach (System.IO.FileInfo rf in Files)
                {
                    if (rf.Name.LastIndexOf(".") != -1)
                    {
                        // The group is chosen from the lowercased text after the last dot:
                        // "Title.SCR" gives ".scr". Files with no dot go to Other.
                        switch (rf.Name.Substring(rf.Name.LastIndexOf(".")).ToLower())
                        {
                            // settings.cfg and other .cfg files are not listed.
                            case ".cfg":
                                break;
                            case ".asm":
                                if (rf.Name != "main.asm")
                                {
                                    ASM.Nodes.Add(rf.Name);
                                    comboBox_Module_filter.Items.Add(rf.Name);
                                    ASMfiles.Add(rf.Name);
                                }
                                break;
                            case ".scr":
                            case ".bin":
                            case ".raw":
                            case ".ram":
                            case ".scrc":
                            case ".binc":
                                if (Binary == null)
                                {
                                    Binary = new TreeNode("Binary");
                                    Binary.Name = "Binary";
                                    Binary.ImageIndex = 2;
                                    Binary.SelectedImageIndex = 2;
                                }
                                Binary.Nodes.Add(rf.Name);
                                break;
                            case ".jpg":
                            case ".png":
                            case ".gif":
                                if (Pics == null)
                                {
                                    Pics = new TreeNode("Pictures");
                                    Pics.Name = "Pictures";
                                    Pics.ImageIndex = 4;
                                    Pics.SelectedImageIndex = 4;
                                }
                                Pics.Nodes.Add(rf.Name);
                                break;
                            default:
                                if (Oter == null)
                                {
                                    Oter = new TreeNode("Other");
                                    Oter.Name = "Other";
                                    Oter.ImageIndex = 3;
                                    Oter.SelectedImageIndex = 3;
                                }
                                Oter.Nodes.Add(rf.Name);
                                break;
                        }
                    }
                    else
                    {
                        if (Oter == null)
                        {
                            Oter = new TreeNode("Other");
                            Oter.Name = "Other";
                            Oter.ImageIndex = 3;
                            Oter.SelectedImageIndex = 3;
                        }
                        Oter.Nodes.Add(rf.Name);
                    }
                }
                treeView1.Nodes.Add(ASM);
                if (Binary != null)
                    treeView1.Nodes.Add(Binary);
                if (Pics != null)
                    treeView1.Nodes.Add(Pics);
                if (Oter != null)
                    treeView1.Nodes.Add(Oter);
                EditEnable();
                comboBox_Module_filter.Items.Add("Macro");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves only the module being edited. A failed write is reported in a message box and the
        /// editor keeps its text.
        /// </summary>
        private void saveProjectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!SaveEditedModule())
                System.Windows.Forms.MessageBox.Show(LnxCompiler.EditedModule + " could not be saved", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        /// <summary>
        /// Closes the project after saving the open module; a failed save keeps the project open
        /// and enables the compiler again. On success CompilerEnable stays false until creating or
        /// opening a project sets it true. Errors, labels, progress, edit history positions and the
        /// module list are cleared.
        /// </summary>
        private void closeProjectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LnxCompiler.CompilerStop();
            LnxCompiler.CompilerEnable = false;
            if (!CloseEditedModule())
            {
                LnxCompiler.CompilerEnable = true;
                return;
            }
            LnxCompiler.EditedCode = "";
            Error_listView.Items.Clear();
            LabelListBox.Items.Clear();
            ProgressBar.Value = 0;
            ClearWindows();
            EditDisable();
            LastEditedPos = new List<LastEditedPos_def>();
            ASMfiles = new List<string>(0);
            Editor.Text = "";
        }

        /// <summary>
        /// Empties the shared label and error arrays as well as the lists. Clearing ErrorsListReady
        /// stops the next tick from rebuilding the error list from data that is gone.
        /// </summary>
        private void ClearWindows()
        {
            LnxCompiler.Labels = new LordeNo.NavestiDef[0];
            LnxCompiler.Chyby = new LordeNo.ErrorDef[0];
            LnxCompiler.ErrorsListReady = false;
            Error_listView.Items.Clear();
            Error_listView.Refresh();
            LabelListBox.Items.Clear();
            treeView1.Nodes.Clear();
            RegionlistBox.Items.Clear();
            LabelListBox.Refresh();
        }

        /// <summary>
        /// Opens what is double-clicked in the project tree. Nothing happens while
        /// ModuleSelectByName is changing the selection, for group nodes with no dot in their text,
        /// or for the module already open.
        /// </summary>
        private void treeView1_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                int s;
                if (ModuleListRefresho == false)
                    return;
                System.Windows.Forms.TreeNode BR = treeView1.SelectedNode;
                int po = BR.Text.LastIndexOf(".");
                if (po == -1 || (BR.Text.ToLower()) == LnxCompiler.EditedModule)
                    return;
                string Ext = BR.Text.Substring(po);
                // The extension is compared case-sensitively, so ".ASM" or ".PNG" are not matched.
                // Extensions without a case, .gif among them, only return focus to the editor.
                switch (Ext)
                {
                    case ".asm":
                    case ".txt":
                        EditModule(BR.Text);
                        Editor.CursorMiddleFocus();
                        break;
                    case ".png":
                    case ".jpg":
                        // Cached converted bytes of every image are dropped before the dialog
                        // opens.
                        for (s = 0; s <= LnxCompiler.ImagesBINdata.Count - 1; s++)
                            LnxCompiler.ImagesBINdata[s].Data = null;
                        GfxConvertType OG = new GfxConvertType();
                        if (File.Exists(LnxCompiler.ProjectPath + BR.Text))
                        {
                            try
                            {
                                // The bitmap is copied into a new Bitmap so the stream can be
                                // closed while the image stays usable.
                                var fs = new FileStream(LnxCompiler.ProjectPath + BR.Text, System.IO.FileMode.Open);
                                using (var img = Image.FromStream(fs))
                                    OG.OBR = new Bitmap(img);
                                fs.Close();
                                // Width & 7 is the remainder after dividing by 8: 256 gives 0 and
                                // is accepted, 250 gives 2 and is rejected.
                                if ((OG.OBR.Width & 7) != 0)
                                {
                                    System.Windows.Forms.MessageBox.Show("Width of picture must be divisible by 8", "Error", System.Windows.Forms.MessageBoxButtons.OK, (System.Windows.Forms.MessageBoxIcon.Error));
                                    return;
                                }
                                // Settings saved earlier are loaded into the dialog. When the user
                                // confirms, the entry is updated or a new one is added, and
                                // settings.cfg is rewritten at once.
                                int SettingsIndex = SettingsProject_SearchByName(BR.Text);
                                if (SettingsIndex != -1)
                                {
                                    OG.Mode = LnxCompiler.ImagesBINdata[SettingsIndex].Mode;
                                    OG.DarkerFirst = LnxCompiler.ImagesBINdata[SettingsIndex].DarkerFirst;
                                    OG.CompressData = LnxCompiler.ImagesBINdata[SettingsIndex].CompressData;
                                }
                                OG.ShowDialog();
                                if (OG.OK)
                                {
                                    if (SettingsIndex != -1)
                                    {
                                        LnxCompiler.ImagesBINdata[SettingsIndex].Mode = OG.Mode;
                                        LnxCompiler.ImagesBINdata[SettingsIndex].DarkerFirst = OG.DarkerFirst;
                                        LnxCompiler.ImagesBINdata[SettingsIndex].CompressData = OG.CompressData;
                                    }
                                    else
                                    {
                                        ImageConvertor_def T = new ImageConvertor_def();
                                        T.File = BR.Text;
                                        T.Mode = OG.Mode;
                                        T.DarkerFirst = OG.DarkerFirst;
                                        T.CompressData = OG.CompressData;
                                        LnxCompiler.ImagesBINdata.Add(T);
                                    }
                                    SettingsProject_Save();
                                }
                            }
                            catch
                            {
                            }
                        }
                        break;
                }
                PicBox.Focus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Highlights the child node whose text matches Name ignoring case and selects it; every
        /// other child loses its highlight. Only the second tree level is searched.
        /// ModuleListRefresho is false while the selection changes, so treeView1_DoubleClick does
        /// nothing during that time.
        /// </summary>
        private void ModuleSelectByName(string Name)
        {
            Name = Name.ToLower();
            ModuleListRefresho = false;
            foreach (var nd in treeView1.Nodes)
            {
                foreach (TreeNode itm in ((System.Windows.Forms.TreeNode)nd).Nodes)
                {
                    if (itm.Text.ToLower() == Name)
                    {
                        itm.BackColor = System.Drawing.Color.LightBlue;
                        treeView1.SelectedNode = itm;
                    }
                    else
                    {
                        itm.BackColor = Color.Transparent;
                    }
                }
            }
            ModuleListRefresho = true;
        }

        /// <summary>
        /// Searches from the current position. On a miss, it starts again from the beginning of the
        /// text. If that also fails, the caret returns to where it was with no selection.
        /// </summary>
        private void SearchButton_Click(object sender, EventArgs e)
        {
            if (Search() == false)
            {
                int SelectSt = Editor.SelectionStart;
                Editor.SelectionStart = 0;
                if (Search() == false)
                {
                    Editor.SelectionStart = SelectSt;
                    Editor.SelectionLength = 0;
                    PicBox.Focus();
                }
            }
        }

        /// <summary>
        /// Replaces only when text is selected, normally the last search match. With nothing
        /// selected, both replace buttons are disabled. An undo state is stored before the text
        /// changes.
        /// </summary>
        private void Replacebutton1_Click(object sender, EventArgs e)
        {
            if (Editor.SelectionLength > 0)
            {
                Editor.StoreNewUndo();
                ReplaceText();
            }
            else
            {
                Replacebutton2.Enabled = false;
                Replacebutton1.Enabled = false;
                PicBox.Focus();
                return;
            }
            Editor.ClearSelection();
        }

        /// <summary>
        /// A typed "\t" (backslash and t) becomes a real tab before pasting. The inserted text is
        /// then selected again from SearchIndex, using the length after the conversion: "a\tb"
        /// typed as four characters selects three. The result is always true.
        /// </summary>
        private bool ReplaceText()
        {
            string Replacement = textBoxReplace.Text;

            Replacement = Replacement.Replace("\\t", "\t");
            Editor.Paste(Replacement);
            Editor.SelectionStart = SearchIndex;
            Editor.SelectionLength = Replacement.Length;
            PicBox.Focus();
            return true;
        }

        /// <summary>
        /// Replaces the current match, if one is selected, then finds the next one, wrapping to the
        /// start of the text as SearchButton_Click does. The search starts after the inserted text,
        /// so a replacement that contains the search text is not found again at once.
        /// </summary>
        private void Replacebutton2_Click(object sender, EventArgs e)
        {
            // Taken again after replacing, from the reselected inserted text, so the next search
            // starts right after the new text.
            int SStart = Editor.SelectionStart + Editor.SelectionLength;
            if (Editor.SelectionLength > 0)
            {
                Editor.StoreNewUndo();
                ReplaceText();
                SStart = Editor.SelectionStart + Editor.SelectionLength;
                Editor.SelectionStart = SStart;
            }

            // If the search also fails after wrapping, the caret returns to where it was with no
            // selection.
            if (Search() == false)
            {
                int SelectSt = Editor.SelectionStart;
                Editor.SelectionStart = 0;
                if (Search() == false)
                {
                    Editor.SelectionStart = SelectSt;
                    Editor.SelectionLength = 0;
                    PicBox.Focus();
                }
            }
        }
    }
}
