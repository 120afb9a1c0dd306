/*
 * Runs the assembler editor form's search over one module or over all of them, manages project
 * files (new, import, delete, rename), sends build and run requests, and moves between source
 * lines and emulated memory addresses, including breakpoint toggling. Search walks the project
 * list in ASMfiles and reads other modules from disk; it opens a module with EditModule only once
 * its text holds a match, and SearchT does the text scan and updates the selection and replace
 * buttons. Every build and run handler stores the editor text in NorvinoCompiler.EditedCode and
 * raises NorvinoCompiler.Build; they differ in RunInBasic and in how the emulator is reset or
 * paused. Address mapping relies on the compiler tables RAMinfo, MB03_RAMinfo, ELEM_RAMinfo and
 * ELEM_ROMinfo, whose LineInAsm values are one-based, so editor lines are shifted by one in each
 * direction.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LordeNo.NorvinoDialogs;
using lnxutils.NorvinoZX;

namespace LordeNo;

public partial class AssemblerEditor : Form
    {
        #region Search / Replace

        /// <summary>
        /// Returns true when a match ends up selected. With the all-modules box checked, it first
        /// tries the current module from the cursor. It then scans the following modules in
        /// ASMfiles order, wrapping past the last one, until it gets back to the current module's
        /// index. Without the box, only the edited text is searched, starting at the cursor.
        /// </summary>
        private bool Search()
        {
            //Prohledavnat vsechny moduly??
            if (checkBox_AllASM.Checked)
            {
                //najdi aktualni modul v projektu
                for (var i = 0; i < ASMfiles.Count(); i++)
                    if (ASMfiles[i] == NorvinoCompiler.EditedModule)
                    {
                        // FileIndexSearch is a field, so if the edited module is not in ASMfiles,
                        // the index left by an earlier search stays as the starting point.
                        FileIndexSearch = i;
                        break;
                    }

                //Pokud je nalezeno v aktualnim modulu, koncime
                if (SearchT(Editor.Text, textBox_Search.Text, Editor.SelectionStart, true)) return true;

                // This is the stop mark for the cycle. With four modules and the current one at
                // index 2, the loop visits 3, 0 and 1, then reaches 2 again and ends.
                var StartFileIndex = FileIndexSearch;
                //pokud neni nalezeno, najdi dalsi modul a vyhledej v nem
                do
                {
                    FileIndexSearch++;
                    if (FileIndexSearch >= ASMfiles.Count()) FileIndexSearch = 0; //nasli jsme konec

                    //soubor neexistuje, koncime
                    if (!File.Exists(NorvinoCompiler.ProjectPath + ASMfiles[FileIndexSearch])) return false;

                    // This is reached only for a module file that exists, since a missing one ends
                    // the whole search with false. The text is read whole so SearchT can test it
                    // without opening it in the editor.
                    var sr = new StreamReader(NorvinoCompiler.ProjectPath + ASMfiles[FileIndexSearch]);

                    var ModuleText = sr.ReadToEnd();
                    sr.Close();
                    //pokud je nalezeno, otevri soubor
                    if (SearchT(ModuleText, textBox_Search.Text, 0, false))
                    {
                        // When the module holding the match equals LastFileToSearch, the search
                        // ends with false and that module is not opened.
                        if (LastFileToSearch == ASMfiles[FileIndexSearch]) return false;
                        // Opening the module replaces the editor text. After that, an undo point
                        // is stored and the match is searched for again from position 0 with
                        // ShowIt true, so it gets selected and scrolled into view.
                        EditModule(ASMfiles[FileIndexSearch]);
                        Editor.StoreNewUndo();

                        //najdi v nejblizsi pozici
                        if (SearchT(Editor.Text, textBox_Search.Text, 0, true))
                            return true;
                    }
                } while (StartFileIndex != FileIndexSearch);
                // Every other module was scanned without a match that could be shown.
                return false;
            }

            return SearchT(Editor.Text, textBox_Search.Text, Editor.SelectionStart, true);
        }

        /// <summary>
        /// Scans SearchIn for SearchThis and returns true on a hit, with SearchIndex holding its
        /// position. With ShowIt, the hit is selected, centred and both replace buttons are
        /// enabled; without it, the buttons are only disabled, which is how Search tests module
        /// text that is not open. After a miss, SelectionFirst is -1. The scan starts from the
        /// editor's SelectionStart, not from StartPos; StartPos only serves as the limit for the
        /// wrap check.
        /// </summary>
        private bool SearchT(string SearchIn, string SearchThis, int StartPos, bool ShowIt)
        {
            //pomocny parametr, nepouzivat! 
            //každý soubor začínáme od začátku (pokud ukončíme hledání uprostřed souboru, 
            //budeme hledat do konce souboru a pakse vrátíme na začátek)
            //To eliminuje skákání na nepotřebný řádek při větší verzi ASM 
            var WholeFirstCycle = 0;
            // With StartPos 0, the editor cursor is moved to the start as well, so the scan below,
            // which reads Editor.SelectionStart, also begins at the top.
            if (StartPos == 0) Editor.SelectionStart = 0;
            //**********************
            if (textBox_Search.Text == "")
            {
                // An empty search box disables both replace buttons and reports no match.
                Replacebutton2.Enabled = false;
                Replacebutton1.Enabled = false;
                Editor.SelectionFirst = -1;
                return false;
            }

            if (!checkBox_MatchCase.Checked)
            {
                // Case-insensitive mode lowers both strings before they are compared.
                SearchThis = SearchThis.ToLower();
                SearchIn = SearchIn.ToLower();
            }

            // While Exclude stays true, the loop keeps looking for a hit outside a comment; with
            // comments included, the first hit is taken.
            var Exclude = !checkBox_InclComments.Checked; //if true, cycle until found

            // A start position at or past the end of the text restarts the scan from 0.
            var SelIndex = Editor.SelectionStart;
            if (SelIndex >= SearchIn.Length)
            {
                SelIndex = 0; //kurzor je zrovna na poslednim pismenu, pokud bude false
            }
            do
            {
                //pokud je nalezeno na konci souboru, pokracujeme na zacatku
                if (Editor.SelectionStart >= SearchIn.Length)
                {
                    Editor.SelectionStart = 0;
                }

                // Searching from SelIndex + 1 skips a match that begins exactly at the cursor, so
                // repeated Find Next steps on to the following occurrence.
                SearchIndex = SearchIn.IndexOf(SearchThis, SelIndex + 1);
                // Once a hit has been seen before StartPos, a later hit past StartPos means the
                // text has been covered back to the start point, so the scan stops with no match.
                if (WholeFirstCycle == 1 && SearchIndex > StartPos)
                {
                    //uz jsme to hledali v souboru do konce a vratili jsme se
                    Replacebutton2.Enabled = false;
                    Replacebutton1.Enabled = false;
                    Editor.SelectionFirst = -1;
                    return false; //koncime
                }

                if (WholeFirstCycle == 0 && SearchIndex < StartPos)
                {
                    WholeFirstCycle = 1; //prohledavat od startu do konce
                }


                if (SearchIndex == -1)
                {
                    Exclude = false;
                    Editor.SelectionFirst = -1;
                    return false; //not found, end
                }

                // A hit counts as inside a comment when a ';' comes after the last newline before
                // it. Because LastIndexOf includes the hit position itself, search text that
                // starts with ';' always counts as commented. Example with comments excluded: in
                // "ld a,1 ; foo\nfoo", searching "foo" first hits 9, where ';' is at 7 and no
                // newline precedes it, so the loop goes on. The next hit, at 13, has a newline at
                // 12 after the ';', so it is accepted.
                var newline = SearchIn.LastIndexOf("\n", SearchIndex);
                var comment = SearchIn.LastIndexOf(";", SearchIndex);
                // The next pass continues just after this hit.
                SelIndex = SearchIndex;
                if (comment == -1) Exclude = false; //not found comment
                else if (newline > comment) Exclude = false; //found, not inside comment
            } while (Exclude);

            if (ShowIt)
            {
                // Selects the hit, moves the cursor there and centres its line, then hands focus
                // to PicBox.
                Editor.SelectionStart = SearchIndex;
                Editor.SelectionLength = SearchThis.Length;
                Editor.CursorPosition = SearchIndex;
                Editor.LineFocusMiddle(Editor.GetLineFromCharIndex(Editor.CursorPosition));
                PicBox.Focus();
                Replacebutton2.Enabled = true;
                Replacebutton1.Enabled = true;
            }
            else
            {
                Replacebutton2.Enabled = false;
                Replacebutton1.Enabled = false;
            }

            // SelectionFirst follows the selection start after a hit, while each miss above sets
            // it to -1.
            Editor.SelectionFirst = Editor.SelectionStart;
            return true;
        }

        #endregion


        #region Help

        private void saveBinaryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveDialogs.SaveData.SaveBinary();
        }

        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Editor.Copy();
        }

        private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The undo point is taken before the text changes, and TextChangeCallEnable is false
            // only while the clipboard text is inserted.
            Editor.StoreNewUndo();
            TextChangeCallEnable = false;
            Editor.PasteFromClipboard();
            TextChangeCallEnable = true;
        }

        private void cutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Editor.Cut();
        }

        #endregion

        #region Sobory

        /// <summary>
        /// Asks for a module name, appends ".asm" and refuses a name whose file already exists. It
        /// creates the file with a one-line comment header containing the current short date. The
        /// new module is then opened, the project tree rebuilt and the new entry selected.
        /// </summary>
        private void aSMFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var f = new NewASMform("Create new ASM file", "");
            f.ShowDialog();
            var FileName = f.Name;

            if (!f.OK) return;

            if (File.Exists(NorvinoCompiler.ProjectPath + FileName + ".asm"))
            {
                MessageBox.Show("Duplicate name", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            File.WriteAllText(NorvinoCompiler.ProjectPath + FileName + ".asm",
                "; LordeNo ASM editor (www.zxasm.example) " + DateTime.Now.ToShortDateString() + "\n");
            EditModule(FileName + ".asm");
            ProjectFilesRefresh();
            ModuleSelectByName(FileName + ".asm");
        }

        /// <summary>
        /// Copies each chosen file into the project folder under its own name. A file already at
        /// that exact path, compared case-insensitively, is left as it is. When a file of that name
        /// exists, Yes overwrites it, No skips only this file, and Cancel stops the remaining
        /// copies but still refreshes the tree.
        /// </summary>
        private void importModulebinScrToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var openFileDialog = new OpenFileDialog
                {
                    InitialDirectory = NorvinoCompiler.ProjectPath, Title = "Import", FileName = "",
                    Multiselect = true,
                    Filter =
                        "All files|*.*|Assembler file|*.asm|Binary file|*.bin;*.binc;*.raw|Picture file|*.scr;*.scrc;*.jpg;*.png;*.gif"
                };

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                foreach (var file in openFileDialog.FileNames)
                {
                    var fi = new FileInfo(file);

                    if (!string.Equals(NorvinoCompiler.ProjectPath + fi.Name, file, StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(NorvinoCompiler.ProjectPath + fi.Name))
                        {
                            var result = MessageBox.Show("File \"" + fi.Name + "\" exists. Replace?", "File exists", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                            if (result == DialogResult.Yes)
                            {
                                File.Delete(NorvinoCompiler.ProjectPath + fi.Name);
                            }
                            else if (result == DialogResult.Cancel)
                            {
                                ProjectFilesRefresh(); //stop copying more files
                                return;
                            }
                            else
                                continue;
                        }
                        // Bytes are copied whole, so assembler text, binaries and pictures are
                        // handled alike.
                        var SourceFileBuffer = File.ReadAllBytes(fi.FullName);
                        File.WriteAllBytes(NorvinoCompiler.ProjectPath + fi.Name, SourceFileBuffer);
                    }
                }

                ProjectFilesRefresh();
            }
        }

        /// <summary>
        /// Deletes the file selected in the project tree after confirmation. Only nodes with an
        /// empty Name are treated as files, and main.asm is refused.
        /// </summary>
        private void deleteFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeView1.SelectedNode == null) return;
            if (treeView1.SelectedNode.Name != "") return; //tohle je modul NorvinoCompiler
            var fn = treeView1.SelectedNode.Text;
            if (fn == "main.asm")
            {
                MessageBox.Show("File \"main.asm\" can not be removed", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (MessageBox.Show("Delete " + fn + " file?", "Confirm delete", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The module open in the editor is closed before its file is removed.
                if (fn == NorvinoCompiler.EditedModule)
                {
                    CloseEditedModule();
                }

                if (File.Exists(NorvinoCompiler.ProjectPath + fn)) File.Delete(NorvinoCompiler.ProjectPath + fn);
                ProjectFilesRefresh();
            }
        }

        /// <summary>
        /// Renames the selected project file using the same name dialog as for new files. main.asm
        /// is refused as both source and target, ignoring case. A name already used by another file
        /// is refused, but a change in letter case alone is allowed, because the duplicate test
        /// ignores names equal to fn apart from case.
        /// </summary>
        private void renameFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeView1.SelectedNode == null) return;
            if (treeView1.SelectedNode.Name != "") return; //tohle je modul NorvinoCompiler
            var fn = treeView1.SelectedNode.Text;
            if (fn.ToLower() == "main.asm") return;

            var f = new NewASMform("Rename file", fn);
            f.ShowDialog();
            var newFileName = f.Name;

            if (!f.OK) return;
            if (fn == newFileName) return;
            if (fn.ToLower() == "main.asm" || newFileName.ToLower() == "main.asm")
            {
                MessageBox.Show("File \"main.asm\" can not be renamed", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (File.Exists(NorvinoCompiler.ProjectPath + newFileName) &&
                !string.Equals(fn, newFileName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Duplicate name", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (fn == NorvinoCompiler.EditedModule)
            {
                CloseEditedModule();
            }

            // If the source file no longer exists on disk, only the tree is refreshed.
            if (File.Exists(NorvinoCompiler.ProjectPath + fn)) File.Move(NorvinoCompiler.ProjectPath + fn, NorvinoCompiler.ProjectPath + newFileName);
            ProjectFilesRefresh();
        }

        #endregion

        #region Program

        /// <summary>
        /// Clears earlier error entries and hides the helper panel before starting a run.
        /// </summary>
        private void button_Run_Click(object sender, EventArgs e)
        {
            Error_listView.Items.Clear();
            Error_listView.Refresh();

            panel_AsmHelper.Visible = false;

            SW_Start();
        }

        /// <summary>
        /// Requests a build followed by a run, with RunInBasic set to 2; SW_Build uses 0 and
        /// SW_StartBas uses 1. With Z80.StartWithReset, the edited module is saved and the machine
        /// fully reset; otherwise the CPU is only paused. Build is raised last, once EditedCode
        /// holds the current editor text.
        /// </summary>
        private void SW_Start()
        {
            NorvinoCompiler.StopCompiler = true; //stop compiler

            ULA.MinReset();
            Editor.HighLight_reset();
            Editor.Refresh();
            NorvinoCompiler.ProgramCompiledOK = false;
            NorvinoCompiler.RunInBasic = 2;
            if (Z80.StartWithReset)
            {
                SaveEditedModule();
                ULA.Reset();
            }
            else
            {
                Z80.CPU_pause = true;
            }

            NorvinoCompiler.EditedCode = Editor.Text;
            RefreshCompiler = true; //true
            RefreshTimeZa = 2; //refresh for 2 second
            NorvinoCompiler.Build = true;
        }


        #endregion

        /// <summary>
        /// Clears errors the same way as Run, but only requests a build.
        /// </summary>
        private void button_ReCompile_Click(object sender, EventArgs e)
        {
            Error_listView.Items.Clear();
            Error_listView.Refresh();

            panel_AsmHelper.Visible = false;
            SW_Build();
        }

        public void ERT_Refresh()
        {
            Editor.Refresh();
        }

        /// <summary>
        /// Build-only request: unlike SW_Start, it neither resets nor pauses the emulator and does
        /// not save the module.
        /// </summary>
        private void SW_Build()
        {
            NorvinoCompiler.StopCompiler = true; //stop compiler
            Editor.HighLight_reset();
            Editor.Refresh();
            NorvinoCompiler.RunInBasic = 0;
            NorvinoCompiler.EditedCode = Editor.Text;
            RefreshCompiler = true; //true
            RefreshTimeZa = 2; //refresh for 2 second
            NorvinoCompiler.Build = true;
        }

        /// <summary>
        /// Sets RunInBasic to 1. It unpauses the CPU, stops the compiler through CompilerStop
        /// instead of the StopCompiler flag, and resets the machine before raising Build.
        /// </summary>
        private void SW_StartBas()
        {
            Editor.HighLight_reset();
            Editor.Refresh();
            Z80.CPU_pause = false;
            NorvinoCompiler.CompilerStop();
            NorvinoCompiler.EditedCode = Editor.Text;
            ULA.Reset();
            NorvinoCompiler.RunInBasic = 1;
            RefreshCompiler = true; //true
            RefreshTimeZa = 2; //refresh for 2 second
            NorvinoCompiler.Build = true;
        }

        /// <summary>
        /// The text after the first tab of the list item is taken as the label name; with no tab,
        /// IndexOf gives -1 and the whole text is used. A label from another module opens that
        /// module first, and a failed open abandons the jump. The defining line is then highlighted
        /// in light sky blue.
        /// </summary>
        private void LabelListBox_DoubleClick(object sender, EventArgs e)
        {
            if (LabelListBox.SelectedItem == null) return;
            var lbloffset = LabelListBox.SelectedItem.ToString();
            var u = NorvinoCompiler.NavestiVvyhledatIndexBezOhleduNaVykricnik(lbloffset.Substring(lbloffset.IndexOf("\t") + 1));
            if (u == -1) return;
            if (NorvinoCompiler.Labels[u].DefinedInModule != NorvinoCompiler.EditedModule &&
                !EditModule(NorvinoCompiler.Labels[u].DefinedInModule)) return;
            SelectLine(NorvinoCompiler.Labels[u].Line, NorvinoCompiler.Labels[u].DefinedInModule, Color.LightSkyBlue);
        }

        /// <summary>
        /// Shows the source line of the code at the current program counter.
        /// </summary>
        private void button_ShowPC_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            CursorNaAdresu(Z80.PC);
        }

        /// <summary>
        /// Finds the address of code generated from a module line. It returns the RealAdress of the
        /// first entry with a nonzero type whose module, compared in lower case, and LineInAsm both
        /// match, or -1 if none does. Device reports the table (0 main RAM, 1 MB03, 2 Element RAM
        /// or ROM) and Ram_Page the page. Tables are searched in that order, so main RAM wins when
        /// a line occurs in several.
        /// </summary>
        private int AdresaCursoru(out int Ram_Page, out int Device, string Module, int Line)
        {
            Device = -1;
            Ram_Page = -1;
            
            if (NorvinoCompiler.RAMinfo == null) return -1;
            Module = Module.ToLower();

            // Editor lines are zero-based while LineInAsm is one-based, matching the line - 1 used
            // in the other direction in CursorNaAdresu.
            Line = Line + 1;
            Ram_Page = -1;
            // RAMinfo is indexed [offset, page] with 16384 offsets per page; an exception while
            // reading any cell is ignored and the scan goes on.
            for (int r = 0; r < NorvinoCompiler.RAMinfo.GetLength(1); r++)
                for (int i = 0; i < 16384; i++)
                    try
                    {
                        if (NorvinoCompiler.RAMinfo[i, r].type != 0 && NorvinoCompiler.RAMinfo[i, r].Module != null &&
                            NorvinoCompiler.RAMinfo[i, r].Module.ToLower() == Module &&
                            NorvinoCompiler.RAMinfo[i, r].LineInAsm ==
                            Line)
                        {
                            Device = 0;
                            Ram_Page = r;
                            return NorvinoCompiler.RAMinfo[i, r].RealAdress;
                        }
                    }
                    catch
                    {
                    }

            if (NorvinoCompiler.MB03_RAMinfo != null)
                for (int i = 0; i < NorvinoCompiler.MB03_RAMinfo.Length; i++)
                    if (NorvinoCompiler.MB03_RAMinfo[i].type != 0 && NorvinoCompiler.MB03_RAMinfo[i].Module != null &&
                        NorvinoCompiler.MB03_RAMinfo[i].Module.ToLower() == Module &&
                        NorvinoCompiler.MB03_RAMinfo[i].LineInAsm == Line)
                    {
                        Device = 1;
                        // The MB03 and Element RAM tables are flat with 8192 entries per page, so
                        // entry 20000 lies on page 2; the Element ROM table uses 16384 entries per
                        // page.
                        Ram_Page = i / 8192;
                        return NorvinoCompiler.MB03_RAMinfo[i].RealAdress;
                    }

            if (NorvinoCompiler.ELEM_RAMinfo != null)
                for (int i = 0; i < NorvinoCompiler.ELEM_RAMinfo.Length; i++)
                    if (NorvinoCompiler.ELEM_RAMinfo[i].type != 0 && NorvinoCompiler.ELEM_RAMinfo[i].Module != null &&
                        NorvinoCompiler.ELEM_RAMinfo[i].Module.ToLower() == Module &&
                        NorvinoCompiler.ELEM_RAMinfo[i].LineInAsm ==
                        Line)
                    {
                        Device = 2;
                        Ram_Page = i / 8192;
                        return NorvinoCompiler.ELEM_RAMinfo[i].RealAdress;
                    }

            if (NorvinoCompiler.ELEM_ROMinfo != null)
                for (int i = 0; i < NorvinoCompiler.ELEM_ROMinfo.Length; i++)
                    if (NorvinoCompiler.ELEM_ROMinfo[i].type != 0 && NorvinoCompiler.ELEM_ROMinfo[i].Module != null &&
                        NorvinoCompiler.ELEM_ROMinfo[i].Module.ToLower() == Module &&
                        NorvinoCompiler.ELEM_ROMinfo[i].LineInAsm ==
                        Line)
                    {
                        // ROM matches report the same device code, 2, as Element RAM.
                        Device = 2; //rom page
                        Ram_Page = i / 16384;
                        return NorvinoCompiler.ELEM_ROMinfo[i].RealAdress;
                    }

            return -1;
        }

        
        /// <summary>
        /// Highlights a module line, first opening the module when it differs from the edited one.
        /// A null module or one ending in ".slb" is ignored, and focus moves to PicBox only while
        /// this form has focus.
        /// </summary>
        private void SelectLine(int SelLine, string Module, Color Barva)
        {
            if (Module == null || Module.Right(4) == ".slb") return;
            if (Module.ToLower() != NorvinoCompiler.EditedModule) EditModule(Module);
            Editor.LineHighlight = SelLine;
            Editor.LineFocusMiddle(Editor.LineHighlight);
            Editor.LineHighlightColor = Barva;
            if (Focused) PicBox.Focus();
        }

        /// <summary>
        /// Same highlight on the current module, but it always takes focus.
        /// </summary>
        private void SelectLine(int SelLine, Color Barva)
        {
            Editor.LineHighlight = SelLine;
            Editor.LineHighlightColor = Barva;
            Editor.LineFocusMiddle(Editor.LineHighlight);
            PicBox.Focus();
        }

        

        /// <summary>
        /// Fills the search box from a selection shorter than 50 characters, or else from the word
        /// at the cursor with one enclosing parenthesis stripped from each side, so "(ix+5)"
        /// becomes "ix+5". It then switches to the second tab and selects the box text.
        /// </summary>
        private void findReplaceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (Editor.SelectionStart >= 0 && Editor.SelectionLength > 0 && Editor.SelectionLength < 50)
                textBox_Search.Text = Editor.Text.Substring(Editor.SelectionStart, Editor.SelectionLength);
            else if (Editor.CursorPosition >= 0)
            {
                textBox_Search.Text = Editor.GetWordOnCursor();
                if (textBox_Search.Text.Length > 0 && textBox_Search.Text.Left(1) == "(") textBox_Search.Text = textBox_Search.Text.Substring(1);
                if (textBox_Search.Text.Length > 0 && textBox_Search.Text.Right(1) == ")")
                    textBox_Search.Text = textBox_Search.Text.Substring(0, textBox_Search.Text.Length - 1);
            }

            tabControl1.SelectedIndex = 1;
            textBox_Search.Focus();
            textBox_Search.SelectAll();
            panel_AsmHelper.Visible = false;
        }

        /// <summary>
        /// When Search finds nothing ahead, the cursor is set to 0 and the search repeated once,
        /// wrapping to the top. If that fails as well, the cursor returns to where it was with an
        /// empty selection.
        /// </summary>
        private void findNextToolStripMenuItem_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            if (!Search())
            {
                var LastFound = Editor.SelectionStart;
                Editor.SelectionStart = 0;

                if (!Search())
                {
                    Editor.SelectionStart = LastFound;
                    Editor.SelectionLength = 0;
                    PicBox.Focus();
                }
            }
        }

        /// <summary>
        /// Moves the editor to the source line that produced the code at a Z80 address. The address
        /// splits into an offset inside a 16 KB window (adr &amp; 0x3fff) and the window itself
        /// (adr &amp; 0xc000), which Z80.RamMap turns into a page; for example, 0xC123 gives offset
        /// 0x0123 on page RamMap[3]. On the 128 model the Element tables, and with MB03 enabled the
        /// MB03 table, replace file and line when their index is in range. With neither, a page at
        /// or beyond RAMpagesTotal, or a cell of type 0, only sets the highlight colour to light
        /// gray.
        /// </summary>
        public void CursorNaAdresu(int adr)
        {
            if (NorvinoCompiler.RAMinfo == null) return;
            var ramPos = adr & 0x3fff;
            var betadiscRamPage = adr & 0xc000;
            //zjisti rampage
            switch (betadiscRamPage)
            {
                case 0: betadiscRamPage = Z80.RamMap[0]; break;
                case 0x4000: betadiscRamPage = Z80.RamMap[1]; break;
                case 0x8000: betadiscRamPage = Z80.RamMap[2]; break;
                case 0xc000: betadiscRamPage = Z80.RamMap[3]; break;
            }

            var file = NorvinoCompiler.RAMinfo[ramPos, betadiscRamPage].Module;
            var line = NorvinoCompiler.RAMinfo[ramPos, betadiscRamPage].LineInAsm;

            if (ULA.SelectedModel == 128)
            {
                var isRom = false;
                var ElemTmpAdr = Element.GetAbsAdr(adr, out isRom);
                if (isRom)
                {
                    if (ElemTmpAdr >= 0 && NorvinoCompiler.ELEM_ROMinfo != null && ElemTmpAdr < NorvinoCompiler.ELEM_ROMinfo.Length)
                    {
                        file = NorvinoCompiler.ELEM_ROMinfo[ElemTmpAdr].Module;
                        line = NorvinoCompiler.ELEM_ROMinfo[ElemTmpAdr].LineInAsm;
                    }
                }
                else
                {
                    if (ElemTmpAdr >= 0 && NorvinoCompiler.ELEM_RAMinfo != null && ElemTmpAdr < NorvinoCompiler.ELEM_RAMinfo.Length)
                    {
                        file = NorvinoCompiler.ELEM_RAMinfo[ElemTmpAdr].Module;
                        line = NorvinoCompiler.ELEM_RAMinfo[ElemTmpAdr].LineInAsm;
                    }
                }
            }
            else if (MB03.Enable)
            {
                var BetadiscRamPos = MB03.GetAbsAdr(adr);
                if (BetadiscRamPos >= 0 && NorvinoCompiler.MB03_RAMinfo != null && BetadiscRamPos < NorvinoCompiler.MB03_RAMinfo.Length)
                {
                    file = NorvinoCompiler.MB03_RAMinfo[BetadiscRamPos].Module;
                    line = NorvinoCompiler.MB03_RAMinfo[BetadiscRamPos].LineInAsm;
                }
            }
            else
            {
                if (ULA.RAMpagesTotal <= betadiscRamPage || NorvinoCompiler.RAMinfo[ramPos, betadiscRamPage].type == 0)
                {
                    Editor.LineHighlightColor = Color.LightGray;
                    return;
                }
            }

            SelectLine(line, file, Color.LightGreen);
            // The line is one-based, so the cursor goes to the start of editor line line - 1.
            Editor.CursorPosition = Editor.GetFirstCharIndexFromLine(line - 1);
            Editor.ClearSelection();
        }

        /// <summary>
        /// Returns the compiler entry for an address, using the same window-to-page mapping as
        /// CursorNaAdresu. With MB03 enabled, its table wins when the index is in range, and a
        /// default RamInfoDef is returned when RAMinfo is null. The Element tables are not
        /// consulted here.
        /// </summary>
        public RamInfoDef GetRamInfo(int adr)
        {
            if (NorvinoCompiler.RAMinfo == null) return new RamInfoDef();
            var ramPos = adr & 0x3fff;
            var betadiscRamPage = adr & 0xc000;
            //zjisti rampage
            switch (betadiscRamPage)
            {
                case 0: betadiscRamPage = Z80.RamMap[0]; break;
                case 0x4000: betadiscRamPage = Z80.RamMap[1]; break;
                case 0x8000: betadiscRamPage = Z80.RamMap[2]; break;
                case 0xc000: betadiscRamPage = Z80.RamMap[3]; break;
            }

            if (MB03.Enable)
            {
                var BetadiscRamPos = MB03.GetAbsAdr(adr);
                if (BetadiscRamPos >= 0 && NorvinoCompiler.MB03_RAMinfo != null && BetadiscRamPos < NorvinoCompiler.MB03_RAMinfo.Length)
                    return NorvinoCompiler.MB03_RAMinfo[BetadiscRamPos];
            }

            return NorvinoCompiler.RAMinfo[ramPos, betadiscRamPage];
        }

        #region Breakpoint

        /// <summary>
        /// Toggles a breakpoint on the cursor line, marked in the text by "●" as the line's first
        /// character. The line's address is looked up before the text changes. Removing the marker
        /// deletes every breakpoint at that address and device, calling DeleteBreakpointByAdress
        /// until it returns false. Adding always inserts the marker, but registers a single-address
        /// PC breakpoint only when an address was found. Any exception ends the method silently.
        /// </summary>
        private void addRemoveBreakpointToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Editor.StoreNewUndo();
            try
            {
                var charindex = Editor.GetLineFromCharIndex(Editor.CursorPosition);
                if (charindex == -1) return;

                //vysledek breakpoint ve ram/rom
                var RamCustom = -1;

                //jaky device pri pouziti ramcustom
                var RamDevice = 0;

                //najdi adresu
                var RamCustom2 = AdresaCursoru(out RamCustom, out RamDevice, NorvinoCompiler.EditedModule, charindex);

                // From here on, charindex holds the character index of the line start, not a line
                // number.
                charindex = Editor.GetFirstCharIndexFromLine(charindex);

                if (Editor.Text.Substring(charindex, 1) == "●")
                {
                    //delete point in text
                    Editor.Text = Editor.Text.Remove(charindex, 1);
                    NorvinoCompiler.EditedCode = Editor.Text;
                    if (Editor.CursorPosition >= charindex)
                    {
                        Editor.ClearSelection();
                        //delete line from breakpoint
                        if (RamCustom2 != -1)
                        {
                            var done = true;
                            while (done) done = Z80.DeleteBreakpointByAdress(RamCustom2, RamDevice);
                        }
                    }
                }
                else
                {
                    //pokud nejsi tak add
                    if (RamCustom2 != -1)
                        Z80.AddBreakpoint(new BreakPointDef
                        {
                            ByCompiler = true, Register = "PC",
                            ValueRangeFrom = RamCustom2,
                            ValueRangeTo = RamCustom2,
                            BreakPointType = 1,
                            RamPage = RamCustom,
                            Device = RamDevice
                        });

                    Editor.Text = Editor.Text.Insert(charindex, "●");
                    NorvinoCompiler.EditedCode = Editor.Text;
                    // Moving the cursor by one keeps it on the same character after the inserted
                    // marker shifts the line.
                    Editor.CursorPosition++;
                    Editor.ClearSelection();
                }

                // Asks the debug window, when open, to refresh everything.
                if (ZXspectrumForm.Debug_Window != null) ZXspectrumForm.Debug_Window.AllRefresh = true;
            }
            catch
            {
            }
        }

        #endregion

        #region testy

        /// <summary>
        /// Jumps to the start of the selected region's line, switching modules when needed; the
        /// compiler is stopped before another module is opened. Line is one-based, so 1 is
        /// subtracted, and the line is placed at the top of the view. Exceptions are swallowed.
        /// </summary>
        private void RegionlistBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (NorvinoCompiler.RegionAsm.Length == 0) return;
                if (RegionlistBox.SelectedIndex == -1) return;
                var RegionFile = NorvinoCompiler.RegionAsm[RegionlistBox.SelectedIndex].Module;
                if (RegionFile == "") return;

                if (RegionFile != NorvinoCompiler.EditedModule)
                {
                    NorvinoCompiler.CompilerStop();
                    if (!EditModule(RegionFile)) return;
                }


                var line = NorvinoCompiler.RegionAsm[RegionlistBox.SelectedIndex].Line - 1;
                if (line < 0) return;
                Editor.SelectionStart = Editor.GetFirstCharIndexFromLine(line);
                Editor.SelectionLength = 0;
                Editor.CursorPosition = Editor.SelectionStart;
                Editor.LineFocusTop(line);

                PicBox.Focus();
            }
            catch
            {
            }
        }

        #endregion

        /// <summary>
        /// Flips the menu check and stores it in the AutoBuild setting; turning it on also requests
        /// a build at once.
        /// </summary>
        private void autoBuildToolStripMenuItem_Click(object sender, EventArgs e)
        {
            autoBuildToolStripMenuItem.Checked = !autoBuildToolStripMenuItem.Checked;
            Properties.Settings.Default.AutoBuild = autoBuildToolStripMenuItem.Checked;
            if (Properties.Settings.Default.AutoBuild)
            {
                SW_Build();
            }
        }

        private void autoCheckToolStripMenuItem_Click(object sender, EventArgs e)
        {
            autoCheckToolStripMenuItem.Checked = !autoCheckToolStripMenuItem.Checked;
            Properties.Settings.Default.AutoCheck = autoCheckToolStripMenuItem.Checked;
        }

        /// <summary>
        /// Stores the flag in the setting and passes it to the compiler, then sets RefreshTimeZa as
        /// a build request does.
        /// </summary>
        private void autoReplaceJRJPToolStripMenuItem_Click(object sender, EventArgs e)
        {
            autoReplaceJRJPToolStripMenuItem.Checked = !autoReplaceJRJPToolStripMenuItem.Checked;
            Properties.Settings.Default.AutoJrJp = autoReplaceJRJPToolStripMenuItem.Checked;
            NorvinoCompiler.AutoJrJpReplace = autoReplaceJRJPToolStripMenuItem.Checked;
            RefreshTimeZa = 2; //refresh for 2 second
        }


        /// <summary>
        /// Jumps to the definition of the label under the cursor. The word spans the nearest
        /// characters from RozdelovaciZnaky2 on each side, with tabs removed, and a space appended
        /// to the text lets a word at the very end find its end. Labels defined in ".slb" modules
        /// are not opened.
        /// </summary>
        private void findLabelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                //najdi step napred
                var StepCursorPosition = Editor.CursorPosition;
                if (Editor.Text.Length < StepCursorPosition) return;


                var FirstChar = Editor.Text.LastIndexOfAny(RozdelovaciZnaky2, StepCursorPosition - 1);
                if (FirstChar == -1) return;
                var LastChar = (Editor.Text + " ").IndexOfAny(RozdelovaciZnaky2, StepCursorPosition);

                var ZnacVelkaPismena2 = Editor.Text.Substring(FirstChar + 1, LastChar - FirstChar - 1);
                ZnacVelkaPismena2 = ZnacVelkaPismena2.Replace("\t", "");

                if (ZnacVelkaPismena2.Left(1) == ".")
                {
                    //najdi predchozi globan start permanentniho labelu
                    var CursorLine = Editor.GetLineFromCharIndex(StepCursorPosition) + 1;
                    // A word starting with "." gets the prefix of the nearest global label at or
                    // above the cursor line in this module; CursorLine is one-based to match label
                    // lines.
                    var FoundGlobal = -1;
                    // Among this module's labels at or before the cursor line whose names do not
                    // start with ".", the one on the highest line wins, and on a tie the later one
                    // does.
                    for (var i = 0; i < NorvinoCompiler.Labels.Length; i++)
                        if (NorvinoCompiler.Labels[i].DefinedInModule == NorvinoCompiler.EditedModule &&
                            NorvinoCompiler.Labels[i].Line <= CursorLine && NorvinoCompiler.Labels[i].Name.Left(1) != ".")
                        {
                            if (FoundGlobal == -1)
                                FoundGlobal = i;
                            else if (NorvinoCompiler.Labels[i].Line >= NorvinoCompiler.Labels[FoundGlobal].Line) FoundGlobal = i;
                        }

                    //pokud jsme nasli globalni, changne se lokalni promenna na globalni + lokalni...
                    if (FoundGlobal != -1)
                    {
                        var posun = NorvinoCompiler.Labels[FoundGlobal].Name.IndexOf(".");
                        if (posun == -1) ZnacVelkaPismena2 = NorvinoCompiler.Labels[FoundGlobal].Name + ZnacVelkaPismena2;
                        else ZnacVelkaPismena2 = NorvinoCompiler.Labels[FoundGlobal].Name.Left(posun) + ZnacVelkaPismena2; //doplni tecku v nazvu promenne
                    }
                }

                var w = NorvinoCompiler.NavestiVvyhledatIndexBezOhleduNaVykricnik(ZnacVelkaPismena2);
                if (w == -1) return;
                if (NorvinoCompiler.Labels[w].DefinedInModule.Right(4) == ".slb") //nemá smysl otevírat SLB file
                    return;
                SelectLine(NorvinoCompiler.Labels[w].Line, NorvinoCompiler.Labels[w].DefinedInModule, Color.LightGray);
                // Label lines are one-based, so the cursor goes to the start of editor line Line -
                // 1.
                Editor.CursorPosition = Editor.GetFirstCharIndexFromLine(NorvinoCompiler.Labels[w].Line - 1);
                Editor.ClearSelection();
            }
            catch
            {
            }
        }
    }
