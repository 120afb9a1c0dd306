/*
 * Connects the assembler editor to the compiler and the emulated CPU. Build, build-and-start and
 * start-from-BASIC only set shared LnxCompiler fields (EditedCode, RunInBasic, Build) plus
 * RefreshCompiler and RefreshTimeZa, with the Build flag raised last. Editor lines and CPU
 * addresses are mapped both ways through the compiler's info tables, searched in the order paged
 * RAM, MB03, ELEM; this mapping drives breakpoint markers, PC highlighting and label jumps. The
 * rest handles search, label navigation, an autocomplete popup fed by keystrokes, and a per-module
 * archive of caret position and undo state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LordeNo
{
    public partial class AssemblerEditor : Form // editor kodu
    {
        /// <summary>
        /// Build-and-start sets RunInBasic to 2, while SW_Build uses 0 and SW_StartBas uses 1.
        /// EditedCode is assigned before Build is raised, so the request carries the current editor
        /// text.
        /// </summary>
        private void SW_Start() // kompilace
        {
            LnxCompiler.StopCompiler = true;

            // ULA.MinReset runs on every start. The full ULA.Reset below only follows when
            // Z80.StartWithReset is set.
            ULA.MinReset();

            // Clearing the highlight and repainting removes the previous PC or breakpoint line
            // colour before the new build.
            ERT.HighLight_reset();
            ERT.Refresh();
            // tim by se mel vypnout cpu a v kompilatoru se to zapne
            LnxCompiler.ProgramCompiledOK = false;
            LnxCompiler.RunInBasic = 2;
            // With StartWithReset the edited module is saved first and the machine fully reset.
            // Without it the CPU is only paused, keeping its current state.
            if (Z80.StartWithReset)
            {
                SaveEditedModule();
                ULA.Reset();
            }
            else
                Z80.CPU_pause = true;

            LnxCompiler.EditedCode = ERT.Text;
            // RefreshCompiler and RefreshTimeZa are set the same way in all three entry points,
            // just before Build.
            RefreshCompiler = true;
            RefreshTimeZa = 2;
            LnxCompiler.Build = true;
        }

        /// <summary>
        /// Clears the old error list and repaints it at once, hides the autocomplete popup, then
        /// requests a plain build.
        /// </summary>
        private void button_ReCompile_Click(object sender, System.EventArgs e)
        {
            Error_listView.Items.Clear();
            Error_listView.Refresh();
            panel_AsmHelper.Visible = false;
            SW_Build();
        }

        /// <summary>
        /// Public wrapper so code outside this form can repaint the editor.
        /// </summary>
        public void ERT_Refresh()
        {
            ERT.Refresh();
        }

        /// <summary>
        /// Plain build with RunInBasic 0. Unlike the two start variants, it touches neither ULA nor
        /// Z80.
        /// </summary>
        private void SW_Build() // kompilace
        {
            LnxCompiler.StopCompiler = true;

            ERT.HighLight_reset();
            ERT.Refresh();
            LnxCompiler.RunInBasic = 0;
            LnxCompiler.EditedCode = ERT.Text;
            RefreshCompiler = true;
            RefreshTimeZa = 2;
            LnxCompiler.Build = true;
        }

        /// <summary>
        /// Start from BASIC sets RunInBasic to 1. Unlike SW_Start, it always unpauses the CPU and
        /// fully resets the ULA, and it stops the compiler through CompilerStop rather than the
        /// StopCompiler flag.
        /// </summary>
        private void SW_StartBas() // kompilace + start z basicu
        {
            ERT.HighLight_reset();
            ERT.Refresh();

            Z80.CPU_pause = false;
            LnxCompiler.CompilerStop();

            LnxCompiler.EditedCode = ERT.Text;
            ULA.Reset();
            LnxCompiler.RunInBasic = 1;
            RefreshCompiler = true;
            RefreshTimeZa = 2;
            LnxCompiler.Build = true;
        }

        /// <summary>
        /// List items carry text before a tab, and only the part after the first tab is looked up.
        /// With no tab, IndexOf gives -1 and Substring(0) uses the whole item.
        /// </summary>
        private void LabelListBox_DoubleClick(object sender, System.EventArgs e)
        {
            if (LabelListBox.SelectedItem == null) return;
            string LabelName = LabelListBox.SelectedItem.ToString();
            int LabelIndex = LnxCompiler.NavestiVvyhledatIndexBezOhleduNaVykricnik(LabelName.Substring(LabelName.IndexOf("\t") + 1));
            if (LabelIndex == -1) return;
            // A label from another module first opens that module; if EditModule returns false the
            // jump is abandoned.
            if (!(LnxCompiler.Labels[LabelIndex].DefinedInModule == LnxCompiler.EditedModule))
                if (!EditModule(LnxCompiler.Labels[LabelIndex].DefinedInModule)) return;
            // LightSkyBlue marks label jumps from the list; PC highlighting uses LightGreen and
            // findLabel uses LightGray.
            SelectLine(LnxCompiler.Labels[LabelIndex].Line, LnxCompiler.Labels[LabelIndex].DefinedInModule, System.Drawing.Color.LightSkyBlue);
        }

        private void button_ShowPC_Click(object sender, System.EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            CursorNaAdresu(Z80.PC);
        }

        /// <summary>
        /// Scans the compiler's address tables for the first byte whose module (compared
        /// lowercased) and LineInAsm match, and returns its RealAdress, or -1. Device becomes 0 for
        /// paged RAM/ROM, 1 for MB03 and 2 for ELEM. Ram_Page is the RAMinfo column, or the flat
        /// index divided by the device's page size. Both outs stay -1 on a miss.
        /// </summary>
        private int AdresaCursoru(out int Ram_Page, out int Device, string Module, int Line) // vraci adresu podle line
        {
            Device = -1;
            Ram_Page = -1;
            if (LnxCompiler.RAMinfo == null) return -1;

            Module = Module.ToLower();
            // LineInAsm is one-based while callers pass zero-based editor line indices, the same
            // offset CursorNaAdresu removes with LabelLine - 1.
            Line++;

            Ram_Page = -1;
            // The outer loop walks pages (the second dimension) and the inner loop the 16384
            // offsets of one page. When the same line produced bytes in several pages, the lowest
            // page wins.
            for (int e = 0; e < LnxCompiler.RAMinfo.GetLength(1); e++)
                for (int a = 0; a < 16384; a = a + 1)
                {
                    // An exception on any entry is swallowed and the scan moves on to the next
                    // offset.
                    try
                    {
                        // Type 0 marks an offset with no compiled byte, so such entries never
                        // match.
                        if (LnxCompiler.RAMinfo[a, e].type != 0 && LnxCompiler.RAMinfo[a, e].Module != null && LnxCompiler.RAMinfo[a, e].Module.ToLower() == Module && LnxCompiler.RAMinfo[a, e].LineInAsm == Line)
                        {
                            Device = 0; // rom/ram
                            Ram_Page = e;
                            return LnxCompiler.RAMinfo[a, e].RealAdress;
                        }
                    }
                    catch { } // chybnou polozku preskoci
                }

            if (LnxCompiler.MB03_RAMinfo != null)
                for (int a = 0; a < LnxCompiler.MB03_RAMinfo.Length; a++)
                    if (LnxCompiler.MB03_RAMinfo[a].type != 0 && LnxCompiler.MB03_RAMinfo[a].Module != null && LnxCompiler.MB03_RAMinfo[a].Module.ToLower() == Module && LnxCompiler.MB03_RAMinfo[a].LineInAsm == Line)
                    {
                        Device = 1; // mb03 page
                        // MB03 pages are 8192 bytes here, so flat index 20000 gives page 2.
                        Ram_Page = a / 8192;
                        return LnxCompiler.MB03_RAMinfo[a].RealAdress;
                    }

            if (LnxCompiler.ELEM_RAMinfo != null)
                for (int a = 0; a < LnxCompiler.ELEM_RAMinfo.Length; a++)
                    if (LnxCompiler.ELEM_RAMinfo[a].type != 0 && LnxCompiler.ELEM_RAMinfo[a].Module != null && LnxCompiler.ELEM_RAMinfo[a].Module.ToLower() == Module && LnxCompiler.ELEM_RAMinfo[a].LineInAsm == Line)
                    {
                        Device = 2; // ELEM
                        // ELEM RAM uses 8192-byte pages like MB03 and is searched before ELEM ROM.
                        Ram_Page = a / 8192;
                        return LnxCompiler.ELEM_RAMinfo[a].RealAdress;
                    }

            if (LnxCompiler.ELEM_ROMinfo != null)
                for (int a = 0; a < LnxCompiler.ELEM_ROMinfo.Length; a++)
                    if (LnxCompiler.ELEM_ROMinfo[a].type != 0 && LnxCompiler.ELEM_ROMinfo[a].Module != null && LnxCompiler.ELEM_ROMinfo[a].Module.ToLower() == Module && LnxCompiler.ELEM_ROMinfo[a].LineInAsm == Line)
                    {
                        Device = 2; // ELEM
                        // ELEM ROM pages are 16384 bytes, so index 40000 gives page 2.
                        Ram_Page = a / 16384;
                        return LnxCompiler.ELEM_ROMinfo[a].RealAdress;
                    }

            return -1;
        }

        /// <summary>
        /// Opens Module in the editor first when it differs from EditedModule (compared
        /// lowercased), then highlights SelLine and centres it. Null modules and ".slb" modules are
        /// ignored. Focus moves to PicBox only when this form already has focus, so a jump started
        /// from another window does not take focus away.
        /// </summary>
        private void SelectLine(int SelLine, string Module, System.Drawing.Color Barva) // rozsviti zadanou radku v asm editoru, (kdyz jiny soubor na jine pri vicesouborovem asm...)
        {
            if (Module == null || Module.Right(4) == ".slb") return;

            if (Module.ToLower() != LnxCompiler.EditedModule) EditModule(Module);

            ERT.LineHighlight = SelLine;
            ERT.LineFocusMiddle(ERT.LineHighlight);
            ERT.LineHighlightColor = Barva;

            if (Focused) PicBox.Focus();
        }

        /// <summary>
        /// Same highlight without switching modules. The colour is set before scrolling, and PicBox
        /// always takes focus.
        /// </summary>
        private void SelectLine(int SelLine, System.Drawing.Color Barva) // rozsviti zadanou radku v asm editoru
        {
            ERT.LineHighlight = SelLine;
            ERT.LineHighlightColor = Barva;
            ERT.LineFocusMiddle(ERT.LineHighlight);
            PicBox.Focus();
        }

        /// <summary>
        /// Seeds the search box. A selection of 1 to 49 characters is copied as is. Otherwise the
        /// word at the caret is used, with one leading "(" and one trailing ")" stripped, so
        /// "(buffer)" becomes "buffer".
        /// </summary>
        private void findReplaceToolStripMenuItem_Click(object sender, System.EventArgs e)
        {

            if (ERT.SelectionStart >= 0 && ERT.SelectionLength > 0 && ERT.SelectionLength < 50)
                textBox_Search.Text = ERT.Text.Substring(ERT.SelectionStart, ERT.SelectionLength);
            else
                if (ERT.CursorPosition >= 0)
            {
                textBox_Search.Text = ERT.GetWordOnCursor();
                if (textBox_Search.Text.Length > 0 && textBox_Search.Text.Left(1) == "(") textBox_Search.Text = textBox_Search.Text.Substring(1);
                if (textBox_Search.Text.Length > 0 && textBox_Search.Text.Right(1) == ")") textBox_Search.Text = textBox_Search.Text.Substring(0, textBox_Search.Text.Length - 1);
            }

            // Tab 1 holds the search controls. The text is selected so that typing replaces it.
            tabControl1.SelectedIndex = 1;
            textBox_Search.Focus();
            textBox_Search.SelectAll();
            panel_AsmHelper.Visible = false;
        }

        /// <summary>
        /// Search wraps around: when nothing is found from the caret, it retries from offset 0. If
        /// that also fails, the original caret is restored with no selection.
        /// </summary>
        private void findNextToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            if (!Search()) // pokud nenalezeno
            {
                // hledam od zacatku
                int StartPoz = ERT.SelectionStart;
                ERT.SelectionStart = 0;
                if (!Search()) // pokud taky nenalezeno
                {
                    ERT.SelectionStart = StartPoz;
                    ERT.SelectionLength = 0;
                    PicBox.Focus();
                }
            }
        }

        /// <summary>
        /// Can be called from any thread. FollowPcPending coalesces requests so that at most one
        /// FollowPC_Now is queued on the UI thread at a time; further calls return until it runs.
        /// </summary>
        public void RequestFollowPC()
        {
            // BeginInvoke needs a window handle, so without one, or after disposal, the request is
            // dropped.
            if (!IsHandleCreated || IsDisposed)
                return;

            // Exchange sets the flag and returns its old value; 1 means a callback is already
            // queued.
            if (Interlocked.Exchange(ref FollowPcPending, 1) == 1)
                return;

            try
            {
                BeginInvoke(new System.Action(() =>
                {
                    // The flag is cleared before the work runs, so a request arriving during
                    // FollowPC_Now queues one more pass instead of being lost.
                    Interlocked.Exchange(ref FollowPcPending, 0);
                    if (ERT != null && !IsDisposed)
                        ERT.FollowPC_Now();
                }));
            }
            catch
            {
                // If BeginInvoke throws, for example because the handle was destroyed after the
                // check, the flag is reset so later requests are not blocked forever.
                Interlocked.Exchange(ref FollowPcPending, 0);
            }
        }

        /// <summary>
        /// Finds the source line for a CPU address, highlights it in LightGreen and puts the caret
        /// at the start of that line. Paged RAM info is read first. With model 128 the ELEM tables
        /// override it; otherwise, with MB03 enabled, the MB03 table does. With neither, an address
        /// whose page is out of range or has no compiled byte only greys the highlight and returns.
        /// </summary>
        public void CursorNaAdresu(int adr) // zvyrazni adresu v editoru
        {
            if (LnxCompiler.RAMinfo == null) return;
            // The low 14 bits are the offset within a 16 KB slot, and the top two bits pick the
            // slot, which is mapped to a page through Z80.RamMap. Example: 0xC123 gives offset 291
            // and slot 49152, so page RamMap[3].
            int a = adr & 16383;
            int d = adr & 49152;
            switch (d)
            {
                case 0: d = Z80.RamMap[0]; break;
                case 16384: d = Z80.RamMap[1]; break;
                case 32768: d = Z80.RamMap[2]; break;
                case 49152: d = Z80.RamMap[3]; break;
            }
            string LabelModule = LnxCompiler.RAMinfo[a, d].Module;
            int LabelLine = LnxCompiler.RAMinfo[a, d].LineInAsm;

            // ELEM280k?
            if (ULA.SelectedModel == 128)
            {
                // Element.GetAbsAdr reports whether the address falls in ROM, which chooses the
                // ELEM table to read. A negative or out-of-range index leaves the RAMinfo values
                // in place.
                bool IsRom;
                int DevAdr = Element.GetAbsAdr(adr, out IsRom);
                if (IsRom)
                {
                    if (DevAdr >= 0 && LnxCompiler.ELEM_ROMinfo != null && DevAdr < LnxCompiler.ELEM_ROMinfo.Length)
                    {
                        LabelModule = LnxCompiler.ELEM_ROMinfo[DevAdr].Module;
                        LabelLine = LnxCompiler.ELEM_ROMinfo[DevAdr].LineInAsm;
                    }
                }
                else
                {
                    if (DevAdr >= 0 && LnxCompiler.ELEM_RAMinfo != null && DevAdr < LnxCompiler.ELEM_RAMinfo.Length)
                    {
                        LabelModule = LnxCompiler.ELEM_RAMinfo[DevAdr].Module;
                        LabelLine = LnxCompiler.ELEM_RAMinfo[DevAdr].LineInAsm;
                    }
                }
            }
            else
            if (MB03.Enable)
            {
                int DevAdr = MB03.GetAbsAdr(adr);
                if (DevAdr >= 0 && LnxCompiler.MB03_RAMinfo != null && DevAdr < LnxCompiler.MB03_RAMinfo.Length)
                {
                    LabelModule = LnxCompiler.MB03_RAMinfo[DevAdr].Module;
                    LabelLine = LnxCompiler.MB03_RAMinfo[DevAdr].LineInAsm;
                }
            }
            else
            if (ULA.RAMpagesTotal <= d || LnxCompiler.RAMinfo[a, d].type == 0)
            {
                ERT.LineHighlightColor = System.Drawing.Color.LightGray;
                return;
            }

            SelectLine(LabelLine, LabelModule, System.Drawing.Color.LightGreen);
            // LabelLine is one-based, hence the -1 to get the editor's first character index of
            // that line.
            ERT.CursorPosition = ERT.GetFirstCharIndexFromLine(LabelLine - 1);
            ERT.ClearSelection();
        }

        /// <summary>
        /// Uses the same address split as CursorNaAdresu, but only the MB03 table can override the
        /// paged RAM entry. With no RAMinfo, a fresh default RamInfoDef is returned.
        /// </summary>
        public RamInfoDef GetRamInfo(int adr) // vraci tam v jakem modulu a na jakem radku se prave program nachazi
        {
            if (LnxCompiler.RAMinfo == null) return new RamInfoDef();

            int a = adr & 16383;
            int d = adr & 49152;
            switch (d)
            {
                case 0: d = Z80.RamMap[0]; break;
                case 16384: d = Z80.RamMap[1]; break;
                case 32768: d = Z80.RamMap[2]; break;
                case 49152: d = Z80.RamMap[3]; break;
            }

            if (MB03.Enable)
            {
                int DevAdr = MB03.GetAbsAdr(adr);
                if (DevAdr >= 0 && LnxCompiler.MB03_RAMinfo != null && DevAdr < LnxCompiler.MB03_RAMinfo.Length)
                {
                    return LnxCompiler.MB03_RAMinfo[DevAdr];
                }
            }

            // RAM
            return LnxCompiler.RAMinfo[a, d];
        }

        /// <summary>
        /// Toggles a breakpoint on the caret line. A "●" at the line start is the marker in the
        /// text, and the matching CPU breakpoint is added or removed at the address AdresaCursoru
        /// finds for that line. The text changes either way, but the CPU side only changes when
        /// that address is not -1. Any exception ends the toggle silently.
        /// </summary>
        private void addRemoveBreakpointToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            ERT.StoreNewUndo(); // dam si k dispozici kdyby to slo dat zpet

            try
            {
                int line = ERT.GetLineFromCharIndex(ERT.CursorPosition);
                if (line == -1) return;

                // vypocita si absolutni adresy na radku
                int Ram_Page;
                int Device;
                // The address is looked up before the text changes. The line index stays valid
                // because only a single non-newline character is added or removed.
                int RamAdr = AdresaCursoru(out Ram_Page, out Device, LnxCompiler.EditedModule, line);

                // From here on, line holds a character index rather than a line number.
                line = ERT.GetFirstCharIndexFromLine(line); // first line char index

                if (ERT.Text.Substring(line, 1) == "●")
                {
                    ERT.Text = ERT.Text.Remove(line, 1);
                    // EditedCode is kept in step with the editor text after each edit.
                    LnxCompiler.EditedCode = ERT.Text;
                    if (ERT.CursorPosition >= line)
                    {
                        ERT.ClearSelection();
                        // zrusim breakpoint - je mozne i vice breakpointu na jednom miste
                        if (RamAdr != -1)
                        {
                            bool btn;
                            // Repeats while DeleteBreakpointByAdress returns true, so all
                            // breakpoints sharing that address and device go.
                            do
                            {
                                btn = Z80.DeleteBreakpointByAdress(RamAdr, Device);
                            } while (btn);
                        }
                    }
                }
                else
                {
                    // Breakpoints made here are flagged ByCompiler and match PC equal to RamAdr on
                    // the given page and device.
                    if (RamAdr != -1) Z80.AddBreakpoint(new BreakPointDef() { ByCompiler = true, RegisterId = Z80.RegisterType.PC, ValueRangeFrom = RamAdr, ValueRangeTo = RamAdr, BreakPointType = 1, RamPage = Ram_Page, Device = Device });
                    ERT.Text = ERT.Text.Insert(line, "●");
                    LnxCompiler.EditedCode = ERT.Text;
                    // The caret moves right by one so it stays on the same character after the
                    // marker is inserted before it.
                    ERT.CursorPosition++;
                    ERT.ClearSelection();
                }
                // Tells the debug window, when it is open, to refresh everything after the change.
                if (ZXspectrumForm.Debug_Window != null) ZXspectrumForm.Debug_Window.AllRefresh = true;
            }
            catch { }
        }

        private void RegionlistBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            try
            {
                if (LnxCompiler.RegionAsm.Length == 0) return;
                if (RegionlistBox.SelectedIndex == -1) return;
                string Modul = LnxCompiler.RegionAsm[RegionlistBox.SelectedIndex].Module;
                if (Modul == "") return;
                if (Modul != LnxCompiler.EditedModule)
                {
                    LnxCompiler.CompilerStop();
                    if (!EditModule(Modul)) return; // nejde ulozit stavajici
                }

                int line = LnxCompiler.RegionAsm[RegionlistBox.SelectedIndex].Line - 1;
                if (line < 0) return;
                ERT.SelectionStart = ERT.GetFirstCharIndexFromLine(line);
                ERT.SelectionLength = 0;
                ERT.CursorPosition = ERT.SelectionStart;
                ERT.LineFocusTop(line);
                PicBox.Focus();
            }
            catch { }
        }

        /// <summary>
        /// Turning the option on starts a build straight away; turning it off only stores the
        /// setting.
        /// </summary>
        private void autoBuildToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            autoBuildToolStripMenuItem.Checked = !autoBuildToolStripMenuItem.Checked;
            LordeNo.Properties.Settings.Default.AutoBuild = autoBuildToolStripMenuItem.Checked;
            if (LordeNo.Properties.Settings.Default.AutoBuild) SW_Build();
        }

        /// <summary>
        /// The setting and the editor's ShowCallCounter follow the menu check, then the editor
        /// repaints.
        /// </summary>
        private void callCounterToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            callCounterToolStripMenuItem.Checked = !callCounterToolStripMenuItem.Checked;
            LordeNo.Properties.Settings.Default.CallCounter = callCounterToolStripMenuItem.Checked;
            ERT.ShowCallCounter = callCounterToolStripMenuItem.Checked;
            ERT.Refresh();
        }

        private void autoCheckToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            autoCheckToolStripMenuItem.Checked = !autoCheckToolStripMenuItem.Checked;
            LordeNo.Properties.Settings.Default.AutoCheck = autoCheckToolStripMenuItem.Checked;
        }

        /// <summary>
        /// Besides saving the setting, this switches the compiler option immediately and sets
        /// RefreshTimeZa to 2, as the build entry points do.
        /// </summary>
        private void autoReplaceJRJPToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            autoReplaceJRJPToolStripMenuItem.Checked = !autoReplaceJRJPToolStripMenuItem.Checked;
            LordeNo.Properties.Settings.Default.AutoJrJp = autoReplaceJRJPToolStripMenuItem.Checked;
            LnxCompiler.AutoJrJpReplace = autoReplaceJRJPToolStripMenuItem.Checked;
            RefreshTimeZa = 2;
        }

        /// <summary>
        /// Goes to the definition of the label under the caret. The word is the text strictly
        /// between the nearest RozdelovaciZnaky2 characters before and after the caret, with tabs
        /// removed. A word starting with "." is completed by prefixing its owning global label.
        /// Definitions in ".slb" modules are skipped. Any exception, for instance with the caret at
        /// offset 0, ends the lookup silently.
        /// </summary>
        private void findLabelToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            try
            {
                int Pozice = ERT.CursorPosition;
                if (ERT.Text.Length < Pozice) return;
                int PoziceTextu1 = ERT.Text.LastIndexOfAny(RozdelovaciZnaky2, Pozice - 1);
                if (PoziceTextu1 == -1) return;

                // A space is appended so the forward search has one more character to examine past
                // the end of the text.
                int PoziceTextu2 = (ERT.Text + " ").IndexOfAny(RozdelovaciZnaky2, Pozice);
                string HledNavesti = ERT.Text.Substring(PoziceTextu1 + 1, PoziceTextu2 - PoziceTextu1 - 1);

                HledNavesti = HledNavesti.Replace("\t", "");

                // zda je to lokální
                if (HledNavesti.Left(1) == ".") // label to bylo lokální, tak ho časem doplním před něj
                {
                    // Labels store one-based lines, so the caret line index gets +1 for the
                    // comparison.
                    int line = ERT.GetLineFromCharIndex(Pozice) + 1;
                    int LastIndex = -1;
                    // Picks the non-local label in this module with the greatest Line that is not
                    // after the caret. On equal lines, the later array entry wins because of >=.
                    for (int a = 0; a < LnxCompiler.Labels.Length; a++)
                    {
                        //                     label.in sam modul                            label je o radek vyse
                        if (LnxCompiler.Labels[a].DefinedInModule == LnxCompiler.EditedModule && LnxCompiler.Labels[a].Line <= line && LnxCompiler.Labels[a].Name.Left(1) != ".")
                            if (LastIndex == -1) LastIndex = a;
                            else
                                if (LnxCompiler.Labels[a].Line >= LnxCompiler.Labels[LastIndex].Line) LastIndex = a;
                    }
                    if (LastIndex != -1)
                    {
                        // The owner's name up to its first "." is used, so an owner of "draw" or
                        // "draw.inner" both turn ".loop" into "draw.loop".
                        int x = LnxCompiler.Labels[LastIndex].Name.IndexOf(".");
                        if (x == -1)
                            HledNavesti = LnxCompiler.Labels[LastIndex].Name + HledNavesti;
                        else
                            HledNavesti = LnxCompiler.Labels[LastIndex].Name.Left(x) + HledNavesti;
                    }
                }

                int Index = LnxCompiler.NavestiVvyhledatIndexBezOhleduNaVykricnik(HledNavesti);
                if (Index == -1) return;
                // fake label?
                if (LnxCompiler.Labels[Index].DefinedInModule.Right(4) == ".slb") return;

                SelectLine(LnxCompiler.Labels[Index].Line, LnxCompiler.Labels[Index].DefinedInModule, System.Drawing.Color.LightGray);
                ERT.CursorPosition = ERT.GetFirstCharIndexFromLine(LnxCompiler.Labels[Index].Line - 1);
                ERT.ClearSelection();
            }
            catch { }
        }

        /// <summary>
        /// Autocomplete driven by each key press. Escape hides the popup, and while it shows a
        /// selection, typing ) * + - . or / accepts it. Otherwise the text from line start to caret
        /// decides what to list, plus the typed character unless it is backspace (8). Lines are
        /// read as label, tab, operation, tab, operands. A ";" anywhere in that text means the
        /// caret is in a comment, so nothing is offered.
        /// </summary>
        private void Helper(KeyPressEventArgs e)
        {
            try
            {
                // zavrit
                if (e.KeyChar == 27)
                {
                    panel_AsmHelper.Visible = false;
                    return;
                }

                // nahradit sipky autocomplete listbox
                if (panel_AsmHelper.Visible && listBox_navesti2.SelectedIndex != -1)
                    switch (e.KeyChar)
                    {
                        case ')':
                        case '*':
                        case '+':
                        case '-':
                        case '.':
                        case '/':
                            ReplaceFastWord(); return;
                    }

                int line = ERT.SelectionStart;
                line = ERT.GetLineFromCharIndex(line) ;
                line = ERT.GetFirstCharIndexFromLine(line) ;
                if (line < 0) return;

                string neco;
                if (e.KeyChar != 8)
                    neco = ERT.Text.Substring(line, (ERT.SelectionStart - line)) + e.KeyChar.ToString();
                else
                    neco = ERT.Text.Substring(line, (ERT.SelectionStart - line)); // zmacknuto mazani

                if (neco.LastIndexOf(";") != -1) return; // komentar

                // zjistim si radku
                int a = neco.IndexOf("\t");
                // No tab before the caret means the caret is still in the label column, so nothing
                // is suggested.
                if (a == -1) return;
                neco = neco.Substring(a + 1); // jen ta operace

                // jen ta operace
                a = neco.IndexOf("\t");
                // The operation is the text up to the next tab, or to the end, lowercased:
                // "start\tld\thl" gives "ld".
                if (a == -1) a = neco.Length;
                string operace = neco.Substring(0, a).ToLower();

                // puvodni text .. jen posledni slovo
                a = neco.LastIndexOfAny(RozdelovaciZnaky);
                // The fragment is what follows the last RozdelovaciZnaky character; without one
                // there is nothing to complete.
                if (a == -1) return;

                neco = neco.Substring(a + 1).ToLower();

                // These operations take labels as operands, so label names are offered.
                if (operace == "jr" || operace == "jp" || operace == "call" || operace == "c_jump" || operace == "c_call" || operace == "ld" || operace == "defb" || operace == "defw" || operace == "defs" || operace == "defm" || operace == "cp" || operace == "equ" || operace == "ent" || operace == "defg")
                {
                    label_autoLabel.Text = "Labels:";
                    listBox_navesti2.Items.Clear();
                    // First pass: AutoLabels entries starting with "!" are listed first, with the
                    // "!" removed. Matching is a case-insensitive substring test and needs at
                    // least two typed characters.
                    foreach (string value in LnxCompiler.AutoLabels)
                    {
                        bool local = true;
                        if (value.Left(1) != "!") local = false;
                        if (local && neco.Length > 1 && value.ToLower().IndexOf(neco) != -1)
                        {
                            // automaticky si dopocitam lokální navesti
                            int x = value.LastIndexOf(".");
                            if (x == -1)
                                listBox_navesti2.Items.Add(value.Replace("!", ""));
                            else
                            {
                                string y = value.Substring(x).Replace("!", "");
                                bool imaThere = false;
                                foreach (object mystr in listBox_navesti2.Items) if ((string)mystr == y) imaThere = true;
                                if (!imaThere) listBox_navesti2.Items.Add(y);
                            }

                            panel_AsmHelper.Visible = true;
                        }
                    }
                    // Second pass adds every matching entry, "!" ones included, using the same
                    // dot-tail rule; de-duplication applies only to tails.
                    foreach (string value in LnxCompiler.AutoLabels)
                    {
                        if (neco.Length > 1 && value.ToLower().IndexOf(neco) != -1)
                        {
                            // automaticky si dopocitam lokální navesti
                            int x = value.LastIndexOf(".");
                            if (x == -1)
                                listBox_navesti2.Items.Add(value);
                            else
                            {
                                string y = value.Substring(x);
                                bool imaThere = false;
                                foreach (object mystr in listBox_navesti2.Items) if ((string)mystr == y) imaThere = true;
                                if (!imaThere) listBox_navesti2.Items.Add(y);
                            }
                            panel_AsmHelper.Visible = true;
                        }
                    }
                }

                // For include and incbin, the project tree's module names are offered, skipping "
                // " and "main.asm"; an empty fragment lists them all. include also offers every
                // entry of Moduly. The popup is hidden first and shown again only if something was
                // added.
                if (operace == "include" || operace == "incbin")
                {
                    label_autoLabel.Text = "Modules:";
                    listBox_navesti2.Items.Clear(); panel_AsmHelper.Visible = false;
                    foreach (TreeNode SrcModule in treeView1.Nodes)
                        foreach (TreeNode Modul in SrcModule.Nodes)
                        {
                            if (Modul.Text == " " || Modul.Text == "main.asm") continue;
                            if (Modul.Text.ToLower().IndexOf(neco) != -1 || neco.Length == 0)
                            {
                                listBox_navesti2.Items.Add(Modul.Text);
                                panel_AsmHelper.Visible = true;
                            }
                        }
                    if (operace == "include")
                    {
                        foreach (string tvNode in Moduly)
                        {
                            if (tvNode.ToLower().IndexOf(neco) != -1 || neco.Length == 0)
                            {
                                listBox_navesti2.Items.Add(tvNode);
                                panel_AsmHelper.Visible = true;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        private void AssemblerEditor_Resize(object sender, System.EventArgs e)
        {
            ResizeRecalc();
        }

        /// <summary>
        /// Keeps the popup 220 pixels from the right and 226 from the bottom of PicBox.
        /// </summary>
        private void ResizeRecalc()
        {
            panel_AsmHelper.Left = PicBox.Width - 220;
            panel_AsmHelper.Top = PicBox.Height - 226;
        }

        /// <summary>
        /// Replaces the typed fragment with the selected suggestion. The selection runs from just
        /// after the previous RozdelovaciZnaky3 character up to the caret. Example: a separator at
        /// 6 and the caret at 10 select offsets 7 to 9.
        /// </summary>
        private void ReplaceFastWord()
        {
            panel_AsmHelper.Visible = false;
            string inserttxt = listBox_navesti2.SelectedItem.ToString();
            int a = ERT.SelectionStart;
            a = ERT.Text.LastIndexOfAny(RozdelovaciZnaky3, a - 1);
            int XlCharAkt = ERT.SelectionStart - a;
            if (ERT.Text.Length > a)
            {
                ERT.SelectionStart = a + 1;
                ERT.SelectionLength = XlCharAkt - 1;
                // The "Modules:" caption starts with "M", so module names are pasted in quotes.
                if (label_autoLabel.Text.Left(1) == "M") inserttxt = "\"" + inserttxt + "\"";
                // When the fragment follows a ".", the suggestion's own leading dot is dropped so
                // the text does not get two dots.
                if (ERT.Text.Length > a && ERT.Text.Substring(a, 1) == "." && inserttxt.Left(1) == ".") inserttxt = inserttxt.Substring(1);
                ERT.Paste(inserttxt);
            }
        }

        /// <summary>
        /// Handles keys for the popup while it is visible, returning true only when Up or Down
        /// moved the list selection. Escape hides and clears the list. Enter, comma, Tab and Space
        /// accept a selected item. Left and Right hide the popup, and an empty list hides it too.
        /// </summary>
        private bool Helper2(Keys e)
        {
            if (panel_AsmHelper.Visible)
            {
                if (e == Keys.Escape)
                {
                    panel_AsmHelper.Visible = false;
                    listBox_navesti2.Items.Clear();
                    return false;
                }
                if (listBox_navesti2.SelectedIndex != -1)
                {
                    if (e == Keys.Enter) { ReplaceFastWord(); return false; }
                    if (e == Keys.Oemcomma) { ReplaceFastWord(); return false; }
                    if (e == Keys.Tab) { ReplaceFastWord(); return false; }
                    if (e == Keys.Space) { ReplaceFastWord(); return false; }
                }
                if (e == Keys.Left || e == Keys.Right)
                {
                    panel_AsmHelper.Visible = false;
                    return false;
                }

                int pocetoz = listBox_navesti2.Items.Count - 1;
                if (pocetoz < 0) { panel_AsmHelper.Visible = false; return false; }
                // Down selects the first item when none is selected and stops at the last. Up
                // stops at the first and never clears the selection.
                if (e == Keys.Down)
                {
                    if (listBox_navesti2.SelectedIndex == -1) listBox_navesti2.SelectedIndex = 0;
                    else if (pocetoz > listBox_navesti2.SelectedIndex) listBox_navesti2.SelectedIndex++;
                    return true;
                }
                if (e == Keys.Up)
                {
                    if (listBox_navesti2.SelectedIndex > 0) listBox_navesti2.SelectedIndex--;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// All three label-filter controls rebuild the list through ShowLabels.
        /// </summary>
        private void textBox_filter_TextChanged(object sender, System.EventArgs e) // vyhledavani v navestich
        {
            ShowLabels();
        }

        private void checkBox_LocalOnly_CheckedChanged(object sender, System.EventArgs e) // vyhledavani v navestich
        {
            ShowLabels();
        }

        private void comboBox_Module_filter_SelectedIndexChanged(object sender, System.EventArgs e) // vyhledavani v navestich
        {
            ShowLabels();
        }

        /// <summary>
        /// The two sort items act as a pair: checking one unchecks the other before the list is
        /// rebuilt.
        /// </summary>
        private void sortByValueToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            sortByValueToolStripMenuItem.Checked = true;
            sortByValueToolStripMenuItem1.Checked = false;
            ShowLabels();
        }

        private void sortByValueToolStripMenuItem1_Click(object sender, System.EventArgs e)
        {
            sortByValueToolStripMenuItem1.Checked = true;
            sortByValueToolStripMenuItem.Checked = false;
            ShowLabels();
        }

        /// <summary>
        /// Applies Select All to whichever control has focus; PicBox focus stands for the editor.
        /// </summary>
        private void selectAllToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            if (PicBox.Focused) ERT.SelectAll();
            if (textBox_Search.Focused) textBox_Search.SelectAll();
            if (textBoxReplace.Focused) textBoxReplace.SelectAll();
            if (textBox_filter.Focused) textBox_filter.SelectAll();
        }

        /// <summary>
        /// Removes every "●" marker from the editor text. The selection start moves back one for
        /// each marker at or before it, so it stays on the same character, and the selection length
        /// is restored unchanged. Example: a caret at 50 with markers at 10 and 30 ends at 48.
        /// </summary>
        private void removeAllBreakpointsToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            ERT.StoreNewUndo(); // dam si k dispozici kdyby to slo dat zpet

            int StartPoz = ERT.SelectionStart;
            int Delka = ERT.SelectionLength;
            // Searches the editor text from the start again after each removal; each marked line's
            // breakpoints leave the CPU too, as the single toggle does.
            int a = ERT.Text.IndexOf("●");

            while (a != -1)
            {
                // The line index is taken from the marker's own position before the marker is
                // deleted.
                int RamAdr = AdresaCursoru(out _, out int Device, LnxCompiler.EditedModule, ERT.GetLineFromCharIndex(a));
                while (RamAdr != -1 && Z80.DeleteBreakpointByAdress(RamAdr, Device)) { }
                if (a <= StartPoz) StartPoz--;
                ERT.SelectionStart = a;
                ERT.SelectionLength = 1;
                ERT.SelectedText = "";
                a = ERT.Text.IndexOf("●");
            }
            ERT.SelectionStart = StartPoz;
            ERT.SelectionLength = Delka;
            if (ZXspectrumForm.Debug_Window != null) ZXspectrumForm.Debug_Window.AllRefresh = true;
        }
        /// <summary>
        /// Each debug button hides the autocomplete popup before handing the step to Z80.
        /// </summary>
        private void button_StepOut_Click(object sender, System.EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            Z80.Debug_STEP_OUT();
        }

        private void button_step_Click(object sender, System.EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            Z80.Debug_STEP();
        }

        private void button_StepInto_Click(object sender, System.EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            Z80.Debug_STEP_OVER();
        }

        /// <summary>
        /// The build menu items call the three entry points above.
        /// </summary>
        private void buildToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            SW_Build();
        }

        private void buildAndStartToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            SW_Start();
        }

        private void buildAndStartFromBasicToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            SW_StartBas();
        }

        private void runToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Z80.Debug_RUN();
        }

        private void stopToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Z80.Debug_STOP();
        }

        private void stepToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Z80.Debug_STEP();
        }

        private void stepIntoToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Z80.Debug_STEP_OVER();
        }

        /// <summary>
        /// Looks up the archive by lowercased module name. On a hit, it also loads the stored undo
        /// state into the editor before returning the caret position. For an unknown module, it
        /// returns 0 and leaves the editor's undo state as it is.
        /// </summary>
        private int GetCursorPositionInArchive(string Module) // vrací poslední známou pozici kurzoru v Module
        {
            Module = Module.ToLower();
            foreach (CursorPositionArchive_def value in CPA)
            {
                if (value.ASM_filename == Module)
                {
                    ERT.UndoData = value.UndoMem;
                    ERT.UndoActualPos = value.UndoActualPos;
                    ERT.UndoLastHistory = value.UndoLastHistory;
                    ERT.UndoMaxRedo = value.UndoRedo;
                    return value.CursorPosition;
                }
            }
            return 0;
        }

        /// <summary>
        /// Updates the module's entry, matched lowercased, with the editor's current undo state and
        /// the given caret, or appends a new entry. It reads ERT's undo fields as they are now, so
        /// it must run before those are replaced by another module's state.
        /// </summary>
        private void SaveCursorPositionInArchive(string Module, int CursorPosition) // ukládá poslední známou pozici kurzoru v Module
        {
            Module = Module.ToLower();

            for (int a = 0; a < CPA.Count(); a++) // najdu module
                if (CPA[a].ASM_filename == Module)
                {
                    CPA[a].UndoMem = ERT.UndoData;
                    CPA[a].UndoActualPos = ERT.UndoActualPos;
                    CPA[a].UndoLastHistory = ERT.UndoLastHistory;
                    CPA[a].UndoRedo = ERT.UndoMaxRedo;
                    CPA[a].CursorPosition = CursorPosition;
                    return;
                }

            // tento modul jsem dosud neviděl přidám jej
            CursorPositionArchive_def CPA1 = new CursorPositionArchive_def();
            CPA1.ASM_filename = Module;
            CPA1.UndoMem = ERT.UndoData;
            CPA1.UndoActualPos = ERT.UndoActualPos;
            CPA1.UndoLastHistory = ERT.UndoLastHistory;
            CPA1.UndoRedo = ERT.UndoMaxRedo;
            CPA1.CursorPosition = CursorPosition;
            CPA.Add(CPA1);

        }

    }
}
