/*
 * Builds a loadable package file from the .bin modules in a build output folder, with a dialog for
 * the run parameters. On load and on Refresh, the folder is scanned into a sorted list of modules;
 * ZX48 images are cut into 16 KB bank pieces and names that don't match are listed as warnings.
 * Config.txt and ENT.txt in the same folder prefill the fields, and the settings are written back
 * after each successful save. Saving first checks the fields, then runs BuildPackage on a worker
 * task with a snapshot of the modules. That task writes an optional prepended APP, a header, one
 * record per module (compressed when that is shorter) and a closing run record. Busy disables the
 * controls and blocks closing by the user until the worker finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LordeNo
{
    public partial class PackageCreatorForm : Form
    {
        /// <summary>
        /// Base module type codes. BuildPackage adds 1 when it stores a module compressed, so ZX128
        /// 2 becomes 3 and ELEM 4 becomes 5. The closing run record uses the literal 0x01, which
        /// equals TYPE_CALL.
        /// </summary>
        const byte
            TYPE_CALL = 1,
            TYPE_ZX128 = 2,
            TYPE_ELEM = 4;

        const string
            ConfigFileName = "Config.txt",
            EntFileName = "ENT.txt",
            PckgSignature = "LnxPckg";

        /// <summary>
        /// Matched case-insensitively against bare file names, e.g. "ELEM PG3 (8192, 512).bin"
        /// gives type, page 3 and start 8192, and "ZX48 (23296, 1024).bin" gives the load address.
        /// </summary>
        static readonly Regex
            RxPaged = new Regex(@"^(ELEM|MB03|ZX128) PG(\d+) \((\d+), (\d+)\)\.bin$", RegexOptions.IgnoreCase),
            RxZX48 = new Regex(@"^ZX48 \((\d+), (\d+)\)\.bin$", RegexOptions.IgnoreCase);

        /// <summary>
        /// One block of bytes to be placed at a page and an offset, as listed in the module box and
        /// written by BuildPackage.
        /// </summary>
        class PkgModule
        {
            public byte Type;
            public int Group;       // 0 = ELEM, 1 = MB03, 2 = ZX128 (sort order when adding)
            public int Page;
            /// <summary>
            /// Offset within the page; for ZX48 pieces this is relative to the bank's base address.
            /// </summary>
            public int Start;
            public byte[] Data;
            public string Source;   // original file name

            /// <summary>
            /// Pads the numbers so that the rows line up in the list box's Consolas font.
            /// </summary>
            public override string ToString()
            {
                string g = Group == 0 ? "ELEM " : Group == 1 ? "MB03 " : "ZX128";
                return g + " PG" + Page.ToString().PadRight(5)
                    + " start " + Start.ToString().PadRight(6)
                    + " len " + Data.Length.ToString().PadRight(6)
                    + "  <- " + Source;
            }
        }

        readonly string
            PathIN,             // Output folder
            ProjectName;
        string PathOut;         // Where to write Package.app (config OUTFILE=)
        string PathPrepend = ""; // Existing APP (e.g. LOAD screen), empty = none
        /// <summary>
        /// Kept sorted by Group, Page and Start after each scan; the list is swapped for a new
        /// sorted one rather than sorted in place.
        /// </summary>
        List<PkgModule> Modules = new List<PkgModule>();
        /// <summary>
        /// True while a package is being generated; read by the FormClosing guard, the Save handler
        /// and UpdatePrependLabel.
        /// </summary>
        bool Busy;

        public PackageCreatorForm(string outputFolder, string projectName)
        {
            InitializeComponent();
            PathIN = outputFolder;
            // A blank project name falls back to "Package", so the default output is
            // "Package.app".
            ProjectName = string.IsNullOrWhiteSpace(projectName) ? "Package" : projectName;
            // The default output goes next to the output folder, not inside it: "C:\Proj\Output\"
            // is trimmed to "C:\Proj\Output", whose parent gives "C:\Proj\Package.app". If the
            // folder has no parent, the folder itself is used.
            PathOut = Path.Combine(
                Path.GetDirectoryName(outputFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    ?? outputFolder, ProjectName + ".app");
        }

        // --------------------------------------------------------------- init

        void PackageCreatorForm_Load(object sender, EventArgs e)
        {
            label_path.Text = PathIN;
            // ENT.txt is read after Config.txt, so its start address overrides PC= or ENT= from
            // the config.
            LoadConfig();
            LoadEnt();
            UpdatePrependLabel();
            // Covers checkboxes that the config left at their defaults, since those fire no
            // CheckedChanged event to set the text boxes.
            UpdateEnables();
            RefreshModules();
        }

        // --------------------------------------------------------- module scan

        void RefreshModules()
        {
            // A rescan starts from scratch, so files deleted since the last scan drop out of the
            // list.
            Modules.Clear();
            listBox_Modules.Items.Clear();
            List<string> warnings = new List<string>();

            // With no folder the list stays empty and Save stays disabled until a later Refresh
            // finds files.
            if (!Directory.Exists(PathIN))
            {
                StatusText = "Output folder not found - build the project first.";
                button_SavePackage.Enabled = false;
                return;
            }

            foreach (string file in Directory.GetFiles(PathIN, "*.bin"))
            {
                string name = Path.GetFileName(file);
                Match m;
                if ((m = RxPaged.Match(name)).Success)
                {
                    string typ = m.Groups[1].Value.ToUpperInvariant();
                    // MB03 pages also get TYPE_ELEM and differ from ELEM only in Group, which
                    // controls sort order and the label text.
                    Modules.Add(new PkgModule
                    {
                        Type = typ == "ZX128" ? TYPE_ZX128 : TYPE_ELEM,
                        Group = typ == "ELEM" ? 0 : typ == "MB03" ? 1 : 2,
                        Page = int.Parse(m.Groups[2].Value),
                        Start = int.Parse(m.Groups[3].Value),
                        Data = File.ReadAllBytes(file),
                        Source = name
                    });
                }
                else if ((m = RxZX48.Match(name)).Success)
                {
                    // Only the load address group is used; the module length comes from the file
                    // size.
                    SplitZX48(int.Parse(m.Groups[1].Value), File.ReadAllBytes(file), name, warnings);
                }
                else
                {
                    warnings.Add("Ignored: " + name);
                }
            }

            // Directory.GetFiles returns names in no fixed order, so sorting here keeps the list
            // and the package layout repeatable.
            Modules = Modules.OrderBy(x => x.Group).ThenBy(x => x.Page).ThenBy(x => x.Start).ToList();
            foreach (PkgModule mod in Modules)
            {
                listBox_Modules.Items.Add(mod);
            }
            // Warnings are added as plain strings after all modules, so they always sit at the
            // bottom of the list.
            foreach (string w in warnings)
            {
                listBox_Modules.Items.Add("! " + w);
            }

            // Overwrites any URAM value the user typed, as the tooltip says Refresh does.
            int uram = AutoURAM();
            textBox_URAM.Text = uram.ToString();
            button_SavePackage.Enabled = Modules.Count > 0;
            StatusText = Modules.Count > 0
                ? Modules.Count + " module(s) ready." + (warnings.Count > 0 ? " See warnings (!)." : "")
                : "No .bin files in Output - build the project first.";
        }

        // ZX48 image may straddle banks - cut it to the pages it covers
        void SplitZX48(int adr, byte[] data, string source, List<string> warnings)
        {
            // Each row holds a 16 KB window's base address and the ZX128 bank mapped there: 0x4000
            // to bank 5, 0x8000 to bank 2 and 0xC000 to bank 0.
            int[,] banks = { { 0x4000, 5 }, { 0x8000, 2 }, { 0xC000, 0 } };
            int end = adr + data.Length;
            // Bytes under 0x4000 fall outside every bank window and are dropped with a warning
            // giving their count.
            if (adr < 0x4000)
            {
                warnings.Add(source + ": " + (Math.Min(end, 0x4000) - adr) + " bytes below 16384 (ROM) skipped");
            }
            // Each window takes the overlap of the image with itself. For an image at 0x5B00 of
            // 0x6000 bytes (end 0xBB00), bank 5 gets 0x2500 bytes at offset 0x1B00, bank 2 gets
            // 0x3B00 bytes at offset 0, and bank 0 gets nothing. Bytes past 0xFFFF are not copied.
            for (int i = 0; i < 3; i++)
            {
                int bankStart = banks[i, 0];
                int start = Math.Max(adr, bankStart);
                int stop = Math.Min(end, bankStart + 0x4000);
                if (stop > start)
                {
                    byte[] part = new byte[stop - start];
                    Array.Copy(data, start - adr, part, 0, part.Length);
                    Modules.Add(new PkgModule
                    {
                        Type = TYPE_ZX128, Group = 2, Page = banks[i, 1], Start = start - bankStart,
                        Data = part, Source = source
                    });
                }
            }
        }

        // --------------------------------------------------------- generation

        static byte[] BuildPackage(List<PkgModule> modules, byte[] prepend,
            uint call, byte flag, byte ireg, uint sp, ushort uram, IProgress<int> progress = null)
        {
            // The output layout is: prepended APP bytes, signature text with a zero terminator,
            // header words, module records, then the run record. Every word goes through WriteWord
            // as two little-endian bytes.
            using (MemoryStream ms = new MemoryStream())
            {
                // The prepended file is copied unchanged, so the new signature follows straight
                // after its last byte.
                if (prepend != null)
                {
                    ms.Write(prepend, 0, prepend.Length);
                }

                byte[] signature = Encoding.UTF8.GetBytes("LnxPckg v1.1 " + DateTime.Now.ToString("yyyy-MM-dd"));
                ms.Write(signature, 0, signature.Length);
                ms.WriteByte(0);

                // The count includes the closing run record as one more entry.
                WriteWord((uint)(modules.Count + 1), ms);
                // Packs the build date into 16 bits: year modulo 100 in bits 9 and up, month in
                // bits 5 to 8 and day in bits 0 to 4. The largest value, year 99, month 12 and day
                // 31, is 51103 and still fits.
                ushort usedVer = (ushort)(((Element.buildDateTime.Year % 100) << 9) + (Element.buildDateTime.Month << 5) + Element.buildDateTime.Day);
                WriteWord(usedVer, ms);  // build date stamp
                WriteWord(uram, ms);     // required URAM pages

                // Progress is measured in raw bytes; the minimum of 1 avoids dividing by zero when
                // there are no modules or all are empty.
                long totalLen = Math.Max(1, modules.Sum(m => (long)m.Data.Length));
                long doneLen = 0;
                if (progress != null)
                {
                    progress.Report(0);
                }
                foreach (PkgModule mod in modules)
                {
                    byte[] data = mod.Data;
                    // compressed only when it is smaller than the raw data
                    byte[] zip = LnxArchive.LnxCompressor.LnxZxCompressV3(data);
                    uint uncLen = (uint)data.Length;
                    byte type = mod.Type;
                    // When compression does not shrink the data the raw bytes are stored with the
                    // base type, and the receiver can tell the two apart by the type code.
                    if (zip.Length < data.Length)
                    {
                        type += 1;
                        data = zip;
                    }
                    // A module record is: type byte, page word, start word, stored length word,
                    // then the uncompressed length word, followed by the stored bytes.
                    ms.WriteByte(type);
                    WriteWord((uint)mod.Page, ms);
                    WriteWord((uint)mod.Start, ms);
                    WriteWord((uint)data.Length, ms);
                    WriteWord(uncLen, ms);
                    ms.Write(data, 0, data.Length);

                    // Counts the raw length, not the stored one, so with modules of 1000 and 3000
                    // bytes the reports are 25 and then 100.
                    doneLen += mod.Data.Length;
                    if (progress != null)
                    {
                        progress.Report((int)(doneLen * 100 / totalLen));
                    }
                }

                ms.WriteByte(0x01);        // end of data block
                WriteWord(call, ms);
                ms.WriteByte(0x00);
                ms.WriteByte(flag);
                ms.WriteByte((flag & 0x02) != 0 ? ireg : (byte)0);
                ms.WriteByte(0x00);
                WriteWord((flag & 0x01) != 0 ? sp : 0, ms);
                return ms.ToArray();
            }
        }

        // Highest page among exported ELEM pages + 1 (= required URAM in 8KB pages).
        int AutoURAM()
        {
            // MB03 modules share TYPE_ELEM, so their pages count here too; a list with only ZX128
            // modules gives 0.
            List<PkgModule> elem = Modules.Where(m => m.Type == TYPE_ELEM).ToList();
            return elem.Count == 0 ? 0 : elem.Max(m => m.Page) + 1;
        }

        bool TryGetURAM(out ushort uram)
        {
            uram = 0;
            // Accepts any format TryParseNum reads, e.g. "$10" gives 16 pages.
            if (!TryParseNum(textBox_URAM.Text, out int v) || v < 0 || v > 0xFFFF)
            {
                return Fail(textBox_URAM, "Bad URAM pages (0-65535).");
            }
            uram = (ushort)v;
            int auto = AutoURAM();
            // A value below the computed minimum is only a warning; the package is still built
            // with the typed value.
            if (v < auto)
            {
                StatusText = "Warning: URAM " + v + " < highest page + 1 (" + auto + ").";
            }
            return true;
        }

        // ----------------------------------------------------------- fields

        byte GetFlag()
        {
            byte flag = 0x00;
            if (checkBox_SetSP.Checked) flag |= 0x01;
            if (checkBox_SetIM2aI.Checked) flag |= 0x02;
            if (checkBox_EI.Checked) flag |= 0x04;
            if (checkBox_WaitKey.Checked) flag |= 0x08;
            if (checkBox_FileClose.Checked) flag |= 0x10;
            if (checkBox_Wait2sec.Checked) flag |= 0x20;
            return flag;
        }

        bool TryGetRunParams(out uint call, out byte ireg, out uint sp)
        {
            call = 0; ireg = 0; sp = 0;
            if (!TryParseNum(textBox_StartAdr.Text, out int v) || v < 0 || v > 65535)
            {
                return Fail(textBox_StartAdr, "Bad start address (0-65535).");
            }
            call = (uint)v;
            if (checkBox_SetIM2aI.Checked)
            {
                if (!TryParseNum(textBox_RegI.Text, out v) || v < 0 || v > 255)
                {
                    return Fail(textBox_RegI, "Bad I register value (0-255).");
                }
                ireg = (byte)v;
            }
            if (checkBox_SetSP.Checked)
            {
                if (!TryParseNum(textBox_SP.Text, out v) || v < 0 || v > 65535)
                {
                    return Fail(textBox_SP, "Bad stack pointer (0-65535).");
                }
                sp = (uint)v;
            }
            return true;
        }

        /// <summary>
        /// Always returns false, so callers can write "return Fail(...)" to report an error and
        /// stop in one step.
        /// </summary>
        bool Fail(Control c, string msg)
        {
            StatusText = msg;
            c.Focus();
            if (c is TextBox tb)
            {
                tb.SelectAll();
            }
            return false;
        }

        // Decimal, #hex, $hex, 0xhex, 1ABCh
        static bool TryParseNum(string s, out int value)
        {
            // "#C000", "$C000", "0xC000" and "C000h" all give 49152; anything else is read as
            // decimal, e.g. "100" gives 100.
            value = 0;
            if (s == null) return false;
            s = s.Trim();
            if (s.Length == 0) return false;

            string hex = null;
            if (s.StartsWith("#") || s.StartsWith("$")) hex = s.Substring(1);
            else if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = s.Substring(2);
            else if (s.EndsWith("h", StringComparison.OrdinalIgnoreCase)) hex = s.Substring(0, s.Length - 1);

            if (hex != null)
            {
                return int.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out value);
            }
            // NumberStyles.Integer accepts a leading sign, so "-5" parses here and the callers'
            // range checks reject it; the hex forms take no sign.
            return int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Keeps only the low 16 bits, low byte first: 0x12345 is written as 0x45, 0x23.
        /// </summary>
        static void WriteWord(uint num, MemoryStream ms)
        {
            ms.WriteByte((byte)(num & 0xFF));
            ms.WriteByte((byte)((num >> 8) & 0xFF));
        }

        // Existing package - starts with PckgSignature ("LnxPckg")
        static bool IsPackage(byte[] data)
        {
            // Compares only the leading bytes with the ASCII signature, so a file that has
            // something prepended before its package does not match.
            byte[] sig = Encoding.ASCII.GetBytes(PckgSignature);
            if (data == null || data.Length < sig.Length) return false;
            for (int i = 0; i < sig.Length; i++)
            {
                if (data[i] != sig[i]) return false;
            }
            return true;
        }

        // ----------------------------------------------------------- config

        void LoadConfig()
        {
            // A missing file leaves all fields as they are.
            string file = Path.Combine(PathIN, ConfigFileName);
            if (!File.Exists(file))
            {
                return;
            }
            try
            {
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    // Lines starting with ";" are comments; lines without "=" and unknown keys are
                    // skipped without a warning.
                    if (line.Length == 0 || line.StartsWith(";"))
                    {
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq == -1)
                    {
                        continue;
                    }
                    // Keys are case-insensitive; if a key repeats, the later line wins. PC and ENT
                    // both set the start address.
                    string key = line.Substring(0, eq).Trim().ToUpperInvariant();
                    string val = line.Substring(eq + 1).Trim();
                    // Only "TRUE" in any case or "1" turns a checkbox on; any other value,
                    // including an empty one, turns it off.
                    bool flag = val.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || val == "1";
                    switch (key)
                    {
                        case "PC": textBox_StartAdr.Text = val; break;
                        case "ENT": textBox_StartAdr.Text = val; break;
                        case "SP": textBox_SP.Text = val; break;
                        case "IREG": textBox_RegI.Text = val; break;
                        case "WAITKEY": checkBox_WaitKey.Checked = flag; break;
                        case "WAIT2SEC": checkBox_Wait2sec.Checked = flag; break;
                        case "EI": checkBox_EI.Checked = flag; break;
                        case "IM2": checkBox_SetIM2aI.Checked = flag; break;
                        case "SETSP": checkBox_SetSP.Checked = flag; break;
                        case "FILECLOSE": checkBox_FileClose.Checked = flag; break;
                        // An empty OUTFILE keeps the default path built in the constructor, while
                        // an empty PREPEND clears the prepend.
                        case "OUTFILE": if (val.Length > 0) PathOut = val; break;
                        case "PREPEND": PathPrepend = val; break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Keys read before the failing point stay applied.
                StatusText = "Config.txt error: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes the start address as PC and never as ENT; the text boxes are stored as typed, so
        /// LoadConfig gets them back unchanged. IO errors reach the caller, and each caller catches
        /// them.
        /// </summary>
        void SaveConfig()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("; LordeNo package config");
            sb.AppendLine("PC=" + textBox_StartAdr.Text.Trim());
            sb.AppendLine("SETSP=" + (checkBox_SetSP.Checked ? "1" : "0"));
            sb.AppendLine("SP=" + textBox_SP.Text.Trim());
            sb.AppendLine("IM2=" + (checkBox_SetIM2aI.Checked ? "1" : "0"));
            sb.AppendLine("IREG=" + textBox_RegI.Text.Trim());
            sb.AppendLine("EI=" + (checkBox_EI.Checked ? "1" : "0"));
            sb.AppendLine("WAITKEY=" + (checkBox_WaitKey.Checked ? "1" : "0"));
            sb.AppendLine("WAIT2SEC=" + (checkBox_Wait2sec.Checked ? "1" : "0"));
            sb.AppendLine("FILECLOSE=" + (checkBox_FileClose.Checked ? "1" : "0"));
            sb.AppendLine("OUTFILE=" + PathOut);
            sb.AppendLine("PREPEND=" + PathPrepend);
            // Creates the output folder if needed, so the config can be saved before the first
            // build.
            Directory.CreateDirectory(PathIN);
            File.WriteAllText(Path.Combine(PathIN, ConfigFileName), sb.ToString());
        }

        // ENT.txt holds the start address
        void LoadEnt()
        {
            string file = Path.Combine(PathIN, EntFileName);
            if (File.Exists(file))
            {
                string line = File.ReadAllText(file).Trim();
                // An empty or whitespace-only ENT.txt leaves the current start address alone.
                if (line.Length > 0)
                {
                    textBox_StartAdr.Text = line;
                }
            }
        }

        // --------------------------------------------------------- UI helpers

        string StatusText
        {
            get { return toolStripStatusLabel_Status.Text; }
            set
            {
                // The tooltip repeats the text so that long messages cut off in the strip can
                // still be read in full.
                toolStripStatusLabel_Status.Text = value;
                toolStripStatusLabel_Status.ToolTipText = value;
            }
        }

        void UpdateEnables()
        {
            textBox_RegI.Enabled = checkBox_SetIM2aI.Checked;
            textBox_SP.Enabled = checkBox_SetSP.Checked;
        }

        /// <summary>
        /// A path whose file no longer exists is shown with a "(missing!)" mark, and its full path
        /// stays in the tooltip.
        /// </summary>
        void UpdatePrependLabel()
        {
            if (string.IsNullOrEmpty(PathPrepend))
            {
                label_Prepend.Text = "(none)";
                toolTip1.SetToolTip(label_Prepend, "No APP is prepended.");
            }
            else
            {
                bool exists = File.Exists(PathPrepend);
                label_Prepend.Text = CompactPath(PathPrepend, exists ? "" : "  (missing!)", label_Prepend);
                toolTip1.SetToolTip(label_Prepend, PathPrepend);
            }
            // Reset stays disabled while busy, matching SetBusy.
            button_PrependReset.Enabled = !Busy && !string.IsNullOrEmpty(PathPrepend);
        }

        // Shorten long path from the middle - keep drive root and file name, elide folders
        static string CompactPath(string path, string suffix, Label lbl)
        {
            // The suffix is measured together with the path, so the mark is never pushed out of
            // view.
            int maxW = lbl.ClientSize.Width - lbl.Padding.Horizontal;
            Func<string, bool> fits = s => TextRenderer.MeasureText(s + suffix, lbl.Font).Width <= maxW;
            if (fits(path))
            {
                return path + suffix;
            }
            string trimmed = path;
            string root = Path.GetPathRoot(path) ?? "";
            string[] parts = path.Substring(root.Length).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fileName = parts[parts.Length - 1];
            // Drops folders from the front one at a time: "C:\A\B\C\file.app" tries
            // "C:\...\B\C\file.app", then "C:\...\C\file.app", then "C:\...\file.app". The last
            // fallback is that shortest form even if it still does not fit.
            for (int keep = 1; keep < parts.Length; keep++)
            {
                trimmed = root + "..." + Path.DirectorySeparatorChar + string.Join(Path.DirectorySeparatorChar.ToString(), parts, keep, parts.Length - keep);
                if (fits(trimmed))
                {
                    return trimmed + suffix;
                }
            }
            return root + "..." + Path.DirectorySeparatorChar + fileName + suffix;
        }

        void SetBusy(bool busy)
        {
            Busy = busy;
            // Save stays disabled after a run if the last scan found no modules.
            button_SavePackage.Enabled = !busy && Modules.Count > 0;
            button_Close.Enabled = !busy;
            button_Refresh.Enabled = !busy;
            button_SaveConfig.Enabled = !busy;
            button_PrependSelect.Enabled = !busy;
            button_PrependReset.Enabled = !busy && !string.IsNullOrEmpty(PathPrepend);
            UseWaitCursor = busy;
        }

        void PackageCreatorForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only closes started by the user are blocked; other close reasons still proceed
            // during generation.
            if (Busy && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
        }

        void checkBox_SetIM2aI_CheckedChanged(object sender, EventArgs e)
        {
            UpdateEnables();
        }

        void checkBox_SetSP_CheckedChanged(object sender, EventArgs e)
        {
            UpdateEnables();
        }

        void button_Refresh_Click(object sender, EventArgs e)
        {
            // Reloads ENT.txt first so a rebuilt start address appears together with the new
            // module list.
            LoadEnt();
            RefreshModules();
            UpdatePrependLabel();
        }

        void button_SaveConfig_Click(object sender, EventArgs e)
        {
            try
            {
                SaveConfig();
                StatusText = "Config saved.";
            }
            catch (Exception ex)
            {
                StatusText = "Config save error: " + ex.Message;
            }
        }

        void button_PrependSelect_Click(object sender, EventArgs e)
        {
            // Start in the folder of the current PREPEND or of the package
            string startDir = string.IsNullOrEmpty(PathPrepend)
                ? Path.GetDirectoryName(PathOut)
                : Path.GetDirectoryName(PathPrepend);
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Vybrat APP, který bude před balíčkem",
                Filter = "Package (*.app)|*.app|Všechny soubory (*.*)|*.*",
                CheckFileExists = true,
                InitialDirectory = (Directory.Exists(startDir)) ? startDir : PathIN
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The file is accepted even if it does not look like a package; that only produces
                // a warning below.
                PathPrepend = dlg.FileName;
            }
            UpdatePrependLabel();
            try
            {
                byte[] data = File.ReadAllBytes(PathPrepend);
                StatusText = IsPackage(data)
                    ? "Prepend APP selected (" + data.Length + " bytes)."
                    : "Warning: selected file does not start with LnxPckg.";
                // The choice is written to Config.txt at once, so it survives without pressing
                // Save Config.
                SaveConfig();
            }
            catch (Exception ex)
            {
                StatusText = "Error: " + ex.Message;
            }
        }

        void button_PrependReset_Click(object sender, EventArgs e)
        {
            PathPrepend = "";
            UpdatePrependLabel();
            try
            {
                // Errors while saving are ignored; the prepend is cleared for this session either
                // way.
                SaveConfig();
            }
            catch
            {
            }
            StatusText = "Prepend APP removed.";
        }

        async void button_SavePackage_Click(object sender, EventArgs e)
        {
            // Guards against a second click arriving before SetBusy has disabled the button.
            if (Busy)
            {
                return;
            }
            if (!TryGetRunParams(out uint call, out byte ireg, out uint sp))
            {
                return;
            }
            if (!TryGetURAM(out ushort uram))
            {
                return;
            }
            // Checked before the dialog so the user does not pick a target only to fail
            // afterwards.
            if (!string.IsNullOrEmpty(PathPrepend) && !File.Exists(PathPrepend))
            {
                StatusText = "Prepend APP not found: " + Path.GetFileName(PathPrepend);
                return;
            }

            string startDir = Path.GetDirectoryName(PathOut);
            using (SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "Uložit balíček",
                Filter = "Package (*.app)|*.app|Všechny soubory (*.*)|*.*",
                DefaultExt = "app",
                AddExtension = true,
                FileName = Path.GetFileName(PathOut),
                InitialDirectory = (Directory.Exists(startDir)) ? startDir : PathIN
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Writing over the prepended APP would replace the file being copied in, so the
                // same path (compared case-insensitively as a full path) is refused.
                if (!string.IsNullOrEmpty(PathPrepend) &&
                    string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(PathPrepend), StringComparison.OrdinalIgnoreCase))
                {
                    StatusText = "Target can not be the same file as the prepended APP.";
                    return;
                }
                // Kept even if generation later fails, so the next dialog opens at this path.
                PathOut = dlg.FileName;
            }

            // Snapshot modules for the worker thread
            List<PkgModule> modules = new List<PkgModule>(Modules);
            // Flag and paths are read on the UI thread now, since the worker must not touch
            // controls or fields the UI can change.
            byte flag = GetFlag();
            string prependPath = PathPrepend;
            string outPath = PathOut;

            SetBusy(true);
            StatusText = "Generating...";
            toolStripProgressBar1.Value = 0;
            toolStripProgressBar1.Visible = true;
            // Progress<T> captures the UI SynchronizationContext - reports arrive on the form thread
            IProgress<int> progress = new Progress<int>(pct =>
            {
                toolStripProgressBar1.Value = Math.Max(0, Math.Min(100, pct));
            });
            try
            {
                // Set inside the worker and read only after the await, which resumes on the form
                // thread.
                int prependLen = 0;
                byte[] package = await Task.Run(() =>
                {
                    // The prepend is read in the worker, so a file deleted after the earlier check
                    // makes the task throw, and the catch below shows the error.
                    byte[] prepend = string.IsNullOrEmpty(prependPath) ? null : File.ReadAllBytes(prependPath);
                    prependLen = prepend != null ? prepend.Length : 0;
                    byte[] result = BuildPackage(modules, prepend, call, flag, ireg, sp, uram, progress);
                    File.WriteAllBytes(outPath, result);
                    return result;
                });
                // Runs only after the file is written; if it throws, the status shows that error
                // instead of the saved message even though the package exists.
                SaveConfig();
                StatusText = "Package saved (" + package.Length + " bytes" +
                    (prependLen > 0 ? ", " + prependLen + " prepended" : "") +
                    "): " + Path.GetFileName(outPath);
            }
            catch (Exception ex)
            {
                StatusText = "Error: " + ex.Message;
            }
            finally
            {
                // Runs on every path so the form never stays locked after a failure.
                toolStripProgressBar1.Visible = false;
                SetBusy(false);
            }
        }

        void button_Close_Click(object sender, EventArgs e)
        {
            // button_Close is also the CancelButton, so Escape reaches here as well, and
            // FormClosing blocks it while Busy.
            Close();
        }
    }
}
