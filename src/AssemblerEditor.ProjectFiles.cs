/*
 * Holds the editor form's project-level work: the recent-projects list, per-image conversion
 * settings stored in settings.cfg, the project tree built from the project folder, opening files
 * from that tree, text search and replace, and the right-click file actions. Most of the state
 * lives in static LnxCompiler fields (ProjectPath, ImagesBINdata, EditedModule), so every path
 * here assumes ProjectPath ends with a separator and is then joined with a bare file name.
 * ProjectFilesRefresh rebuilds ASMfiles and LinkedFiles, which ResolveFilePath, Search, delete and
 * rename then read, so it must run again after any file is added, removed or renamed. Project
 * switches stop and disable the compiler first and re-enable it on every exit path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using LordeNo.LnxDialogs;

namespace LordeNo
{
    public partial class AssemblerEditor : Form
    {
        /// <summary>
        /// Moves a project to the top of the persisted recent list, then saves the list and
        /// rebuilds the menu so both agree. A blank normalized path is ignored.
        /// </summary>
        void AddRecentProject(string projectPath)
        {
            string norm = NormalizeProjectPath(projectPath);
            if (norm == "") return;

            List<string> l = RecentProjects_Load();

            // Remove any existing equal entry (case-insensitive), ignoring trailing separators.
            l.RemoveAll(x => string.Equals(x, norm, StringComparison.OrdinalIgnoreCase));
            // Inserting after the removal keeps one entry per project, now at index 0.
            l.Insert(0, norm);

            // Keep only the most recent entries.
            if (l.Count > RecentProjectsMax)
                l.RemoveRange(RecentProjectsMax, l.Count - RecentProjectsMax);

            // Writing before the refresh matters, because RefreshRecentProjectsMenu reloads the
            // list from storage rather than using l.
            RecentProjects_Save(l);
            RefreshRecentProjectsMenu();
        }

        /// <summary>
        /// Rebuilds the submenu from storage each time. Each item keeps the full stored path in Tag
        /// for the click handler.
        /// </summary>
        void RefreshRecentProjectsMenu()
        {
            recentProjectsToolStripMenuItem.DropDownItems.Clear();

            List<string> l = RecentProjects_Load();
            for (int i = 0; i < l.Count; i++)
            {
                ToolStripMenuItem item = new ToolStripMenuItem();
                // The trailing backslash is trimmed for display only, and '&' is doubled so the
                // menu shows it instead of treating it as a mnemonic; e.g. "D:\A&B\" at index 0
                // shows as "1. D:\A&&B".
                item.Text = (i + 1) + ". " + l[i].TrimEnd('\\').Replace("&", "&&");
                item.ToolTipText = l[i];
                item.Tag = l[i];
                item.Click += recentProjectItem_Click;

                recentProjectsToolStripMenuItem.DropDownItems.Add(item);
            }

            // With no entries the submenu is greyed out rather than left as an empty drop-down.
            recentProjectsToolStripMenuItem.Enabled = l.Count > 0;
        }

        /// <summary>
        /// Opens a project picked from the recent list, or drops it from the list when its main.asm
        /// is gone.
        /// </summary>
        void recentProjectItem_Click(object sender, EventArgs e)
        {
            string path = (sender as ToolStripMenuItem)?.Tag as string;
            // The path check relies on stored paths ending with a separator, because "main.asm" is
            // appended directly.
            if (string.IsNullOrEmpty(path)) return;

            // Project no longer exists on disk - inform and drop it from the list.
            if (!File.Exists(path + "main.asm"))
            {
                MessageBox.Show("Project not found:\n" + path, "Recent Projects", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                List<string> l = RecentProjects_Load();
                l.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
                RecentProjects_Save(l);
                RefreshRecentProjectsMenu();
                return;
            }

            // Reset everything like File > New Project does, then open the project.
            LnxCompiler.InfoText_1 = "";
            // The compiler is stopped and disabled before the module is closed, so nothing
            // compiles while the project changes.
            LnxCompiler.CompilerStop();
            LnxCompiler.CompilerEnable = false;

            // If the edited module refuses to close, the open is abandoned and the compiler is
            // enabled again, leaving the current project as it was.
            if (!CloseEditedModule())
            {
                LnxCompiler.CompilerEnable = true;
                return;
            }
            ClearWindows();

            // ProjectName is cleared before the new project is opened.
            ProjectName = "";

            OpenProjectFromPath(path);
            LnxCompiler.CompilerEnable = true;
        }

        #region Project settings
        /// <summary>
        /// Starts an empty image-settings list for a new project.
        /// </summary>
        public static void SettingsProject_New()
        {
            LnxCompiler.ImagesBINdata = new List<ImageConvertor_def>(0);
        }


        /// <summary>
        /// Finds the first image-settings entry whose File equals Name exactly, case-sensitively,
        /// and returns its index, or -1 when there is none.
        /// </summary>
        public static int SettingsProject_SearchByName(string Name)
        {
            for (int i = 0; i < LnxCompiler.ImagesBINdata.Count; i++)
            {
                if (LnxCompiler.ImagesBINdata[i].File == Name) return i;
            }
            return -1;    //PNG a BMP - nenalezeno
        }

        #region HGFXBPL data management

        /// <summary>
        /// Like HGFXBPL_SearchByName, but both the file name and the palette key must match, so one
        /// file can have several entries with different PalKey values.
        /// </summary>
        public static int HGFXBPL_SearchByNameKey(string Name, string PalKey)
        {
            // Creates the list when it is still null, so a search before any data exists returns
            // -1 instead of failing.
            if (LnxCompiler.HGFXBPLdata == null) { LnxCompiler.HGFXBPLdata = new List<HGFXBPLconvertor_def>(0); }
            for (int i = 0; i < LnxCompiler.HGFXBPLdata.Count; i++)
            {
                if (LnxCompiler.HGFXBPLdata[i].File == Name && LnxCompiler.HGFXBPLdata[i].PalKey == PalKey) return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the index of the first HGFXBPL entry for the file, whatever its palette key, or
        /// -1.
        /// </summary>
        public static int HGFXBPL_SearchByName(string Name)
        {
            if (LnxCompiler.HGFXBPLdata == null) { LnxCompiler.HGFXBPLdata = new List<HGFXBPLconvertor_def>(0); }
            for (int i = 0; i < LnxCompiler.HGFXBPLdata.Count; i++)
            {
                if (LnxCompiler.HGFXBPLdata[i].File == Name) return i;
            }
            return -1;
        }
        #endregion HGFXBPL data management

        /// <summary>
        /// Stores converted bytes on an existing entry. ImgIndex must be a valid index, e.g. a
        /// non-negative result of SettingsProject_SearchByName.
        /// </summary>
        public static void SettingsProject_WriteData(int ImgIndex, byte[] dt)
        {
            LnxCompiler.ImagesBINdata[ImgIndex].Data = dt;
        }


        //Ulozit nastaveni k projektu
        public static void SettingsProject_Save()
        {
            // vytvorit soubor s definicemi
            if (File.Exists(LnxCompiler.ProjectPath + "settings.cfg")) { File.Delete(LnxCompiler.ProjectPath + "settings.cfg"); }

            // The file is rewritten from scratch on every save, so it holds only the entries now
            // in ImagesBINdata. The Data bytes are not written.
            StreamWriter SW = new StreamWriter(LnxCompiler.ProjectPath + "settings.cfg");
            // This header line has no '=', so SettingsProject_Load skips it.
            SW.WriteLine("; Settings file for Assembler Project (LordeNo)\n");

            foreach (ImageConvertor_def D in LnxCompiler.ImagesBINdata)
            {
                // Each image is written as four lines in a fixed order. The loader depends on that
                // order: ImageName starts a record and ImageConvertMode completes it.
                SW.WriteLine("ImageName=" + D.File);
                SW.WriteLine("DarkerFirst=" + D.DarkerFirst.ToString());
                SW.WriteLine("CompressData=" + D.CompressData.ToString());
                SW.WriteLine("ImageConvertMode=" + D.Mode.ToString());
            }

            SW.Close();

        }

        
        //Nacist nastaveni
        public static void SettingsProject_Load()
        {


            // The list is replaced even when no settings file exists, so a project without one
            // starts with no image settings.
            LnxCompiler.ImagesBINdata = new List<ImageConvertor_def>(0);

            if (File.Exists(LnxCompiler.ProjectPath + "settings.cfg"))
            {
                ImageConvertor_def Def = new ImageConvertor_def();

                foreach (string Line in File.ReadLines(LnxCompiler.ProjectPath + "settings.cfg"))
                {
                    // Each line is split at its first '='; the value is everything after it, so a
                    // file name containing '=' stays whole.
                    int LKeyPos = Line.IndexOf("=");
                    if (LKeyPos != -1)
                    {
                        string LKey = Line.Left(LKeyPos);
                        string LFileName = Line.Substring(LKeyPos + 1);
                        // Keys match case-insensitively. Unknown keys and lines without '=' are
                        // ignored.
                        switch (LKey.ToLower())
                        {
                            // A new record object is started here, so the flags that follow apply
                            // to this image only.
                            case "imagename": Def = new ImageConvertor_def(); Def.File = LFileName; break;
                            // bool.ToString writes "True" or "False", so the value is lowercased
                            // before comparing; anything other than "true" gives false.
                            case "darkerfirst": Def.DarkerFirst = (LFileName.ToLower() == "true") ? true : false; break;
                            case "compressdata": Def.CompressData = (LFileName.ToLower() == "true") ? true : false; break;
                            // The record is added to the list only on this key. An ImageName block
                            // without an ImageConvertMode line is dropped, and a non-numeric mode
                            // throws out of the method.
                            case "imageconvertmode": Def.Mode = Convert.ToInt16(LFileName); LnxCompiler.ImagesBINdata.Add(Def); break;
                        }
                    }
                }
            }
        }

    #endregion

    /// <summary>
    /// Returns the real location for a project file name. Link targets recorded by
    /// ProjectFilesRefresh win; LinkedFiles compares names case-insensitively.
    /// </summary>
    string ResolveFilePath(string Name)
        {
            // Files backed by a .lnk are redirected to their real location; everything else
            // lives in LnxCompiler.ProjectPath as usual.
            if (LinkedFiles.TryGetValue(Name, out string linked))
                return linked;

            return LnxCompiler.ProjectPath + Name;
        }

        /// <summary>
        /// Resolves a Windows .lnk (shell link) file and returns the full path of its target,
        /// or null when the shortcut can not be read / its target does not exist.
        /// </summary>
        string ResolveShortcut(string LnkFullPath)
        {
            // Creating the shortcut object through the WSH COM library only reads the .lnk here;
            // nothing is saved. Any COM or file error is turned into null by the catch.
            try
            {
                IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
                string target = ((IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(LnkFullPath)).TargetPath;
                // A shortcut whose target is empty or no longer exists counts as broken and is
                // reported as null, the same as an unreadable one.
                if (string.IsNullOrEmpty(target) || !File.Exists(target)) return null;
                return target;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the project tree, ASMfiles and LinkedFiles from the files now in ProjectPath.
        /// Any exception is swallowed, which can leave the tree partly built.
        /// </summary>
        public void ProjectFilesRefresh()
        {

            try
            {
                // Both collections are reset before the folder check, so a missing folder leaves
                // them empty while the old tree nodes stay on screen.
                ASMfiles = new List<string>(0);

                LinkedFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The link cache is reset together with LinkedFiles so cached link data does not
                // outlive a refresh.
                LnxCompiler.ResetLinkCache();


            DirectoryInfo DI = new DirectoryInfo(LnxCompiler.ProjectPath);
            if (!DI.Exists) return;
            DI.Refresh();
            FileInfo[] Files = DI.GetFiles();
                // Sorted by name so nodes within each group appear alphabetically.
                Array.Sort(Files, (x, y) => string.Compare(x.Name, y.Name));


                treeView1.Nodes.Clear();
                treeView1.ShowNodeToolTips = true;

                TreeNode NodeASM = new TreeNode("ASM");


                NodeASM.Name = "ASM";
                NodeASM.Expand();

                // One grouping node per file-type section (Binary / Pictures / Other).
                // They are created lazily, so an empty section simply never shows up.
                TreeNode NodeBIN = null, NodeGfx = null, NodeOther = null;

                // Create a node for one project file. `LinkTargetFullPath` is
                // non-null for files backed by a .lnk - the node is then marked as a link
                // (steel blue + underlined) and its real location is recorded in LinkedFiles,
                // from where ResolveFilePath picks it up.
                void AddFileNode(string DisplayName, string Extension, string LinkTargetFullPath)
                {
                    // MakeNode is called only in branches that add a node, so a linked .cfg file
                    // gets no node and no LinkedFiles entry.
                    bool IsLink = LinkTargetFullPath != null;

                    TreeNode MakeNode()
                    {
                        TreeNode n = new TreeNode(DisplayName);
                        if (IsLink)
                        {
                            n.ForeColor = Color.SteelBlue;
                            n.NodeFont = new Font(treeView1.Font, FontStyle.Underline);
                            n.ToolTipText = "Link to: " + LinkTargetFullPath;
                            // The key is the target's file name, so two links whose targets share
                            // a file name leave only the later one in LinkedFiles.
                            LinkedFiles[DisplayName] = LinkTargetFullPath;
                        }
                        return n;
                    }

                    // Extension includes the leading dot, e.g. ".asm", and is lowercased so
                    // "X.BIN" lands in Binary too.
                    switch (Extension.ToLower())
                    {
                        case ".asm":
                            // main.asm is already added unconditionally below, so a plain main.asm
                            // found on disk is skipped to avoid a duplicate. A link named main.asm
                            // is still added, and then ResolveFilePath("main.asm") returns the
                            // link target.
                            if (DisplayName != "main.asm" || IsLink)
                            {
                                NodeASM.Nodes.Add(MakeNode());
                                // Filled during the file loop, which runs after the combo box is
                                // cleared, so these entries follow "All".
                                if (!comboBox_Module_filter.Items.Contains(DisplayName)) comboBox_Module_filter.Items.Add(DisplayName);
                                if (!ASMfiles.Contains(DisplayName)) ASMfiles.Add(DisplayName);
                            }
                            break;
                        case ".scr":
                        case ".bin":
                        case ".raw":
                        case ".ram":
                        case ".scrc":
                        case ".binc":
                            if (NodeBIN == null)
                            {
                                NodeBIN = new TreeNode("Binary");
                                NodeBIN.Name = "Binary";
                                NodeBIN.ImageIndex = 2; NodeBIN.SelectedImageIndex = 2;
                            }
                            NodeBIN.Nodes.Add(MakeNode());
                            break;
                        case ".jpg":
                        case ".png":
                        case ".gif":
                            if (NodeGfx == null)
                            {
                                NodeGfx = new TreeNode("Pictures");
                                NodeGfx.Name = "Pictures";
                                NodeGfx.ImageIndex = 4; NodeGfx.SelectedImageIndex = 4;
                            }
                            NodeGfx.Nodes.Add(MakeNode());
                            break;
                        case ".cfg":
                            // Hidden project settings file - not shown in the project tree.
                            break;
                        default:
                            if (NodeOther == null)
                            {
                                NodeOther = new TreeNode("Other");
                                NodeOther.Name = "Other";
                                NodeOther.ImageIndex = 3; NodeOther.SelectedImageIndex = 3;
                            }
                            NodeOther.Nodes.Add(MakeNode());
                            break;
                    }
                }

                NodeASM.ImageIndex = 1;
                NodeASM.SelectedImageIndex = 1;


                // ProjectName becomes the folder's full path.
                ProjectName = DI.FullName;

                comboBox_Module_filter.Items.Clear();
                comboBox_Module_filter.Items.Add("All");
                comboBox_Module_filter.Text = "All";
                // main.asm always heads both the ASM node and ASMfiles, even when it is absent on
                // disk; Search then returns false when it reaches a missing file.
                NodeASM.Nodes.Add("main.asm");
                ASMfiles.Add("main.asm");



                foreach (FileInfo FileSource in Files)
                {
                    // A file name without a dot is listed under Other as a plain node, with no
                    // link handling.
                    if (FileSource.Name.LastIndexOf(".") != -1)
                    {
                        // The extension is taken from the last dot, so "a.b.asm" counts as ".asm".
                        string Extension = FileSource.Name.Substring(FileSource.Name.LastIndexOf("."));

                        // Shortcut: resolve it to its real target and work with that.
                        if (Extension.ToLower() == ".lnk")
                        {
                            string target = ResolveShortcut(FileSource.FullName);
                            if (target == null)
                            {
                                // Broken link - keep it visible in Other, marked as an error.
                                if (NodeOther == null)
                                {
                                    NodeOther = new TreeNode("Other");
                                    NodeOther.Name = "Other";
                                    NodeOther.ImageIndex = 3; NodeOther.SelectedImageIndex = 3;
                                }
                                // A broken link keeps its .lnk name and gets no LinkedFiles entry,
                                // so opening it resolves to the .lnk inside the project.
                                TreeNode brokenNode = new TreeNode(FileSource.Name);
                                brokenNode.ForeColor = Color.Firebrick;
                                brokenNode.ToolTipText = "Broken link";
                                NodeOther.Nodes.Add(brokenNode);
                            }
                            else
                            {
                                // A working link is listed under its target's name and extension;
                                // e.g. "lib.lnk" pointing to "D:\X\lib.asm" appears in ASM as
                                // lib.asm.
                                string linkName = Path.GetFileName(target);
                                string linkExt = Path.GetExtension(linkName);
                                AddFileNode(linkName, linkExt, target);
                            }
                        }
                        else
                        {
                         AddFileNode(FileSource.Name, Extension, null);
                        }
                    } else
                    {
                        if (NodeOther == null)
                        {
                            NodeOther = new TreeNode("Other");
                            NodeOther.Name = "Other";
                            NodeOther.ImageIndex = 3; NodeOther.SelectedImageIndex = 3;
                        }
                        NodeOther.Nodes.Add(FileSource.Name);
                    }
                }

                // Roots are added in a fixed order: ASM, Binary, Pictures, Other. Only ASM is
                // always present.
                treeView1.Nodes.Add(NodeASM);
                if (NodeBIN != null) treeView1.Nodes.Add(NodeBIN);
                if (NodeGfx != null) treeView1.Nodes.Add(NodeGfx);
                if (NodeOther != null) treeView1.Nodes.Add(NodeOther);


                EditEnable();

                // "Macro" is appended last, after all module names.
                comboBox_Module_filter.Items.Add("Macro");
            }
            catch
            {

            }
        }


        /// <summary>
        /// Saves only the module being edited and reports a failure with its name.
        /// </summary>
        void saveProjectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!SaveEditedModule())
                MessageBox.Show(LnxCompiler.EditedModule + " could not be saved", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Closes the project with the same stop, disable and close-module sequence as opening one;
        /// a refused close keeps everything open.
        /// </summary>
        void closeProjectToolStripMenuItem_Click(object sender, EventArgs e)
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
            // Cursor history and module list are reset so nothing from the closed project is
            // reused.
            LastEditedPos = new List<LastEditedPos_def>();
            ASMfiles = new List<string>(0);
            ERT.Text = "";
        }

        /// <summary>
        /// Empties the compiler's label and error arrays (to zero-length arrays, not null) and the
        /// related lists, and clears the project tree.
        /// </summary>
        void ClearWindows()
        {
            LnxCompiler.Labels = new NavestiDef[0];
            LnxCompiler.Chyby = new ErrorDef[0];
            LnxCompiler.ErrorsListReady = false;

            Error_listView.Items.Clear();
            Error_listView.Refresh();
            LabelListBox.Items.Clear();
            treeView1.Nodes.Clear();
            RegionlistBox.Items.Clear();
            LabelListBox.Refresh();
        }

        /// <summary>
        /// Opens a double-clicked tree entry: text modules go to the editor and pictures open the
        /// conversion dialog. All errors are swallowed.
        /// </summary>
        void treeView1_DoubleClick(object sender, EventArgs e)
        {
            try
            {
            // ModuleListRefresho is false while ModuleSelectByName changes the selection; this
            // handler ignores clicks during that time.
            if (!ModuleListRefresho) return;

            TreeNode selectedNode = treeView1.SelectedNode;
                // Group nodes such as "ASM" have no dot and are ignored here.
                int ExtensionPos = selectedNode.Text.LastIndexOf(".");
                if (ExtensionPos == -1) return;
                if (selectedNode.Text.ToLower() == LnxCompiler.EditedModule) return;  //Pokud je již soubor otevřen, nic nedělej
                // The extension is matched as written, without lowercasing, unlike in
                // ProjectFilesRefresh.
                string Extension = selectedNode.Text.Substring(ExtensionPos);

                switch (Extension)
                {
                    case ".asm":
                    case ".txt":
                        {
                            EditModule(selectedNode.Text);

                            ERT.CursorMiddleFocus();

                        }
                        break;
                    case ".png":
                    case ".jpg":
                        {//hlavně kontrola na velikost, kterou musím mít dělitelnou 8!!!
                         //mrknu, zda mám uložené nastavení pro konverze

                            for (int d = 0; d < LnxCompiler.ImagesBINdata.Count; d++)
                            {
                                // Converted data held for every image is dropped before the dialog
                                // opens.
                                LnxCompiler.ImagesBINdata[d].Data = null;
                            }

                            GfxConvertType ConvDialog = new GfxConvertType();


                            // kontrola DATA
                            if (File.Exists(ResolveFilePath(selectedNode.Text)))
                            {
                                try
                                {
                                    FileStream imageFile = new FileStream(ResolveFilePath(selectedNode.Text), FileMode.Open);
                                    // Image.FromStream needs its stream for the image's whole
                                    // life, so a copy is made as a Bitmap; that lets the file
                                    // stream close right away.
                                    using (Image loaded = Image.FromStream(imageFile)) ConvDialog.OBR = new Bitmap(loaded);
                                    imageFile.Close();
                                    // Width & 7 is the remainder modulo 8; e.g. width 100 gives 4
                                    // and is rejected, width 96 gives 0 and passes.
                                    if ((ConvDialog.OBR.Width & 7) != 0) //pokud není šířka dělitelná 8, tak nic!!!
                                    {
                                        MessageBox.Show("Width of picture must be divisible by 8", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        return;
                                    }

                                    #region Nastavení od předchozího otevření

                                    // Settings saved for this file name, if any, pre-fill the
                                    // dialog.
                                    int id = SettingsProject_SearchByName(selectedNode.Text);
                                    if (id != -1)    //Načtení nastavení 
                                    {
                                        ConvDialog.Mode = LnxCompiler.ImagesBINdata[id].Mode;
                                        ConvDialog.DarkerFirst = LnxCompiler.ImagesBINdata[id].DarkerFirst;
                                        ConvDialog.CompressData = LnxCompiler.ImagesBINdata[id].CompressData;

                                    }
                                    #endregion

                                    ConvDialog.ShowDialog();
                                    // Only a confirmed dialog changes settings: an existing entry
                                    // is updated in place, otherwise a new one is added, and
                                    // settings.cfg is rewritten each time.
                                    if (ConvDialog.OK)
                                    {
                                        if (id != -1)    //úprava
                                        {
                                            LnxCompiler.ImagesBINdata[id].Mode = ConvDialog.Mode;
                                            LnxCompiler.ImagesBINdata[id].DarkerFirst = ConvDialog.DarkerFirst;
                                            LnxCompiler.ImagesBINdata[id].CompressData = ConvDialog.CompressData;
                                        }
                                        else   //Nove
                                        {
                                            ImageConvertor_def D = new ImageConvertor_def();
                                            D.File = selectedNode.Text;
                                            D.Mode = ConvDialog.Mode;
                                            D.DarkerFirst = ConvDialog.DarkerFirst;
                                            D.CompressData = ConvDialog.CompressData;
                                            LnxCompiler.ImagesBINdata.Add(D);
                                        }

                                        //to settings File
                                        SettingsProject_Save();


                                    }

                                }
                                catch { }




                            }



                            break;
                        }
                    default: break;



                }
                // The width-error return skips this focus call.
                PicBox.Focus();
            }
            catch
            {

            }
        }


        /// <summary>
        /// Highlights every second-level tree node whose text matches Name, ignoring case, and
        /// selects the last match. Root nodes themselves are not compared.
        /// </summary>
        void ModuleSelectByName(string Name)
        {
            Name = Name.ToLower();
            // The flag blocks treeView1_DoubleClick while the selection changes here and is
            // restored at the end.
            ModuleListRefresho = false;
            foreach (TreeNode N in treeView1.Nodes)
            {
                foreach (TreeNode itemNode in N.Nodes)
                {
                    if (itemNode.Text.ToLower() == Name)
                    {
                        itemNode.BackColor = Color.LightBlue;
                        treeView1.SelectedNode = itemNode;
                    }
                    else itemNode.BackColor = Color.Transparent;

                }
            }

            ModuleListRefresho = true;
        }

        #region Search/Replace
        /// <summary>
        /// Searches forward from the caret. With no hit it retries from the start of the text, so
        /// the search wraps; with still no hit the caret goes back where it was.
        /// </summary>
        private void SearchButton_Click(object sender, EventArgs e)
        {
            if (!Search())
            {
                int Poss = ERT.SelectionStart;
                ERT.SelectionStart = 0;
                if (!Search())
                {
                    ERT.SelectionStart = Poss;
                    ERT.SelectionLength = 0;
                    PicBox.Focus();
                }
            }
        }

        /// <summary>
        /// Replaces only an existing selection, normally the last match, after storing an undo
        /// step. With nothing selected it disables both replace buttons.
        /// </summary>
        private void Replacebutton1_Click(object sender, EventArgs e)
        {
            if (ERT.SelectionLength > 0)
            {
                ERT.StoreNewUndo();
                ReplaceText();
            }
            else
            {
                Replacebutton2.Enabled = false;
                Replacebutton1.Enabled = false;
                PicBox.Focus();
                return;
            }

            ERT.ClearSelection();
        }

        /// <summary>
        /// The replacement goes in at the selection, and the inserted text is then reselected from
        /// SearchIndex, which is the start of the match SearchT last found.
        /// </summary>
        bool ReplaceText()
        {
            string ReplaceString = textBoxReplace.Text;

            // Lets the user type a tab as the two characters \t; e.g. "\tnop" becomes a tab
            // followed by "nop".
            ReplaceString = ReplaceString.Replace("\\t", "\t");
            ERT.Paste(ReplaceString);
            ERT.SelectionStart = SearchIndex;
            ERT.SelectionLength = ReplaceString.Length;
            PicBox.Focus();
            return true;
        }

        private void Replacebutton2_Click(object sender, EventArgs e)
        // menu Search and Replace: Replace & Find button
        {
            // End of the current match. After a replace it is taken again from the replaced
            // text, and searching resumes from there so the replaced text is not matched again.
            int saveIndex = ERT.SelectionStart + ERT.SelectionLength;

            if (ERT.SelectionLength > 0)
            {
                ERT.StoreNewUndo();
                // replace here
                ReplaceText();
                saveIndex = ERT.SelectionStart + ERT.SelectionLength;
                ERT.SelectionStart = saveIndex;
            }

            if (!Search())
            {
                int Poss = ERT.SelectionStart;
                ERT.SelectionStart = 0;
                if (!Search())
                {
                    ERT.SelectionStart = Poss;
                    ERT.SelectionLength = 0;
                    PicBox.Focus();
                }
            }
        }

        /// <summary>
        /// In all-modules mode, searches the edited text from the caret, then walks ASMfiles from
        /// the next file with wrap-around. The first file whose disk text matches is opened and
        /// searched from its start.
        /// </summary>
        private bool Search()
        {
            if (checkBox_AllASM.Checked)  //prohledavat vsechny hledat?
            {
                for (int i = 0; i < ASMfiles.Count(); i++)
                {
                    // If EditedModule is not in ASMfiles, FileIndexSearch keeps its earlier value
                    // and the walk starts from there.
                    if (ASMfiles[i] == LnxCompiler.EditedModule) { FileIndexSearch = i; break; }
                }
                if (SearchT(ERT.Text, textBox_Search.Text, ERT.SelectionStart, true)) return true;
                int FirstSearchIndex = FileIndexSearch;
                do
                {
                    FileIndexSearch++;
                    if (FileIndexSearch >= ASMfiles.Count()) FileIndexSearch = 0;
                    if (File.Exists(ResolveFilePath(ASMfiles[FileIndexSearch])))
                    {
                        StreamReader sr = new StreamReader(ResolveFilePath(ASMfiles[FileIndexSearch]));
                        string str = sr.ReadToEnd();
                        sr.Close();
                        // The disk copy is checked first so files without a match are never opened
                        // in the editor.
                        if (SearchT(str, textBox_Search.Text, 0, false))
                        {
                            // Reaching LastFileToSearch with a match ends the search as not found
                            // instead of opening that file.
                            if (LastFileToSearch == ASMfiles[FileIndexSearch]) return false;
                            EditModule(ASMfiles[FileIndexSearch]);
                            ERT.StoreNewUndo();
                            if (SearchT(ERT.Text, textBox_Search.Text, 0, true)) return true;
                        }
                    }
                    else return false;
                } while (FirstSearchIndex != FileIndexSearch);

                return false; //nebylo nalezeno
            }


            return SearchT(ERT.Text, textBox_Search.Text, ERT.SelectionStart, true);
        }

        /// <summary>
        /// Finds the next occurrence of SearchThis after the caret in SearchIn. When comments are
        /// excluded it skips hits after a ';' on the same line. On success it selects the hit only
        /// when ShowIt is true.
        /// </summary>
        private bool SearchT(string SearchIn, string SearchThis, int StartPos, bool ShowIt)
        {
            int StartPosConv = 0;
            if (StartPos == 0) ERT.SelectionStart = 0;
            // An empty search box clears the match state and disables the replace buttons.
            if (textBox_Search.Text == "")
            {
                Replacebutton2.Enabled = false;
                Replacebutton1.Enabled = false;
                ERT.SelectionFirst = -1;
                return false;
            }

            // Case-insensitive search lowercases both strings, so the indexes still line up with
            // the original text.
            if (!checkBox_MatchCase.Checked) { SearchThis = SearchThis.ToLower(); SearchIn = SearchIn.ToLower(); }

            // Searchon is true only when comment hits must be skipped; with comments included the
            // loop runs once and takes the first hit.
            bool Searchon = !checkBox_InclComments.Checked;
            int lastposition = ERT.SelectionStart;
            if (lastposition >= SearchIn.Length) lastposition = 0;
            do
            {
                if (ERT.SelectionStart >= SearchIn.Length) ERT.SelectionStart = 0;
                if (SearchIn.Length > 1)
                {
                    // The search starts one character past the previous position, so the match at
                    // the caret is not found again. Texts of length 0 or 1 are never searched.
                    SearchIndex = SearchIn.IndexOf(SearchThis, lastposition + 1);
                }
                else SearchIndex = -1;

                // StartPosConv becomes 1 once a hit falls before StartPos; a later hit past
                // StartPos then means the search has gone round, and it ends as not found.
                if (StartPosConv == 1 && SearchIndex > StartPos)
                {
                    Replacebutton2.Enabled = false;
                    Replacebutton1.Enabled = false;
                    ERT.SelectionFirst = -1;
                    return false;
                }
                if (StartPosConv == 0 && SearchIndex < StartPos) StartPosConv = 1;
                if (SearchIndex == -1)
                {
                    //konec hledane oblasti
                    Searchon = false;
                    ERT.SelectionFirst = -1;
                    return false;
                }

                // A hit is inside a comment when the last ';' before it comes after the last
                // newline before it. E.g. in "ld a,1 ; foo", "foo" has ';' at 7 and no newline, so
                // it is skipped and the search goes on.
                int posL = SearchIn.LastIndexOf("\n", SearchIndex);
                int posEND = SearchIn.LastIndexOf(";", SearchIndex);
                lastposition = SearchIndex;
                if (posEND == -1) Searchon = false;
                else if (posL > posEND) Searchon = false;
            } while (Searchon);

            // With ShowIt false (the disk-text probe in Search) nothing is selected, and the
            // replace buttons are disabled.
            if (ShowIt)
            {
                ERT.SelectionStart = SearchIndex;
                ERT.SelectionLength = SearchThis.Length;
                ERT.CursorPosition = SearchIndex;
                ERT.LineFocusMiddle(ERT.GetLineFromCharIndex(ERT.CursorPosition));
                PicBox.Focus();
                Replacebutton2.Enabled = true;
                Replacebutton1.Enabled = true;

            }
            else
            {
                Replacebutton2.Enabled = false;
                Replacebutton1.Enabled = false;
            }
            // SelectionFirst records the accepted selection start; every failure path sets it to
            // -1.
            ERT.SelectionFirst = ERT.SelectionStart;
            return true;
        }




        #endregion
        #region Menu
        private void saveBinaryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveDialogs.SaveData.SaveBinary();
        }

        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ERT.Copy();
        }

        /// <summary>
        /// An undo step is stored before the paste, and TextChangeCallEnable is false only while
        /// the paste runs.
        /// </summary>
        private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ERT.StoreNewUndo();
            TextChangeCallEnable = false;
            ERT.PasteFromClipboard();
            TextChangeCallEnable = true;
        }

        private void cutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ERT.Cut();
        }
        #endregion
        #region ProjectPopMenu
        //Project window ->RIGHT!
        private void aSMFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Creates an empty module with a one-line header comment, opens it, rebuilds the tree
            // so it is listed, and highlights it.
            NewASMform NF = new NewASMform("Create new ASM file", "");
            NF.ShowDialog();
            // The name is read before OK is checked; a cancelled dialog returns on the next line.
            string FN = NF.Name;
            if (!NF.OK) return;
            // ".asm" is always appended, so the name typed should not include it.
            if (File.Exists(LnxCompiler.ProjectPath + FN + ".asm"))
            {
                MessageBox.Show("Duplicate name", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }


            File.WriteAllText(LnxCompiler.ProjectPath + FN + ".asm", "; LordeNo ASM editor (www.asmeditor.example) " + DateTime.Now.ToShortDateString() + "\n");
            EditModule(FN + ".asm");

            ProjectFilesRefresh();

            ModuleSelectByName(FN + ".asm");


        }

        /// <summary>
        /// Copies the chosen files into the project folder byte for byte. A file that already sits
        /// in the project folder is skipped.
        /// </summary>
        private void importModulebinScrToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenFileDialog OpenDials = new OpenFileDialog();

            OpenDials.InitialDirectory = LnxCompiler.ProjectPath;
            OpenDials.Title = "Import";
            OpenDials.FileName = "";
            OpenDials.Multiselect = true;
            OpenDials.Filter = "All files|*.*|Assembler file|*.asm|Binary file|*.bin;*.binc;*.raw|Picture file|*.scr;*.scrc;*.jpg;*.png;*.gif";

            if (OpenDials.ShowDialog() == DialogResult.OK)
            {
                foreach (string file in OpenDials.FileNames)
                {
                    FileInfo FI = new FileInfo(file);
                    if (!string.Equals(LnxCompiler.ProjectPath + FI.Name, file, StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(LnxCompiler.ProjectPath + FI.Name))
                        {
                            // Yes overwrites, No skips this file, and Cancel stops the import;
                            // files copied before Cancel stay, and the tree is still refreshed.
                            DialogResult DR = MessageBox.Show("File \"" + FI.Name + "\" exists. Replace?", "File exists", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                            if (DR == DialogResult.Cancel)
                            {
                                ProjectFilesRefresh();
                                return;

                            }
                            if (DR == DialogResult.No) continue;
                            else if (DR == DialogResult.Yes) File.Delete(LnxCompiler.ProjectPath + FI.Name);
                        }

                        byte[] DD = File.ReadAllBytes(FI.FullName);
                        File.WriteAllBytes(LnxCompiler.ProjectPath + FI.Name, DD);
                    }
                }
                ProjectFilesRefresh();
            }
        }

        /// <summary>
        /// Deletes the selected file after confirmation. Group nodes are recognised by their
        /// non-empty Name, since file nodes never get one.
        /// </summary>
        private void deleteFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeView1.SelectedNode == null) return;
            if (treeView1.SelectedNode.Name != "") return; // je to root
            string name = treeView1.SelectedNode.Text;
            if (name == "main.asm") { MessageBox.Show("File \"main.asm\" can not be removed", "", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // A linked entry's real file lives elsewhere, so it is refused rather than deleting
            // anything under that name in the project.
            if (LinkedFiles.ContainsKey(name)) { MessageBox.Show("\"" + name + "\" is a link to a file in another project.\nOnly the .lnk file itself can be deleted, in File Explorer.", "", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            if (MessageBox.Show("Delete " + name + " file?", "Confirm delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The module is closed before its file is deleted; the result of closing is not
                // checked.
                if (name == LnxCompiler.EditedModule) CloseEditedModule();
                if (File.Exists(LnxCompiler.ProjectPath + name)) File.Delete(LnxCompiler.ProjectPath + name);
                ProjectFilesRefresh();
            }
        }

        /// <summary>
        /// Renames the selected project file, except main.asm and linked entries, then rebuilds the
        /// tree.
        /// </summary>
        private void renameFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeView1.SelectedNode == null) return;
            if (treeView1.SelectedNode.Name != "") return; // je to root
            string name = treeView1.SelectedNode.Text;
            if (name.ToLower() == "main.asm") return;
            if (LinkedFiles.ContainsKey(name)) { MessageBox.Show("\"" + name + "\" is a link to a file in another project.\nOnly the .lnk file itself can be renamed, in File Explorer.", "", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            NewASMform NewNameDIALOG = new NewASMform("Rename file", name);
            NewNameDIALOG.ShowDialog();

            string newName = NewNameDIALOG.Name;
            if (!NewNameDIALOG.OK) return;

            if (name == newName) return;
            if (name.ToLower() == "main.asm" || newName.ToLower() == "main.asm") { MessageBox.Show("File \"main.asm\" can not be renamed", "", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // A rename that only changes letter case skips the duplicate check, because
            // File.Exists would find the same file on a case-insensitive file system.
            if (!string.Equals(name, newName, StringComparison.OrdinalIgnoreCase) && File.Exists(LnxCompiler.ProjectPath + newName)) { MessageBox.Show("Duplicate name", "", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // The edited module is closed before its file is moved.
            if (name == LnxCompiler.EditedModule)
            {
                CloseEditedModule();
            }

            if (File.Exists(LnxCompiler.ProjectPath + name)) File.Move(LnxCompiler.ProjectPath + name, LnxCompiler.ProjectPath + newName);
            ProjectFilesRefresh();



        }
        #endregion

        /// <summary>
        /// Clears the error list and hides the helper panel before SW_Start begins a run, so
        /// earlier errors do not stay on screen.
        /// </summary>
        private void button_Run_Click(object sender, EventArgs e)
        {
            Error_listView.Items.Clear();
            Error_listView.Refresh();
            panel_AsmHelper.Visible = false;


            SW_Start();
        }
    }
}
