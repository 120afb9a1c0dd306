/*
 * Assembles the project and can then start the result on the emulated machine. CompilerStart may
 * first pause the Z80, then runs CompilerThr on a new thread. CompilerThr resets shared static
 * state and runs pass 1 from main.asm. It then repeats PassN for dependencies until IfUsedChange
 * stays false, and repeats pass 3 while jumps are out of range or forward references ask for it,
 * optionally rewriting JR as JP. If Build is set, it runs write passes until label values settle.
 * LoadModule supplies each module's text, AddWarning collects messages, and CompilerStop asks the
 * thread to end and waits for Progress to clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.Text.RegularExpressions;

using LnxArchive;

namespace LordeNo
{
    static partial class LnxCompiler
    {
        public static List<ImageConvertor_def> ImagesBINdata;
        public static List<HGFXBPLconvertor_def> HGFXBPLdata;

        /// <summary>
        /// Priority values stored with each message in Chyby; priority 2 is also used below for
        /// notices such as an automatic JR-to-JP rewrite.
        /// </summary>
        const int IsWarning = 1;
        const int IsError   = 0;

        /// <summary>
        /// Filled by PassN with one entry per out-of-range relative jump and rebuilt before each
        /// pass; each entry's Priority holds the index of the offending line in AsmCode.
        /// </summary>
        public static List<ErrorDef> JrJp_lines;
        /// <summary>
        /// Reset to 0 before every pass.
        /// </summary>
        static int PUT_offset = 0;
        /// <summary>
        /// Entry address, set to -1 before each pass and on cancel; after a clean compile it is
        /// masked to 16 bits and used to start the program.
        /// </summary>
        public static int ENT = 0;
        static int ORG = -1;
        static int AsmForModel;

        /// <summary>
        /// Bit flags combined into the value PassN returns, so several conditions can be tested at
        /// once; 0 means the pass reported nothing.
        /// </summary>
        public const int Pass_E_Stop = 1;
        public const int Pass_E_JRJP_OutOfRange = 2;
        public const int Pass_E_IfUsed_changed = 4;
        public const int Pass_E_RepeatNeed = 8;
        public const int Pass_E_SomeErrors = 64;
        public const int Pass_E_NoCompiled = 128;
        public const int Pass_E_LabelNotDefined = 256;

        /// <summary>
        /// Message list grown one element at a time by AddWarning; while it is null, nothing can be
        /// recorded. It is emptied at the start of a run and again before pass 3.
        /// </summary>
        public static ErrorDef[] Chyby;
        public static ErrorDef[] RegionAsm;
        /// <summary>
        /// Grown by AddAsmLine; indexes into it are what JrJp_lines entries carry.
        /// </summary>
        public static CodeLineDef[] AsmCode;

        /// <summary>
        /// Sentinels well above 0xFFFF, so they cannot be confused with any 16-bit address or
        /// value.
        /// </summary>
        public const int ERR_NedefinovanyLabel = 9000001;
        public const int ERR_BezHodnoty        = 9000000;
        public const int ERR_BadValue          = 9000002;
        public const int ERR_Ignoruj           = 9000003;

        /// <summary>
        /// Macro list, reset at every run with MakroLabel restarting at 1.
        /// </summary>
        public static List<MakroDef> Makra;
        public static int MakroLabel;
        public static int debug_step;

        /// <summary>
        /// Set to true when a run starts and cleared by each message AddWarning stores.
        /// </summary>
        static bool BezWarningu; // ==false neloguj podezrelé věci

        /// <summary>
        /// Indexed by offset within a 16 KB page and by RAM page; reallocated for each pass by
        /// RamInfo_Clear and dropped by RamInfo_Disable.
        /// </summary>
        public static RamInfoDef[,] RAMinfo; // pro HiLight v source

        /// <summary>
        /// Sized by DivIDE.MemoryMapping in RamInfo_Clear: 4, 16 or 64 banks of 8192 entries.
        /// </summary>
        public static RamInfoDef[,] Divide_RAMinfo; // pro HiLight v ROM disku v Debug Window

        public static RamInfoDef[] MB03_RAMinfo;
        public static int MB03_TopMemUse = 0;
        /// <summary>
        /// Set to -1 so the MB03 usage data is rebuilt on the next pass.
        /// </summary>
        static int MB03_TopMemUse_OldVal = 0;

        public static RamInfoDef[] ELEM_RAMinfo; // RAM
        public static int ELEM_TopMemUse = 0;
        static int ELEM_TopMemUse_OldVal = 0;
        public static RamInfoDef[] ELEM_ROMinfo; // ROM page 59 and 60
        public static bool ELEM_EROMuse;

        /// <summary>
        /// Kind tags: only isInstr has bit 7 clear, while the four data kinds (128 to 131) all have
        /// it set.
        /// </summary>
        public const byte isInstr = 1;
        public const byte isDEFB  = 128;
        public const byte isDEFWa = 129;
        public const byte isDEFWb = 130;
        public const byte isText  = 131;

        /// <summary>
        /// Started when a run begins and stopped on success; its elapsed time is shown in seconds.
        /// </summary>
        static Stopwatch CompileTime;

        /// <summary>
        /// Used only when starting with RunInBasic == 2: if its Zone is not -1, its pages are
        /// mapped before the run and its GID is loaded into HL.
        /// </summary>
        public static ExtMem_def ExtMemRun;

        static string[] tokens;
        static int PrefiX;
        static int Ppos;
        static bool IsWord;
        static bool IsRelative;

        /// <summary>
        /// Powers of two, so operand kinds can be OR-ed into one mask.
        /// </summary>
        const int IsRegister8 = 1;
        const int IsRegister16 = 2;
        const int IsNumber = 4;
        const int IsPodminka = 8;
        const int IsIx = 16;
        const int IsIy = 32;
        const int IsInstruction = 64;

        static int NN;
        static int CoTo;

        public static Image SourceChecker_image;
        public static int SourceChecker_image_Heigth;
        public static string SourceChecker_TXT;

        public static int RadkuVokne;
        public static int CursorPosX;

        /// <summary>
        /// Clears JumpRefsReady before emptying Labels and LabelsIndex together under LabelsLock.
        /// JumpRefsReady is set true again only at the end of CompilerThr, after the new JumpRefs
        /// are published.
        /// </summary>
        static void ResetLabelsIndex()
        {
            JumpRefsReady = false;
            lock (LabelsLock)
            {
                Labels = new NavestiDef[0];
                LabelsIndex.Clear();
            }
        }
    
        /// <summary>
        /// Builds a full path for a module name that contains a backslash. A name with a drive
        /// colon at index 1 is returned unchanged; otherwise each leading "..\" removes one folder
        /// from ProjectPath. It returns "" for a bare file name or when ".." climbs above the top
        /// folder, and callers then fall back to ResolveModulePath. Example: ProjectPath
        /// "C:\proj\src\" and Module "..\lib\a.asm" give "C:\proj\src", then "C:\proj", then
        /// "C:\proj\lib\a.asm".
        /// </summary>
        static string ParsePath(string Module)
        {
            int i, j;
            string Path;

            if ((Module.IndexOf('\\') != -1) || (Module.IndexOf("..\\") != -1))
            {
                if (Module.IndexOf(':') == 1)
                    return Module; // je to plná cesta

                Path = ProjectPath;
                // Dropping the trailing separator makes LastIndexOf find the parent folder rather
                // than the end of the string.
                if ((Path.Length > 1) && (Path.Right(1) == "\\")) Path = Path.Left(Path.Length - 1);

                while (Module.Left(3) == "..\\")
                {
                    Module = Module.Substring(3);
                    j = Path.LastIndexOf('\\');
                    if (j == -1) return "";
                    Path = Path.Left(j);
                }

                Path = Path + "\\" + Module;

                return Path;
            }

            return "";
        }

        /// <summary>
        /// Creates the COM object registered under this CLSID through late binding, asks it for the
        /// shortcut at LnkFullPath and reads its TargetPath. It returns null when the target is
        /// empty, does not exist, or when any step throws.
        /// </summary>
        static string ResolveShortcutTarget(string LnkFullPath)
        {
            try
            {
                Type t = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                dynamic shell = Activator.CreateInstance(t);
                dynamic shortcut = shell.CreateShortcut(LnkFullPath);
                string target = shortcut.TargetPath;
                if (string.IsNullOrEmpty(target) || !File.Exists(target))
                    return null;
                return target;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Clearing the cached folder makes the next ResolveModulePath call rescan the folder's
        /// .lnk files.
        /// </summary>
        public static void ResetLinkCache()
        {
            LinkTargetCacheProjectPath = null;
        }
        /// <summary>
        /// Tries ProjectDir + FileName first; the plain concatenation expects ProjectDir to end
        /// with a separator. If that file is missing, it looks the name up among the targets of the
        /// .lnk shortcuts in the folder, so a module can be a shortcut to a file elsewhere. In
        /// every failing case it returns the direct path, and the caller's file read then reports
        /// the missing file.
        /// </summary>
        public static string ResolveModulePath(string ProjectDir, string FileName)
        {
            string direct = ProjectDir + FileName;
            if (File.Exists(direct))
                return direct;

            try
            {
                // Zkusi aktualni slozku
                if (!Directory.Exists(ProjectDir))
                    return direct; // Složka projektu neexistuje, vratit puvodni cestu

                // Cache
                if (LinkTargetCacheProjectPath != ProjectDir)
                {
                    // The cache is rebuilt only when the folder differs from the last one scanned.
                    // Target names compare case-insensitively, and a later shortcut to a file with
                    // the same name replaces an earlier one.
                    LinkTargetCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    LinkTargetCacheProjectPath = ProjectDir;

                    foreach (string lnk in Directory.GetFiles(ProjectDir, "*.lnk"))
                    {
                        string target = ResolveShortcutTarget(lnk);
                        if (target != null)
                        {
                            string targetName = Path.GetFileName(target);
                            LinkTargetCache[targetName] = target;
                        }
                    }
                }

                string fromCache;
                if (LinkTargetCache.TryGetValue(FileName, out fromCache))
                    return fromCache;
            }
            catch
            {
                // Ignorovat chyby (práva, sítě, uzamčené soubory apod.)
            }

            return direct;
        }

        /// <summary>
        /// Returns a module's source text, chosen by its extension, or null. A module open in the
        /// editor (EditedModule holds the lowercase name) returns EditedCode, so unsaved edits get
        /// assembled. Binary-style files become defb lines through Bin2Text, .asm files are read
        /// from disk, and .slb files are extracted from the library archive. A name that is too
        /// short, an import read failure or an unknown type adds an error and sets StopCompiler. A
        /// missing or unreadable .asm or .slb only returns null.
        /// </summary>
        public static string LoadModule(string Module, int ZJakeRadkyVolano, string ZJakehoModuluVolano)
        {
            string Path;
            byte[] Data;

            int i;

            string Text;

            Path = ParsePath(Module);

            // The guard keeps the Substring(Module.Length - 4) calls below from getting a negative
            // index.
            if (Module.Length < 4) {
                AddError(ZJakeRadkyVolano, ZJakehoModuluVolano, "Filename error 0x068");
                StopCompiler = true;
                return null;
            }

            if (EditedModule == Module.ToLower())
            {
                return EditedCode;
            }

            if (Module.Right(4) == ".txt" ||
                Module.Right(4) == ".bin" ||
                Module.Right(4) == ".raw" ||
                Module.Right(4) == ".scr" ||
                Module.Right(5) == ".binc" ||
                Module.Right(5) == ".scrc")
            {
                try
                {   
					// ParsePath returns "" for a plain file name, so the project folder and its
					// shortcuts are searched instead.
					if (Path == "")
					{
						Data = File.ReadAllBytes(ResolveModulePath(ProjectPath, Module));
					}
					else
					{
						Data = File.ReadAllBytes(Path);
					}
                }
                catch (Exception e)
                {
                    AddError(ZJakeRadkyVolano, ZJakehoModuluVolano, "Import file error (" + e.Message + ")");
                    StopCompiler = true;
                    return null;
                }

                return Bin2Text(Data);
            }
            else
            if (Module.Substring(Module.Length - 4) == ".asm")
            {
                try
                {
                    if (Path == "")
					{
	                    Path = ResolveModulePath(ProjectPath, Module);
					}
	                    
                    if (File.Exists(Path)) {
                        Text = File.ReadAllText(Path);
                    }
                    else {
                        return null; }

                    // A single Replace only halves each run of tabs, so it repeats until none are
                    // left; for example, three tabs become two and then one.
                    do
                    {
                        Text = Text.Replace("\t\t", "\t"); // prvně bez Replace("  ", "\t");
                        i = Text.IndexOf("\t\t");
                    }
                    while (i >= 0);

                    // Removing "\r" leaves lines split by "\n" alone.
                    Text = Text.Replace("\t ", "\t");
                    Text = Text.Replace("\r", ""); // kvuli debuggeru - viz AddAsmLine()
                    return Text;
                }
                catch { return null; }
            }
            else
            if (Module.Substring(Module.Length - 4) == ".slb")
            {
                // The whole archive is reread for each .slb module. The extracted bytes are
                // decoded with Encoding.Default, and library text also has double spaces turned
                // into tabs before the same tab clean-up that .asm files get.
                try
                {
                    LnxCompressor ArchivePodle = new LnxCompressor();
                    ArchivePodle.ArchiveData = File.ReadAllBytes(ZXspectrumForm.AppPath + @"Content\zxlib\" + "data.lnx");

                    Data = ArchivePodle.ExtractFile(Module);
                    Text = System.Text.Encoding.Default.GetString(Data);

                    Text = Text.Replace("  ", "\t"); // " LABEL\tJP MODELCHECK"

                    do
                    {
                        Text = Text.Replace("\t\t", "\t"); // prvně bez Replace("  ", "\t");
                        i = Text.IndexOf("\t\t");
                    }
                    while (i >= 0);

                    Text = Text.Replace("\t ", "\t");
                    Text = Text.Replace("\r", ""); // kvuli debuggeru - viz AddAsmLine()
                    return Text;
                }
                catch { return null; }
            }

            AddError(ZJakeRadkyVolano, ZJakehoModuluVolano, "Import error (unknown module type)");
            StopCompiler = true;
            return null;
        }

        /// <summary>
        /// Renders the bytes as defb lines of up to 16 decimal values separated by ", ", each line
        /// starting with tab, defb, tab, and the last value ending in "\n". For example, 17 bytes
        /// give one full line of 16 values and a second line with one value. An empty array gives
        /// "". It returns null once StopCompiler is set, so a large import can be abandoned part
        /// way.
        /// </summary>
        public static string Bin2Text(byte[] Data)
        {
            string Text;
            int i;
            
            Text = "";

            for (i = 0; i < Data.Length; i++) {

                if ((i & 0xf) == 0) Text += "\tdefb\t";
                Text += Data[i].ToString();
                if (i == Data.Length - 1) return Text + "\n";
                if ((i & 0xf) == 0xf) Text += "\n";
                else Text += ", ";

                if (StopCompiler) return null;
            }

            return Text;
        }

        /// <summary>
        /// Keeps at most one message per line number. The match is on Line alone, so any later
        /// message for that number is dropped, even an error, even one from another module, and
        /// even one of the Line -1 run-wide messages. Each stored message copies the array into a
        /// new one a single element longer.
        /// </summary>
        public static void AddWarning(int Line, string Module, string Description, int Priority)
        {
            int i;
            ErrorDef[] NewChyby;

            if (Chyby == null) return;

            for (i = 0; i < Chyby.Length; i++)
            {
                if (Chyby[i].Line == Line) return; // jen jedna chyba na radek
            }

            NewChyby = new ErrorDef[Chyby.Length + 1];
            Chyby.CopyTo(NewChyby, 0);
            NewChyby[Chyby.Length] = new ErrorDef();

            NewChyby[Chyby.Length].Line = Line;
            NewChyby[Chyby.Length].Module = Module;
            NewChyby[Chyby.Length].Description = Description;
            NewChyby[Chyby.Length].Priority = Priority;

            Chyby = NewChyby;

            BezWarningu = false;
        }

        /// <summary>
        /// Sets the SomeErrors bit in Pass_error even when AddWarning drops the message as a
        /// duplicate.
        /// </summary>
        public static void AddError(int Line, string Module, string Description)
        {
            AddWarning(Line, Module, Description, IsError);
            Pass_error |= Pass_E_SomeErrors;
        }

        /// <summary>
        /// Stops any compile already running. Unless the machine starts with a reset, it asks the
        /// Z80 to pause and polls up to 8 times at 250 ms; if the pause never takes effect, the
        /// request is withdrawn so emulation keeps running. The compile then runs on its own thread
        /// and this method returns at once.
        /// </summary>
        public static void CompilerStart()
        {
            AssemblerEditor.RefreshTimeZa = 0;

            if (Progress)
                CompilerStop();

            ErrorsListReady = false;

            if (!Z80.StartWithReset)
            {
                Z80.CPU_pause = true; // Zastav Z80

                int waitCount = 8; // 2 sek
                while (!Z80.CPU_is_paused && (waitCount > 0))
                {
                    Thread.Sleep(250);
                    waitCount--;
                }

                if (waitCount == 0)
                    Z80.CPU_pause = false;
            }

            Thread CompThread = new Thread(CompilerThr);
            CompThread.Start();
        }

        /// <summary>
        /// Sets StopCompiler and polls Progress every 250 ms, at most 21 times (about 5.25 s). It
        /// returns true only if no compile is running afterwards. StopCompiler is left set, and
        /// CompilerThr clears it when a new run starts.
        /// </summary>
        public static bool CompilerStop()
        {
            if (Progress)
            {
                StopCompiler = true;
                int waitCount = 20;

                while (Progress)
                {
                    Thread.Sleep(250);
                    waitCount--;
                    if (waitCount < 0)
                        break;
                }
            }

            if (Progress)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Gives each pass fresh highlight arrays. A DivIDE mapping other than 0, 1 or 2 leaves
        /// Divide_RAMinfo as it was. The MB03 and ELEM arrays are nulled and their old top values
        /// set to -1 so they are built again.
        /// </summary>
        public static void RamInfo_Clear()
        {
            RAMinfo = new RamInfoDef[16384, ULA.RAMpagesTotal];

            if (DivIDE.Enable)
            {
                switch (DivIDE.MemoryMapping)
                {
                    case 0:
                        {
                            Divide_RAMinfo = new RamInfoDef[4, 8192];
                            break;
                        }

                    case 1:
                        {
                            Divide_RAMinfo = new RamInfoDef[16, 8192];
                            break;
                        }

                    case 2:
                        {
                            Divide_RAMinfo = new RamInfoDef[64, 8192];
                            break;
                        }
                }
            }

            if (MB03.Enable) {
                MB03_RAMinfo = null;
                MB03_TopMemUse_OldVal = -1;
            }

            if (ULA.SelectedModel == Pass_E_NoCompiled) {
                ELEM_RAMinfo = null;
                ELEM_ROMinfo = null;
                ELEM_TopMemUse_OldVal = -1;
            }
        }
        
        /// <summary>
        /// Used before the write passes; RamInfo_Clear inside the write loop allocates the arrays
        /// again.
        /// </summary>
        public static void RamInfo_Disable()
        {
            RAMinfo = null;
            
            if (DivIDE.Enable) Divide_RAMinfo = null;
            if (MB03.Enable) MB03_RAMinfo = null;

            if (ULA.SelectedModel == Pass_E_NoCompiled) {
                ELEM_RAMinfo = null;
                ELEM_ROMinfo = null;
            }
        }
        
        /// <summary>
        /// Runs the whole compile on the worker thread. Every exit after Progress is set clears it
        /// again, either through Compiler_Cancel or directly.
        /// </summary>
        static void CompilerThr()
        {
            int Celkem;
            int i;
            int Pass;
            int j;

            string JrJpReplace;
            Match M;
			
            if (Progress)
            {
                return;
            }

            StopCompiler = false;

            // Clears the ten export slots left by a previous run.
            for (i = 0; i < 10; i++)
            {
                ExportASM_path[i] = "";
                ExportASM_text[i] = "";
            }

            ULA.HGFX_Reset();

            ResetLabelsIndex();

            CompileTime = new Stopwatch();
            CompileTime.Start();

            debug_step = 0;
            Z80.WatchData_Clear();

            ProtectOverlaps = true;
            BigIncbin = false;
            ELEM_EROMuse = false;
            ElementaRampage = false;
            AsmWriteEROM = -1;
            ProgramCompiledOK = false;
            Z80.ROM_Read_Only = true;
            BezWarningu = true;
            AsmRamPage = 0;
            AsmRomPage = 0;
            AsmForModel = ULA.SelectedModel;
            WriteCode = false;

            // From here on, CompilerStop and CompilerStart treat a compile as running.
            Progress = true;

            InfoText_1 = "Pass 1 (Preparing)";
            CelkemLines = 0;
            AssembledBytes = 0;
            ORG = -1;

            MinAdrWrite = -1;
            MaxAdrWrite = -1;
            UseRamPage = false;
            MB03_TopMemUse = MB03_TopMemUse_OldVal = -1;

            ResetLabelsIndex();

            Makra = new List<MakroDef>(0);
            MakroEditovany = -1;
            MakroLabel = 1;

            RegionAsm = new ErrorDef[0];
            AssemblerEditor.RegionRefresh = true;

            Z80.DeleteCompilersBreakpoint();
            AsmCode = new CodeLineDef[0];

            // In this start mode, the program is later started by typing ENT into the machine, so
            // the machine is first sent a preset key sequence and resumed.
            if (RunInBasic == 1) // spusť klávesou E
            {
                XNA.RemoteKeyboard = "TqxL"; // break moduluh a spustit Open command
                Z80.CPU_pause = false;
                Thread.Sleep(250);
                // The keys wait for a ROM that reads the keyboard; a new build (StopCompiler) ends
                // the wait where the ROM never does (a blank ROM).
                while ((XNA.RemoteKeyboard != "") && (!Z80.CPU_is_paused) && !StopCompiler) Thread.Sleep(250);
            }

            Chyby = new ErrorDef[0];

            IfUsedSet = true;

            BplTools.ResetState();

            AutoPass1 P1 = new AutoPass1();

            // Clears the error bits left by an earlier run, since AddError only ORs into
            // Pass_error.
            Pass_error = 0;
            MasterLabel = "";

            // Pass 1 starts from main.asm; a false result or a stop request cancels the run.
            if (!P1.Pass1("main.asm", "", -1))
            {
                Compiler_Cancel();
                return;
            }

            if (StopCompiler)
            {
                Compiler_Cancel();
                return;
            }

            debugerRead = false;
            debugerPOS = 0;

            InfoText_1 = "Pass 2 (Dependencies)";
            PassNo = 2;
            AssembledBytes = 0;
            IfUsedIgnore = true;

            JrJp_lines = new List<ErrorDef>(0);

            // Repeats the dependency pass with fresh per-pass state for as long as PassN reports
            // IfUsedChange; this loop has no repeat limit. A stop bit or an undefined label
            // cancels the run.
            do
            {
                PUT_offset = 0;
                BigIncbin = false;
                ENT = -1;
                RamInfo_Clear();

                WriteCode = false;
                Z80.DeleteCompilersBreakpoint();

                IfUsedChange = false;
				JrFwdUnknown = false;
                // After the loop, Pass holds the last pass's flags, which decide whether pass 3
                // runs.
                Pass = PassN();

                InfoText_2 = "";
                if ((Pass & (Pass_E_Stop | Pass_E_LabelNotDefined)) != 0) {
                    Compiler_Cancel();
                    return;
                }

            } while (IfUsedChange);

            if (StopCompiler)
            {
                Compiler_Cancel();
                Progress = false;
                return;
            }

            IfUsedIgnore = true;
            debugerRead = true;
            debugerPOS = 0;
            PassNo = 3;
            InfoText_1 = "Pass 3";
            // Messages from the dependency passes are discarded, so only later passes' messages
            // are shown.
            Chyby = new ErrorDef[0];
            WriteCode = false;

            bool JumpsOK = false;
            int Pass3_Loop = 0;

			// Pass 3 runs when some JR was out of range, or a forward reference (a JR's unknown
			// distance, or a CALL/JP/LD of a label with no value yet) asked for another pass.
			if ((Pass & (Pass_E_JRJP_OutOfRange | Pass_E_RepeatNeed)) != 0 || JrFwdUnknown)
			{
				// Repeats PassN while it reports RepeatNeed or an out-of-range JR. With
				// AutoJrJpReplace, each offending line is rewritten to JP in AsmCode and another
				// pass is forced; without it, the first such jump cancels the run. After 20 passes
				// the loop stops even if jumps have not settled.
				do
				{
					// Reset errors decete old pass3
					JrJp_lines = new List<ErrorDef>(0);
					AssembledBytes = 0;
					BigIncbin = false;
					PUT_offset = 0;
					ENT = -1;
					RamInfo_Clear();

					Z80.DeleteCompilersBreakpoint();
					Pass = PassN();
					InfoText_2 = "";

					if (StopCompiler)
					{
						Compiler_Cancel();
						Progress = false;
						return;
					}

					JumpsOK = !((Pass & Pass_E_RepeatNeed) == Pass_E_RepeatNeed);

					if ((Pass & Pass_E_JRJP_OutOfRange) == Pass_E_JRJP_OutOfRange)
					{
						foreach (ErrorDef E in JrJp_lines)
						{
							if (AutoJrJpReplace == true)
							{
								// E.Priority carries the AsmCode index of the offending line, not
								// a message priority.
								JrJpReplace = AsmCode[E.Priority].Text;
								// Matches "jr" as a whole word, not preceded by a letter, digit,
								// "_", ".", "@" or "!" and not followed by a letter, digit, "_" or
								// ":", so labels containing "jr" are skipped; only the first match
								// on the line is used.
								M = Regex.Match(JrJpReplace, @"(?<![A-Za-z0-9_.@!])jr(?![A-Za-z0-9_:])", RegexOptions.IgnoreCase);
								if (!M.Success)
								{
									AddWarning(E.Line, E.Module, "relative jump - out of range (JR not found for JP replace).", IsError);
									Compiler_Cancel();
									Progress = false; return;
								}
								// Keeps the mnemonic's case for "JR" and "Jr"; any other spelling
								// becomes "jp". The rest of the line after the two letters is
								// kept, so "\tjr nz,loop" with M.Index 1 becomes "\tjp nz,loop".
								JrJpReplace = M.Value == "JR" ? "JP" : M.Value == "Jr" ? "Jp" : "jp";
								JrJpReplace = JrJpReplace + AsmCode[E.Priority].Text.Substring(M.Index + 2);

								AsmCode[E.Priority].Text = AsmCode[E.Priority].Text.Left(M.Index) + JrJpReplace;
								AddWarning(E.Line, E.Module, "relative jump - out of range. Used JP.", 2);
							}
							else
							{
								AddWarning(E.Line, E.Module, "relative jump - out of range.", IsError);
								Compiler_Cancel();
								Progress = false; return;
							}
						}

						JumpsOK = false;
					}

					Pass3_Loop++;
					if (Pass3_Loop >= 20) break;

				} while (JumpsOK == false);
			}

            // Write passes emit code. An out-of-range JR here is always an error with no rewrite.
            // The loop repeats while label values change during a pass, giving up after 10 such
            // unstable passes.
            if (Build)
            {
                RamInfo_Disable(); // nepotřebujeme k buildovací pass

                WriteCode = true;
                InfoText_1 = "Write code";
                int stabilizeCount = 0;
                bool writeLabelsUnstable = false;

                while (true)
                {
                    JrJp_lines = new List<ErrorDef>(0);
                    AssembledBytes = 0;
                    PUT_offset = 0;
                    BigIncbin = false;
                    ENT = -1;
                    RamInfo_Clear();

                    Z80.DeleteCompilersBreakpoint();
                    // Records each label's value before the pass so any drift the pass causes can
                    // be detected.
                    NavestiDef[] _labelsSnapshot = Labels;
                    int[] _snapshotBefore = new int[_labelsSnapshot.Length];
                    for (int _si = 0; _si < _snapshotBefore.Length; _si++)
                        _snapshotBefore[_si] = _labelsSnapshot[_si].Value;
                    Pass = PassN();
                    InfoText_2 = "";

                    if (StopCompiler)
                    {
                        Compiler_Cancel();
                        Progress = false;
                        return;
                    }

                    if ((Pass & Pass_E_JRJP_OutOfRange) == Pass_E_JRJP_OutOfRange)
                    {
                        foreach (ErrorDef E in JrJp_lines)
                        {
                            AddWarning(E.Line, E.Module, "relative jump - out of range.", IsError);
                            Compiler_Cancel();
                            Progress = false;
                            return;
                        }
                        JumpsOK = false;
                    }

                    // Key skip — konvergence labelů
                    writeLabelsUnstable = false;
                    // The comparison runs only if PassN kept the same Labels array; if the array
                    // was replaced, the pass counts as stable. Example: a label at 0x8000 before
                    // and 0x8003 after marks the pass unstable and forces another one.
                    if ((Pass & Pass_E_Stop) == 0 && _labelsSnapshot == Labels)
                    {
                        for (int _li = 0; _li < _snapshotBefore.Length; _li++)
                        {
                            if (Labels[_li].Value != _snapshotBefore[_li])
                            {
                                writeLabelsUnstable = true;
                                break;
                            }
                        }
                    }
                    if (JrJp_lines.Count == 0)
                    {
                        if (!writeLabelsUnstable)
                            break;
                        if (++stabilizeCount >= 10)
                            break;
                    }
                }

                if (writeLabelsUnstable)
                    AddWarning(-1, "", "Warning: labels did not stabilize (forward references may be wrong)", 2);

                Build = false;
            }

            // Zero means the last pass reported no flags at all.
            if (Pass == 0)
            {
                CompileTime.Stop();

                AddWarning(-1, "", "No errors", IsWarning);

                if (ZXspectrumForm.Debug_Window != null) {
                    ZXspectrumForm.Debug_Window.RefreshSCR();
                }

                ProgramCompiledOK = true;

                // Milliseconds are converted to seconds and printed with default float formatting.
                float timeF = CompileTime.ElapsedMilliseconds;
                timeF = timeF / 1000;
                if (WriteCode) {
                    InfoText_1 = "OK.     Code length: " + AssembledBytes.ToString() + " Bytes      " +
                                                CelkemLines.ToString() + " Lines      " + timeF + " sec.";
                    TotalCompileTime = timeF;
                } else
                    InfoText_1 = CelkemLines.ToString() + " Lines, " + timeF + " sec.";

                if (RunInBasic == 1) {
                    RunInBasic = 0;
                    // Masking makes an unset ENT of -1 type as 65535; ENT 32768 types "32768e".
                    int _r = ENT; _r &= 0xffff;
                    XNA.RemoteKeyboard = _r.ToString() + "e"; // ENT
                    Z80.FollowPC_Change_ASME = true;
                    Z80.CPU_pause = false;
                }

                // This mode sets PC directly to ENT and makes both the editor and the debugger
                // follow it.
                if (RunInBasic == 2) {
                    Z80.PC = (ushort)(ENT & 0xffff);
                    Z80.FollowPC_Change_ASME = true;
                    Z80.FollowPC_Change_DBG = true;

                    if (ULA.SelectedModel == Pass_E_NoCompiled) {
                        if ((ExtMemRun != null) && (ExtMemRun.Zone != -1)) {
                            ExtMem_def _emr = ExtMemRun;
                            Element.WritePort(124, 59, IsIx);
                            Element.WritePort(125, 59, 2);
                            int _oldzone_y115 = Element.ReadPort(0, 115);
                            // Maps Len consecutive pages starting at RPG, two areas per zone. An
                            // even Area writes the page's low and high bytes to ports 7 and 39, an
                            // odd Area to ports 71 and 103. Example: Zone 2, Area 1, Len 2, RPG
                            // 0x105 writes 0x05 and 0x01 to ports 71 and 103 in zone 2, then 0x06
                            // and 0x01 to ports 7 and 39 in zone 3. The loop also stops when Zone
                            // reaches 4.
                            while ((_emr.Len > 0) && (_emr.Zone < 4))
                            {
                                Element.WritePort(0, 115, _emr.Zone);
                                Element.WritePort(0, 83, 35);
                                if ((_emr.Area & 1) == 0)
                                {
                                    Element.WritePort(0, 7, _emr.RPG & 0xff);
                                    Element.WritePort(0, 39, (_emr.RPG >> 8) & 0xff);
                                }
                                else
                                {
                                    Element.WritePort(0, 71, _emr.RPG & 0xff);
                                    Element.WritePort(0, 103, (_emr.RPG >> 8) & 0xff);
                                }
                                _emr.Len -= 1;
                                _emr.RPG += 1;
                                _emr.Area += 1;
                                if (_emr.Area > 1)
                                {
                                    _emr.Area = 0;
                                    _emr.Zone += 1;
                                }
                            }
                            // Restores the value at port (0,115) that the loop overwrote with each
                            // zone.
                            Element.WritePort(0, 115, _oldzone_y115);
                            Z80.HL(ExtMemRun.GID); // HL bude id nejakého souboru
                        }
                    }

                    // The CPU stays paused when Z80.BPcheck() returns true.
                    if (!Z80.BPcheck()) {
                        Z80.CPU_pause = false;
                    }

                    Z80.Tstates = 0;
                    RunInBasic = 0;
                }
            }
            else
            {
                // On failure the compiled flag is cleared and the compiler's breakpoints are
                // removed.
                InfoText_1 = "Error: 0x7622";
                ProgramCompiledOK = false;
                Z80.DeleteCompilersBreakpoint();
            }

            // zkopíruj do Labels.JumpRefs
            for (int _i = 0; _i < Labels.Length; _i++)
                Labels[_i].JumpRefs = Labels[_i].JumpRefsWork;
            // Readers wait for this flag, which ResetLabelsIndex cleared when the run began, so
            // JumpRefs are published only after all passes are done.
            JumpRefsReady = true;
            Profiler.FinishRoutines();

            ProgressBar = 0;
            Progress = false;
            ErrorsListReady = true;
            // Counts the labels offered for auto-completion: every label from a module not ending
            // in .slb, plus .slb labels that have PriorityH. The fill loop below applies the same
            // test in the same order, so the count matches the array size.
            Celkem = 0;
            for (i = 0; i < Labels.Length; i++)
            {
                Celkem += 1;
                if ((Labels[i].PriorityH == false) && (Labels[i].DefinedInModule.Right(4).ToLower() == ".slb")) Celkem -= 1;
            }
            j = 0;
            AutoLabels = new string[Celkem];
            for (i = 0; i < Labels.Length; i++)
            {
                if (Labels[i].DefinedInModule.Right(4).ToLower() != ".slb") { AutoLabels[j] = Labels[i].Name; j += 1; }
                else
                {
                    if (Labels[i].PriorityH == true) { AutoLabels[j] = Labels[i].Name; j += 1; }
                }
            }
        }

        /// <summary>
        /// Pads ",", "=", "(" and ")" with spaces so each becomes a separate token, then splits on
        /// charSeparators and drops empty entries.
        /// </summary>
        public static string[] Tokenize(string Line)
        {
            string[] _t;

            Line = Line.Replace(",", " , ");
            Line = Line.Replace("=", " = ");
            Line = Line.Replace("(", " ( ");
            Line = Line.Replace(")", " ) ");

            _t = Line.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);

            return _t;
        }

        /// <summary>
        /// Leaves Chyby in place so the run's messages stay listed. Clearing Build keeps a
        /// cancelled build from requesting write passes on the next run.
        /// </summary>
        static void Compiler_Cancel()
        {
            Z80.WatchData_Clear();
            Progress = false;
            ErrorsListReady = true;
            ProgressBar = 0;
            InfoText_1 = "";
            ENT = -1;
            Build = false;
        }

        /// <summary>
        /// Does the same as Compiler_Cancel but also empties the message list.
        /// </summary>
        public static void ClearCompilerInfo()
        {
            Chyby = new ErrorDef[0];
            Z80.WatchData_Clear();
            Progress = false;
            ErrorsListReady = true;
            ProgressBar = 0;
            InfoText_1 = "";
            ENT = -1;
            Build = false;
        }

        /// <summary>
        /// Skipping empty lines means AsmCode indexes do not follow source line numbers. Each call
        /// copies the whole array into a new one a single element longer.
        /// </summary>
        public static void AddAsmLine(CodeLineDef AsmLine)
        {
            CodeLineDef[] NewCode;

            if (AsmLine.Text == "") return; // prázdné řádky nepotřebují

            NewCode = new CodeLineDef[AsmCode.Length + 1];
            AsmCode.CopyTo(NewCode, 0);

            NewCode[AsmCode.Length] = AsmLine;
            AsmCode = NewCode;
        }

        /// <summary>
        /// Prepares a token array: a leading single space becomes a tab, tabs after index 0 are
        /// blanked, and a token ending in a quote is joined with the next two tokens so a quoted
        /// comma split by Tokenize is rejoined. Example: ["defb", "\"", ",", "\""] becomes ["defb",
        /// "\",\""]. Blank and single-space tokens are then removed, keeping order.
        /// </summary>
        static string[] CleanUpNulls(string[] LineTokens)
        {
            int i, j;
            string[] Cleans;

            if (LineTokens.Count() > 0)
            {
                if (LineTokens[0] == " ") LineTokens[0] = "\t";
            }

            // Walks backwards and stops before index 0, so the first token is never blanked or
            // joined; the join needs two tokens after the quote.
            for (i = LineTokens.Length - 1; i > 0; i--)  
            {
                if (i > 0)
                {
                    if (LineTokens[i] == "\t") LineTokens[i] = "";
                }

                if (LineTokens[i].Right(1) == "\"" && i + 2 < LineTokens.Length)
                {
                    LineTokens[i] += LineTokens[i + 1] + LineTokens[i + 2];
                    LineTokens[i + 1] = "";
                    LineTokens[i + 2] = "";
                }
            }

            j = 0;
            for (i = 0; i < LineTokens.Length; i++)
            {
                if (LineTokens[i] == " ") LineTokens[i] = "";
                if (LineTokens[i] != "") j++;
            }

            Cleans = new string[j];

            j = 0;
			for (i = 0; i < LineTokens.Length; i++)
			{
			    if (LineTokens[i] != "")
			    {
			            Cleans[j] = LineTokens[i];
			            j++;
			    }
			}

            return Cleans;
        }
    }
}
