/*
 * Loads, creates, saves and closes assembly modules in the shared ERT editor, keeping
 * LnxCompiler's static state in step, and handles the project menu, the error and label lists, and
 * the list of recent projects. Switching modules always runs CloseEditedModule first, which saves
 * the old module; loading and saving both record the file's write time and text as a disk
 * snapshot, and CheckExternalFileChange compares against that snapshot. timer1_Tick polls the
 * shared state on each tick. It fades the red notices, rebuilds the error and region lists when
 * the compiler flags them, restarts the compiler after a countdown once edits stop, and copies the
 * compiler's preview image under a Monitor lock. Region_Refresh scans the text for #region and
 * #color markers and rebuilds ColorRegions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LordeNo
{
	public partial class AssemblerEditor : Form
	{
		/// <summary>
		/// Change ASM preview 
		/// </summary>
		private void PictureBox_SourcePrev_MouseMove(object? sender, MouseEventArgs e)
		{
			// The mouse Y is clamped to the last pixel row, so the line mapped below stays inside
			// the preview height.
			NahledMouseY = e.Y;
			if (NahledMouseY >= pictureBox_SourcePrev.Height)
				NahledMouseY = pictureBox_SourcePrev.Height - 1;

			if (NahledMouseLMB)
			{
				float q = ERT.GetLinesCount() / (float)LnxCompiler.SourceChecker_image_Heigth;

				ERT.CursorPosition = ERT.GetFirstCharIndexFromLine((int)(q * NahledMouseY));
				ERT.CursorMiddleFocus();
			}
		} // PictureBox_SourcePrev_MouseMove


		/// <summary>
		/// Scroll in Picture
		/// </summary>
		private void VScrollBar_text_Scroll(object? sender, ScrollEventArgs e)
		{
			// This only flags the preview for rebuilding; nothing is redrawn here.
			LnxCompiler.SourceChecker_Refresh = true;
		} // VScrollBar_text_Scroll


		/// <summary>
		/// Click in Picture
		/// </summary>
		private void PicBox_Click(object? sender, EventArgs e)
		{
			// Each click in the editor stores an undo point.
			ERT.StoreNewUndo();
		} // PicBox_Click


		/// <summary>
		/// Lost focus
		/// </summary>
		private void treeView1_LostFocus(object? sender, EventArgs e)
		{
			pictureBox_ImgPreview.Visible = false;
		} // treeView1_LostFocus


		 
		/// <summary>
		/// Got foused
		/// </summary>
		private void treeView1_GotFocus(object? sender, EventArgs e)
		{
			PicBox.Focus();
		} // treeView1_GotFocus


		/// <summary>
		/// ASM menu click
		/// </summary>
		private void menu_AsmEditor_Click(object? sender, EventArgs e)
		{
			MenuRefresh();
		} // menu_AsmEditor_Click


		/// <summary>
		/// Key up detection.
		/// </summary>
		private void PicBox_PreviewKeyDown(object? sender, PreviewKeyDownEventArgs e)
		{
			// While a recompile countdown is running, each key resets it to RecentProjectsMax and
			// stops the current compile, so compiling waits until typing pauses.
			if (RefreshTimeZa > 0)
			{
				RefreshTimeZa = RecentProjectsMax;
				LnxCompiler.StopCompiler = true;
			} // if

			// When Helper2 returns true, the key is only flagged as an input key so it reaches the
			// control's key-down handling; otherwise ERT processes it here.
			if (Helper2(e.KeyCode) == false)
				ERT.PreviewKeyDown(e); // Call keyboad from Win Control
			else e.IsInputKey = true;

			PicBox.Refresh();
		} // PicBox_PreviewKeyDown


		/// <summary>
		/// Position in value
		/// </summary>
		private void StatusLabel_Line_Click(object sender, EventArgs e)
		{
			ShowGoToLineDialog();
		} // StatusLabel_Line_Click

		/// <summary>
		/// Go to line from context menu
		/// </summary>
		private void goToLineToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ShowGoToLineDialog();
		} // goToLineToolStripMenuItem_Click

		/// <summary>
		/// Opens a dialog to jump to a specific line number
		/// </summary>
		private void ShowGoToLineDialog()
		{
			// No dialog is shown without an editor or an open project, since an empty ProjectPath
			// means no project.
			if (ERT == null || LnxCompiler.ProjectPath == "") return;

			int lineCount = ERT.GetLinesCount();
			if (lineCount <= 0) return;

			// The dialog gets a 1-based current line; GetLineFromCharIndex is 0-based, hence the
			// +1.
			var dlg = new LordeNo.LnxDialogs.GoToLineForm(ERT.GetLineFromCharIndex(ERT.CursorPosition) + 1, lineCount);
			dlg.ShowDialog(this);

			if (dlg.OK)
			{
				// The 1-based choice is converted back to 0-based; a negative first-char index
				// leaves the cursor where it was.
				int firstChar = ERT.GetFirstCharIndexFromLine(dlg.LineNumber - 1);
				if (firstChar >= 0)
				{
					ERT.CursorPosition = firstChar;
					ERT.ClearSelection();
					ERT.CursorMiddleFocus();
					ERT.Refresh();
				} // if
			} // if

			// Focus goes back to PicBox whether or not the jump happened.
			PicBox.Focus();
			PicBox.Refresh();
		} // ShowGoToLineDialog


		/// <summary>
		/// Get #Region
		/// </summary>
		private void Region_Refresh()
		{
			// The list is rebuilt from scratch on each call, so stale regions never survive a text
			// change.
			ColorRegions = new List<RegionColor_def>(0);

			if (ERT != null)
			{
				// #REGION
				int pos;
				int Start = 0;
				do
				{
					// Each search starts one past the previous hit, so every occurrence is visited
					// once; the loop ends when IndexOf returns -1.
					pos = ERT.Text.IndexOf("#region", Start);

					// Commented?
					if (pos != -1)
					{
						// cp is the start of the marker's line, or 0 on the first line; a ';'
						// between there and the marker puts it in a comment, and it is skipped.
						int cp = ERT.Text.LastIndexOf("\n", pos);
						if (cp < 0) cp = 0;
						if (ERT.Text.IndexOf(";", cp, pos - cp) != -1)
						{
							Start = pos + 1;
							continue;
						} // if

						// j is the length from just past the 7-character "#region" to the line
						// end; with no newline after it, Len is -1, j clamps to 0 and the
						// description is empty.
						int Len = ERT.Text.IndexOf("\n", pos + 1);
						int j = Len - pos - 7;
						if (j < 0) j = 0;

						string Description = ERT.Text.Substring(pos + 7, j);

						// Color
						Len = Description.IndexOf("#");
						// The region runs to the next "#endregion", or to the end of the text when
						// none follows.
						int Len2 = ERT.Text.IndexOf("#endregion", pos);
						if (Len2 == -1) Len2 = ERT.Text.Length;

						// This needs a '#' followed by at least three characters: for "#region
						// Main #F80" the description " Main #F80" yields "F80", which becomes
						// (255,136,0), stored with kind 0.
						if (Len != -1 && Description.Length > Len + 3)
						{
							bool OK;
							Color CC = Hex3toColor(Description.Substring(Len + 1, 3), out OK);
							if (OK) ColorRegions.Add(new RegionColor_def(CC, pos, Len2, 0));
						} // if Len

						Start = pos + 1;
					}// if pos

				} while (pos != -1);

				// #COLOR
				Start = 0;
				do
				{
					// The same comment-aware scan, this time for "#color" blocks, which end at
					// "#endcolor" and are stored with kind 1.
					pos = ERT.Text.IndexOf("#color", Start);

					//Is is comment (;)
					if (pos != -1)
					{
						int cp = ERT.Text.LastIndexOf("\n", pos);
						if (cp < 0) cp = 0;

						if (ERT.Text.IndexOf(";", cp, pos - cp) != -1)
						{
							Start = pos + 1;
							continue;
						} // if

						int Len = ERT.Text.IndexOf("\n", pos + 1);
						int j = Len - pos - 7;
						if (j < 0) j = 0;

						string Description = ERT.Text.Substring(pos + 7, j);

						Len = Description.IndexOf("#");
						// Color
						Color CC = Color.LightGreen;
						bool OK = false;
						// Here everything after the '#' is passed, so Hex3toColor accepts it only
						// when exactly three characters remain; otherwise OK stays false and no
						// entry is added.
						if (Len != -1)
							CC = Hex3toColor(Description.Substring(Len + 1), out OK);

						int Len2 = ERT.Text.IndexOf("#endcolor", pos);
						if (Len2 == -1) Len2 = ERT.Text.Length;
						if (OK) ColorRegions.Add(new RegionColor_def(CC, pos, Len2, 1));

						Start = pos + 1;
					} // if pos

				} while (pos != -1);
			} // if ERT
		} // Region_Refresh


		/// <summary>
		/// Edit external module
		/// </summary>
		private bool EditModule(string Name)
		{
			// Close and save old
			if (LnxCompiler.EditedModule != "" && CloseEditedModule() == false)
				return false;

			// Cursor and selection are reset before the file check, so a missing file returns
			// false after the previous module has already been saved and closed.
			ERT.LineHighlight = -1;
			ERT.SelectionStart = 0;
			ERT.SelectionEnd = 0;
			ERT.CursorPosition = 0;

			string FileName = ResolveFilePath(Name);

			if (File.Exists(FileName) == false)
				return false;

			StreamReader SW = new StreamReader(FileName);
			ERT.Text = SW.ReadToEnd();
			SW.Close();
			// Snapshot of what is on disk at this moment (for detecting external changes)
			try { EditedModuleDiskTime = File.GetLastWriteTime(FileName); }
			catch { EditedModuleDiskTime = DateTime.MinValue; }
			// Together with the write time, this text is the reference CheckExternalFileChange
			// uses to tell unsaved local edits apart from changes on disk.
			EditedModuleDiskTextAtSync = ERT.Text;

			// The name is stored lowercased; Error_listView_DoubleClick compares error modules
			// against it before switching.
			LnxCompiler.EditedModule = Name.ToLower();
			toolStripTextBox_openedfile.Text = Name;
			// Setting 255 starts the red fade of the opened-file box, which timer1_Tick lowers by
			// 16 per tick.
			RedZvyrazneniA = 255;
			// EditedCode is matched to the loaded text, so the auto-check in timer1_Tick does not
			// count the load as an edit.
			LnxCompiler.EditedCode = ERT.Text;

			ERT.SelectionStart = 0;
			ERT.SelectionLength = 0;
			LnxCompiler.ProgressBar = 0;

			ModuleSelectByName(Name);

			// Undo history is cleared so the loaded text cannot be undone back to the previous
			// file; GetCursorPositionInArchive then puts back this module's own history.
			ERT.UndoReset();
			// Cursor position
			ERT.CursorPosition = GetCursorPositionInArchive(Name);
			ERT.ClearSelection();
			return true;
		} // EditModule


		/// <summary>
		/// Create a new module
		/// </summary>
		private bool CreateAndEditNewModule(string Name)
		{
			// Close and save old
			if (LnxCompiler.EditedModule != "" && CloseEditedModule() == false)
				return false;

			// New
			string Text = "; LordeNo ASM editor (www.zxeditor.example) " + DateTime.Now.ToShortDateString() + "\n";
			// A new module starts with one header comment line and no undo history; nothing is
			// written to disk here, and newProjectToolStripMenuItem_Click saves it afterwards.
			ERT.UndoReset();
			ERT.Text = Text;
			ERT.Refresh();

			// The name is kept as given, without the lowercasing EditModule applies.
			LnxCompiler.EditedModule = Name;
			// New unsaved file: clear disk snapshot
			EditedModuleDiskTime = DateTime.MinValue;
			// With MinValue and null, the next check treats any existing file as changed and the
			// editor text as unsaved, so a reload would ask first.
			EditedModuleDiskTextAtSync = null;

			return true;
		} // CreateAndEditNewModule


		/// <summary>
		/// Close edited module
		/// </summary>
		private bool CloseEditedModule()
		{
			// The compiler is stopped before the module is saved and its text cleared.
			LnxCompiler.CompilerStop();
			if (LnxCompiler.EditedModule != "")
			{
				// Pick up changes made to the file outside this editor before saving
				CheckExternalFileChange();
				// This runs after the external-change check, so a version reloaded from disk is
				// what gets saved. A failed save returns false and leaves the module open, and
				// callers use that to cancel closing or switching.
				SaveCursorPositionInArchive(LnxCompiler.EditedModule, ERT.CursorPosition);
				if (SaveEditedModule() == false) return false;
			} // if

			// UI and shared state are cleared only after a successful save, or when no module was
			// open.
			toolStripTextBox_openedfile.Text = "";
			if (ERT != null)
				ERT.Text = "";

			LnxCompiler.EditedModule = "";
			LnxCompiler.EditedCode = "";
			// Snapshot of disk is no longer valid
			EditedModuleDiskTime = DateTime.MinValue;
			EditedModuleDiskTextAtSync = null;
			return true;
		} // CloseEditedModule


		/// <summary>
		/// Save edited module
		/// </summary>
		private bool SaveEditedModule()
		{
			// Having no module open counts as success, so callers can go on.
			if (LnxCompiler.EditedModule == "")
				return true;

			try
			{
				string FileName = ResolveFilePath(LnxCompiler.EditedModule);
				// Any exception, including one from ResolveFilePath, returns false and leaves the
				// snapshot unchanged.
				File.WriteAllText(FileName, ERT.Text);
				// refresh disk snapshot after saving
				try { EditedModuleDiskTime = File.GetLastWriteTime(FileName); }
				catch { }
				// The saved text becomes the new reference, so the editor counts as having no
				// unsaved edits.
				EditedModuleDiskTextAtSync = ERT.Text;
				InfoStatus.Text = LnxCompiler.EditedModule + " saved";
				RedZvyrazneniB = 255;
				return true;
			}
			catch { return false; }
		} // SaveEditedModule


		/// <summary>
		/// Detect that the currently edited file was changed outside this editor.
		/// If so, reload it from disk, asking the user first when there are
		/// unsaved local changes.
		/// </summary>
		private void CheckExternalFileChange()
		{
			// This is a reentrancy guard. The modal message box below pumps messages, so
			// timer1_Tick can call in again while the prompt is open; nested calls return at once,
			// and finally clears the flag on every exit.
			if (IsChangedDuplicityDisable) return;
			IsChangedDuplicityDisable = true;
			try
			{
				if (LnxCompiler.EditedModule == "" || LnxCompiler.EditedModule == null)
					return;

				// Only modules ending in ".asm", in any case, are watched.
				if (LnxCompiler.EditedModule.ToLower().EndsWith(".asm") == false)
					return;

				string FileName = ResolveFilePath(LnxCompiler.EditedModule);
				if (File.Exists(FileName) == false)
					return;

				DateTime Current;
				try { Current = File.GetLastWriteTime(FileName); }
				catch { return; }

				// No change on disk since last sync => nothing to do
				if (Current == EditedModuleDiskTime)
					return;

				// Read disk contents for comparison
				string DiskText;
				try { DiskText = File.ReadAllText(FileName); }
				catch { return; }

				// The new write time is recorded before any comparison, so declining or finding
				// identical text does not re-trigger for the same write.
				EditedModuleDiskTime = Current;

				// If disk contents are identical, just update the snapshot
				if (DiskText == ERT.Text)
				{
					EditedModuleDiskTextAtSync = DiskText;
					return;
				}

				// Without unsaved local edits the disk version is reloaded silently,
				// otherwise the user is asked first.
				bool UnsavedLocalChanges = ERT.Text != EditedModuleDiskTextAtSync;

				// Edits count as unsaved when the editor text differs from the last synced text.
				// Right after a save the two are equal, so a later outside edit is reloaded
				// without asking.
				if (UnsavedLocalChanges)
				{
					// Ask the user
					DialogResult Result = MessageBox.Show(
						"File \"" + LnxCompiler.EditedModule + "\" has been changed outside this editor" +
						" (by another program),\n" +
						"but you also have unsaved changes of your own.\n\n" +
						"Load the version from disk? (your unsaved changes will be lost)",
						"File changed externally",
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Warning);

					if (Result != DialogResult.Yes)
					{
						// Keep local edits, accept disk as the new reference
						// to avoid repeated prompts.
						EditedModuleDiskTextAtSync = DiskText;
						return;
					} // if
				} // if

				// Reload from disk
				int SavedCursor = ERT.CursorPosition;
				// The old cursor position is clamped to the new length, so a shorter disk version
				// keeps it inside the text; the undo history is cleared so undo cannot return to
				// the pre-reload text.
				ERT.Text = DiskText;
				ERT.UndoReset();
				if (SavedCursor > ERT.Text.Length) SavedCursor = ERT.Text.Length;
				ERT.CursorPosition = SavedCursor;
				ERT.ClearSelection();
				// With EditedCode equal to the editor text, the auto-check in timer1_Tick sees no
				// difference after the reload.
				LnxCompiler.EditedCode = DiskText;
				EditedModuleDiskTextAtSync = DiskText;

				InfoStatus.Text = LnxCompiler.EditedModule + " - reloaded from disk (changed externally)";
				RedZvyrazneniB = 255;
			}
			finally
			{
				IsChangedDuplicityDisable = false;
			}
		} // CheckExternalFileChange


		/// <summary>
		/// Form закрытие dialog
		/// </summary>
		private void AssemblerEditor_Closing(object sender, FormClosingEventArgs e)
		{
			// If the module cannot be saved, closing is cancelled and the editor stays open.
			LnxCompiler.StopCompiler = true;
			if (CloseEditedModule() == false)
				e.Cancel = true;
			else
			{
				// On a successful close the editor is shut down and ERT set to null, and
				// ZXspectrumForm is told through KillAssemblerEditor.
				LnxCompiler.RamInfo_Disable();
				if (ERT != null) ERT.Editor_Exit();
				Z80.CPU_pause = false;
				ERT = null;
				ZXspectrumForm.KillAssemblerEditor = true;
			} // if

			// Breakpoints are emptied under their own lock only when no debug window exists; this
			// also runs when the close was cancelled.
			if (ZXspectrumForm.Debug_Window == null)
			{
				lock (Z80.BreakPoints)
					Z80.BreakPoints = Array.Empty<BreakPointDef>();
			}
		} // AssemblerEditor_Closing


		/// <summary>
		/// Create # color
		/// </summary>
		private Color Hex3toColor(string HexColor, out bool OK)
		{
			// OK becomes true only after all three digits parse; any other length or a non-hex
			// digit gives LightGray with OK false.
			OK = false;
			// Color
			try
			{
				if (HexColor.Length != 3)
					return Color.LightGray;

				// Each hex digit 0–F is multiplied by 17 to span 0–255: "A" gives 170 and "F"
				// gives 255.
				int R = int.Parse(HexColor.Substring(0, 1), System.Globalization.NumberStyles.HexNumber) * 17;
				int G = int.Parse(HexColor.Substring(1, 1), System.Globalization.NumberStyles.HexNumber) * 17;
				int B = int.Parse(HexColor.Substring(2, 1), System.Globalization.NumberStyles.HexNumber) * 17;

				OK = true;
				return Color.FromArgb(255, R, G, B);
			}
			catch { return Color.LightGray; }
		} // Hex3toColor


		/// <summary>
		/// Add ERROR
		/// </summary>
		public void AddError(string text, int Priority)
		{
			// The error is tied to the module and ASM line that GetRamInfo maps from the current
			// PC; with no module it gets line -1 and an empty module.
			RamInfoDef RR = GetRamInfo(Z80.PC);

			if (RR.Module != "")
				LnxCompiler.AddWarning(RR.LineInAsm, RR.Module, text, Priority);
			else
				LnxCompiler.AddWarning(-1, "", text, Priority);

			// timer1_Tick rebuilds the error list when it sees this flag.
			LnxCompiler.ErrorsListReady = true;
		} // AddError


		/// <summary>
		/// Reloading
		/// </summary>
		private void timer1_Tick(object? sender, EventArgs e)
		{
			try
			{
				// Run and Stop are highlighted in light green to show the CPU state.
				if (Z80.CPU_is_paused == true)
				{
					buttonRun.BackColor = Control.DefaultBackColor;
					buttonStop.BackColor = Color.LightGreen;
				}
				else 
				{
					buttonRun.BackColor = Color.LightGreen;
					buttonStop.BackColor = Control.DefaultBackColor;
				} // if pause

				// Open project and file notify
				if (RedZvyrazneniA >= 0)
				{
					// The fade goes 255, 239, … 15; the next step gives -1 and stops it, so it
					// lasts 16 ticks.
					toolStripTextBox_openedfile.ForeColor = Color.FromArgb(RedZvyrazneniA, 0, 0);
					RedZvyrazneniA -= 16;
				}

				if (RedZvyrazneniB >= 0)
				{
					// The status text is cleared on the last fade step, when the value is 15.
					if (RedZvyrazneniB < 16) InfoStatus.Text = "";
					InfoStatus.ForeColor = Color.FromArgb(RedZvyrazneniB, 0, 0);
					RedZvyrazneniB -= 16;
				}

				// With the project menu disabled, the rest of the tick is skipped, including the
				// external-change check and any compiler restart.
				if (Menu_Project.Enabled == false)
				{
					StatusLabel.Text = "";
					this.Text = "Assembler editor";
					return;
				}
					
				this.Text = "Assembler editor Project: " + ProjectName;

				// Detect external modification of the currently edited file
				CheckExternalFileChange();

				// Progress bar
				if (LnxCompiler.ProgressBar >= 0 && LnxCompiler.ProgressBar <= 100 && ProgressBar.Maximum >= LnxCompiler.ProgressBar)
					ProgressBar.Value = LnxCompiler.ProgressBar;

				// StatusLabel
				StatusLabel.Text = LnxCompiler.InfoText_1;

				// Text from the compiler takes priority over the 1-based cursor line.
				if (LnxCompiler.InfoText_2 != "")
				{
					StatusLabel_Line.Text = LnxCompiler.InfoText_2;
				}
				else
				{
					StatusLabel_Line.Text = "Line: " + (ERT.GetLineFromCharIndex(ERT.CursorPosition) + 1);
				}

				// Errors
				if (LnxCompiler.ErrorsListReady)
				{
					// The flag is cleared first, so a new ready signal raised during the rebuild
					// is kept for the next tick.
					LnxCompiler.ErrorsListReady = false;

					Error_listView.Items.Clear();

					ERT.ClearErrors();

					// Entries are listed from last index to first, and each item's text holds its
					// index i. Error_listView_DoubleClick reads that index back to find the entry
					// in Chyby.
					for (int i = LnxCompiler.Chyby.Length - 1; i >= 0; i--)
					{
						if (LnxCompiler.Chyby[i].Description != "")
						{
							ErrorDef CH = LnxCompiler.Chyby[i];

							ListViewItem LVI = new ListViewItem();
							LVI.ForeColor = Color.Black;

							// Priority 0 is orange, 2 light yellow and 3 red with white text;
							// other values keep the default background.
							switch (CH.Priority)
							{
								case 0: LVI.BackColor = Color.Orange; break;
								case 2: LVI.BackColor = Color.LightYellow; break;
								case 3: LVI.BackColor = Color.Red; LVI.ForeColor = Color.White; break;
							} // switch

							LVI.Text = i.ToString();
							// Line -1 means no source line and shows as an empty cell.
							if (CH.Line == -1)
								LVI.SubItems.Add("");
							else LVI.SubItems.Add(CH.Line.ToString());
							LVI.SubItems.Add(CH.Description);
							LVI.SubItems.Add(CH.Module);

							Error_listView.Items.Add(LVI);
						} // if != ""
					} // for

					ShowLabels();

					ERT.Refresh();
					pictureBox_text.Refresh();
				} // if - error


				// REGION
				if (RegionRefresh == true && LnxCompiler.Progress == false)
				{
					// The region list is rebuilt only when RegionRefresh is set and no compile is
					// in progress; RegionAsm itself is sorted in place by description.
					RegionlistBox.Items.Clear();

					Array.Sort(LnxCompiler.RegionAsm, delegate (ErrorDef S1, ErrorDef S2)
					{
						return S1.Description.CompareTo(S2.Description);
					});

					foreach (ErrorDef R in LnxCompiler.RegionAsm)
						RegionlistBox.Items.Add(R.Description);

					RegionRefresh = false;
				} // if


				// Automatic checking
				if (autoCheckToolStripMenuItem.Checked)
				{
					// Any difference between the editor and EditedCode restarts the countdown at
					// RecentProjectsMax, marks a pending compile and stops the running one.
					if (LnxCompiler.EditedCode != ERT.Text)
					{
						RefreshTimeZa = RecentProjectsMax;
						LnxCompiler.EditedCode = ERT.Text;
						RefreshCompiler = true;
						LnxCompiler.StopCompiler = true;
					} // if
				} // if

				// The count drops once per tick and the compile starts when it reaches 1. If it
				// were set to 10, the compile would start on the ninth tick, counting the one that
				// saw the edit.
				if (RefreshTimeZa > 0) RefreshTimeZa--;

				// A compile starts only with one pending and the compiler enabled; Build is
				// requested only with auto build checked, and empty code starts nothing.
				if (RefreshTimeZa == 1 && RefreshCompiler && LnxCompiler.CompilerEnable)
				{
					LnxCompiler.CompilerStop();


					RefreshCompiler = false;
					if (autoBuildToolStripMenuItem.Checked)
						LnxCompiler.Build = true;

					if (LnxCompiler.EditedCode != "")
						LnxCompiler.CompilerStart();
				} // if


				// ASM preview refresh
				if (LnxCompiler.SourceChecker_image != null && Monitor.TryEnter(LnxCompiler.SourceChecker_image))
				{
					// TryEnter keeps the UI from waiting while another holder has the image. A
					// height change only records the new height, and the image is copied on a
					// later tick once the heights match.
					if (pictureBox_SourcePrev.Height != LnxCompiler.SourceChecker_image_Heigth)
					{
						LnxCompiler.SourceChecker_image_Heigth = pictureBox_SourcePrev.Height;
					}
					else
					{
						try
						{
							if (LnxCompiler.SourceChecker_image != null)
							{
								// A copy is shown, so the compiler's image stays its own; the
								// picture box's previous image is disposed only after being
								// replaced.
								var tmp = (Image)LnxCompiler.SourceChecker_image.Clone();
								var Old = pictureBox_SourcePrev.Image;
								pictureBox_SourcePrev.Image = tmp;
								if (Old != null)
									Old.Dispose();
							} // if
						}
						catch { }
					} // if


					// The lock taken by TryEnter is released after the inner try/catch, so a
					// failed clone does not leave it held.
					Monitor.Exit(LnxCompiler.SourceChecker_image);
				} // if

				// Scroll value and pixel height are both divided by 16; for example, a 480-pixel
				// box gives RadkuVokne 30.
				LnxCompiler.CursorPosX = vScrollBar_text.Value / 16;

				// Each of these checks sets SourceChecker_Refresh only when its input changed
				// since the last tick.
				if (LastCursorPosX != LnxCompiler.CursorPosX)
				{
					LastCursorPosX = LnxCompiler.CursorPosX;
					LnxCompiler.SourceChecker_Refresh = true;
				} // if

				if (LastNahledH != pictureBox_text.Height)
				{
					LastNahledH = pictureBox_text.Height;
					LnxCompiler.RadkuVokne = pictureBox_text.Height / 16;
					LnxCompiler.SourceChecker_Refresh = true;
				} // if

				if (LnxCompiler.SourceChecker_TXT != ERT.Text)
				{
					LnxCompiler.RadkuVokne = pictureBox_text.Height / 16;
					LnxCompiler.SourceChecker_TXT = ERT.Text;
					LnxCompiler.SourceChecker_Refresh = true;
				} // if
			}
			catch { }
		} // timer1_Tick


		/// <summary>
		///  Labels list
		/// </summary>
		private void ShowLabels()
		{
			int ShowedLabels = 0;

			LabelListBox.Items.Clear();

			if (LnxCompiler.Labels.Length < 0) return;

			// A sorted copy is used, so the order of LnxCompiler.Labels is left untouched.
			NavestiDef[] Sortned = (NavestiDef[])LnxCompiler.Labels.Clone();

			if (sortByValueToolStripMenuItem.Checked)
			{
				Array.Sort(Sortned, delegate (NavestiDef S1, NavestiDef S2)
				{
					return S1.Name.CompareTo(S2.Name);
				});
			}
			else
			{
				Array.Sort(Sortned, delegate (NavestiDef S1, NavestiDef S2)
				{
					return S1.Value.CompareTo(S2.Value);
				});
			} // if 

			foreach (NavestiDef N in Sortned)
			{
				// The filters run in turn, and any one of them can hide the label.
				bool showLabel = true;

				if (checkBox_LocalOnly.Checked == false && N.PriorityH == false)
					showLabel = false;

				// The "*" filter shows only labels with UsedCounter 0 and bypasses the module and
				// name filters.
				if (textBox_filter.Text == "*")
				{
					if (N.UsedCounter > 0)
						showLabel = false;
				}
				else
				{
					if (comboBox_Module_filter.Text != "All" && N.DefinedInModule != comboBox_Module_filter.Text.ToLower())
						showLabel = false;

					if (textBox_filter.Text != "" && N.Name.ToLower().IndexOf(textBox_filter.Text.ToLower()) == -1)
						showLabel = false;
				} // if

				// Macro labels appear only when the module filter is "Macro"; ".slb" labels need
				// PriorityH.
				if (N.DefinedInModule == "Macro" && comboBox_Module_filter.Text != "Macro")
					showLabel = false;

				if (N.DefinedInModule.Right(4) == ".slb" && N.PriorityH == false)
					showLabel = false;

				if (showLabel)
				{
					// Values show as four hex or five decimal digits, so 49152 shows as "C000" or
					// "49152"; values outside 0–65535 show blank. Unused labels get a '*' after
					// the value.
					string S = checkBox_sHex.Checked ? N.Value.ToString("X4") : N.Value.ToString("00000");
					if (N.Value < 0 || N.Value > 65535)
						S = "";

					ShowedLabels++;

					if (N.UsedCounter > 0)
						LabelListBox.Items.Add(S + "\t" + N.Name);
					else
						LabelListBox.Items.Add(S + "*\t" + N.Name);
				}
			} // foreach

			label_LabelsCount.Text = "Labels: " + ShowedLabels;
		} // ShowLabels


		/// <summary>
		/// toolStripMenuItem_undo_Click
		/// </summary>
		private void undoToolStripMenuItem1_Click(object? sender, EventArgs e)
		{
			ERT.Undo();
		}

		/// <summary>
		/// redoToolStripMenuItem_Click
		/// </summary>
		private void redoToolStripMenuItem_Click(object? sender, EventArgs e)
		{
			ERT.Redo();
		} // redoToolStripMenuItem_Click

		/// <summary>
		/// cutToolStripMenuItem1_Click
		/// </summary>
		private void cutToolStripMenuItem1_Click(object? sender, EventArgs e)
		{
			// This copies from whichever control has focus; with the error list focused, the
			// selected rows are copied through ErrorCopy.
			if (PicBox.Focused == true)
				ERT.Copy();

			if (textBox_Search.Focused)
				textBox_Search.Copy();
			if (textBoxReplace.Focused)
				textBoxReplace.Copy();
			if (textBox_filter.Focused)
				textBox_filter.Copy();

			if (Error_listView.Focused)
				ErrorCopy();
		} // cutToolStripMenuItem1_Click

		/// <summary>
		/// pasteToolStripMenuItem1_Click
		/// </summary>
		private void pasteToolStripMenuItem1_Click(object? sender, EventArgs e)
		{
			if (PicBox.Focused == true)
			{
				// An undo point is stored before the editor's text changes, and
				// TextChangeCallEnable is held false while pasting.
				ERT.StoreNewUndo();
				TextChangeCallEnable = false;
				ERT.PasteFromClipboard();
				ERT.CursorFocus();
				TextChangeCallEnable = true;
			}

			if (textBox_Search.Focused)
				textBox_Search.Paste();
			if (textBoxReplace.Focused)
				textBoxReplace.Paste();
			if (textBox_filter.Focused)
				textBox_filter.Paste();
		} // pasteToolStripMenuItem1_Click

		/// <summary>
		/// cutToolStripMenuItem2_Click
		/// </summary>
		private void cutToolStripMenuItem2_Click(object? sender, EventArgs e)
		{
			if (PicBox.Focused == true)
			{
				ERT.StoreNewUndo();
				ERT.Cut();
			}

			if (textBox_Search.Focused)
				textBox_Search.Cut();
			if (textBoxReplace.Focused)
				textBoxReplace.Cut();
			if (textBox_filter.Focused)
				textBox_filter.Cut();
		}// cutToolStripMenuItem2_Click

		/// <summary>
		/// Copy selected error rows to clipboard (Ctrl+C when the error list has focus)
		/// </summary>
		private void ErrorCopy()
		{
			try
			{
				var sb = new System.Text.StringBuilder();
				foreach (ListViewItem Item in Error_listView.SelectedItems)
				{
					string line = Item.SubItems.Count > 1 ? Item.SubItems[1].Text : "";
					string err = Item.SubItems.Count > 2 ? Item.SubItems[2].Text : "";
					string mod = Item.SubItems.Count > 3 ? Item.SubItems[3].Text : "";
					if (line != "") mod = mod + (mod != "" ? " " : "") + "(Line " + line + ")";
					sb.AppendLine(mod != "" ? mod + ": " + err : err);
				} // foreach

				if (sb.Length > 0)
					Clipboard.SetText(sb.ToString());
			}
			catch { }
		} // ErrorCopy

		/// <summary>
		/// Jump to error in source
		/// </summary>
		private void Error_listView_DoubleClick(object sender, EventArgs e)
		{
			try
			{
				// The item text is the index into Chyby; with no selection the indexer throws, and
				// the catch ignores it.
				if (LnxCompiler.Chyby.Length == 0) return;

				ListViewItem LVI = Error_listView.SelectedItems[0];

				string Module = LnxCompiler.Chyby[Convert.ToInt32(LVI.Text)].Module;
				if (Module == "") return;

				// Change source into Module
				if (Module != LnxCompiler.EditedModule)
					if (EditModule(Module) == false) return;

				// Lines are stored 1-based, so line -1 or 0 gives a negative value and nothing
				// happens.
				int Radek = LnxCompiler.Chyby[Convert.ToInt32(LVI.Text)].Line - 1;
				if (Radek < 0) return;

				ERT.LineFocusMiddle(Radek);
				ERT.SelectionStart = ERT.GetFirstCharIndexFromLine(Radek);
				ERT.SelectionLength = 0;
				ERT.CursorPosition = ERT.SelectionStart;
				ERT.SetErrorLine(Radek);

				PicBox.Focus();
			}
			catch { ; }
		}



		/// 
		/// Menu 
		/// 

		/// <summary>
		/// Create new project
		/// </summary>
		private void newProjectToolStripMenuItem_Click(object? sender, EventArgs e)
		{
			// The compiler is disabled during the switch and re-enabled on every path, including a
			// cancelled close.
			LnxCompiler.InfoText_1 = "";
			LnxCompiler.CompilerStop();
			LnxCompiler.CompilerEnable = false;

			if (CloseEditedModule() == false)
			{
				LnxCompiler.CompilerEnable = true;
				return;
			} // if
			ProjectName = "";

			EditDisable();
			ClearWindows();

			// A missing project folder falls back to the user's Documents folder.
			if (!Directory.Exists(LnxCompiler.ProjectPath))
				LnxCompiler.ProjectPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\";

			// dialog
			SaveFileDialog saveFileDialog1 = new SaveFileDialog();

			saveFileDialog1.InitialDirectory = LnxCompiler.ProjectPath;
			saveFileDialog1.Title = "Create Project";
			saveFileDialog1.FileName = "";
			saveFileDialog1.Filter = "LordeNo assembler Project|";

			if (saveFileDialog1.ShowDialog() == DialogResult.OK)
			{
				// The chosen name becomes a folder, and a new main.asm is created and saved inside
				// it.
				LnxCompiler.ProjectPath = saveFileDialog1.FileName + "\\";
				Directory.CreateDirectory(saveFileDialog1.FileName);

				Properties.Settings.Default.AsmProjectPath = saveFileDialog1.FileName + "\\";

			    AddRecentProject(LnxCompiler.ProjectPath);


			    CreateAndEditNewModule("main.asm");
				SaveEditedModule();

				ProjectFilesRefresh();

				ERT.CursorPosition = 0;
				ERT.ClearSelection();
				ERT.LineFocus(0);

				EditEnable();

				// The new project starts with an empty cursor-position archive.
				CPA = new List<CursorPositionArchive_def>(0);

				SettingsProject_New();

				ERT.UndoReset();
			} // if

			LnxCompiler.CompilerEnable = true;
		} // newProjectToolStripMenuItem_Click


		/// <summary>
		/// Open project
		/// </summary>
		private void openProjectToolStripMenuItem_Click(object? sender, EventArgs e)
		{
			LnxCompiler.InfoText_1 = "";
			LnxCompiler.CompilerStop();
			LnxCompiler.CompilerEnable = false;

			if (CloseEditedModule() == false)
			{
				LnxCompiler.CompilerEnable = true;
				return;
			} // if
			ClearWindows();
			ProjectName = "";

			if (!Directory.Exists(LnxCompiler.ProjectPath))
				LnxCompiler.ProjectPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\";

			// dialog
			OpenFileDialog OFD = new OpenFileDialog();

			OFD.InitialDirectory = LnxCompiler.ProjectPath;
			OFD.Title = "Open Project";
			OFD.FileName = "";
			OFD.Filter = "LordeNo assembler Project|main.asm";

			if (OFD.ShowDialog() == DialogResult.OK)
			{
				// The filter lists only main.asm, so dropping the last 8 characters leaves the
				// folder with its trailing backslash, as "Game\main.asm" becomes "Game\".
				string path = OFD.FileName.Substring(0, OFD.FileName.Length - 8); // strip "main.asm"
				OpenProjectFromPath(path);
			} // if

			LnxCompiler.CompilerEnable = true;
		} // openProjectToolStripMenuItem_Click


		/// <summary>
		/// Open project
		/// </summary>
		private void OpenProjectFromPath(string projectPath)
		{	
			// The path is set first, then the file list, main.asm and project settings are loaded.
			// The undo reset comes last, so nothing loaded here can be undone.
			LnxCompiler.ProjectPath = projectPath;
			Properties.Settings.Default.AsmProjectPath = LnxCompiler.ProjectPath;

			ProjectFilesRefresh();

			EditModule("main.asm");

			EditEnable();

			ERT.CursorPosition = 0;
			ERT.ClearSelection();
			ERT.LineFocus(0);

			CPA = new List<CursorPositionArchive_def>(0);

			SettingsProject_Load();

			ERT.UndoReset();

			ERT.Refresh();			
			AddRecentProject(LnxCompiler.ProjectPath);
		} // OpenProjectFromPath

		#region Recent projects (File >> Open Recent)

		/// <summary>
		/// Load list of recent paths from settings (max RecentProjectsMax).
		/// </summary>
		private static List<string> RecentProjects_Load()
		{
			// Settings hold one '|'-separated string. Each part is normalized, blanks are dropped,
			// case-insensitive duplicates are skipped, and reading stops at RecentProjectsMax
			// entries, so "Proj|proj/|" yields one entry.
			var list = new List<string>();

			string raw = Properties.Settings.Default.AsmRecentProjects;
			if (string.IsNullOrEmpty(raw))
				return list;

			foreach (string part in raw.Split('|'))
			{
				string norm = NormalizeProjectPath(part);
				if (norm == "")
					continue;

				if (list.Exists(x => string.Equals(x, norm, StringComparison.OrdinalIgnoreCase)))
					continue;

				list.Add(norm);
				if (list.Count >= RecentProjectsMax)
					break;
			} // foreach

			return list;
		} // RecentProjects_Load

		/// <summary>
		/// Trailing backslash convention used everywhere else in the code.
		/// </summary>
		private static string NormalizeProjectPath(string path)
		{
			// Trailing slashes and backslashes are trimmed and one backslash added, so
			// "Games/Demo//" becomes "Games/Demo\"; blank input returns "".
			if (string.IsNullOrWhiteSpace(path))
				return "";

			path = path.TrimEnd('\\', '/');
			return path + "\\";
		} // NormalizeProjectPath

		/// <summary>
		/// Save list of recent paths to settings.
		/// </summary>
		private static void RecentProjects_Save(List<string> list)
		{
			// The list is joined with '|', the same separator RecentProjects_Load splits on, and
			// settings are saved at once.
			Properties.Settings.Default.AsmRecentProjects = string.Join("|", list.ToArray());
			Properties.Settings.Default.Save();
		} // RecentProjects_Save

		#endregion

	} // AssemblerEditor
} // namespace
