using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
#if WINDOWS
using System.Diagnostics.Eventing.Reader;
using Microsoft.Win32;
using static LordeNo.LnxConvertor;
#endif

namespace LordeNo
{
    static partial class LnxCompiler
    {
        // Copper instruction assembler - decodes c_* mnemonics into 32-bit copper opcodes.
        static int CopperAsmLine(CodeLineDef LN, string[] tokens)
        {
            string op = tokens[0].ToLower();

            // parse comma separated parameters
            string RestLine = LineDecoment(LN.Text);
            int i = RestLine.ToLower().IndexOf(op);
            string textik = (i >= 0 && (i + op.Length) <= RestLine.Length) ? RestLine.Substring(i + op.Length) : "";
            List<string> split = CopperSplitArgs(textik);

            // parameter count per instruction: min..max
            int parMin, parMax;
            switch (op)
            {
                case "c_end": case "c_ret": case "c_endl":
                case "c_skipodd": case "c_skipeven": case "c_skipcoll":
                    parMin = 0; parMax = 0; break;
                case "c_int": case "c_loop": case "c_waitcpu":
                case "c_skipbeam": case "c_skipflag":
                case "c_signal": case "c_waitlines":
                    parMin = 1; parMax = 1; break;
                case "c_jump": case "c_call": case "c_waitbeam":
                    parMin = 1; parMax = 2; break;
                case "c_skip": case "c_palsel": case "c_moveb": case "c_movew":
                    parMin = 2; parMax = 2; break;
                default:
                    parMin = 3; parMax = 3; break;
            }

            if (split.Count < parMin || split.Count > parMax)
            {
                AddError(LN.Line, LN.Module, op.ToUpper() + ": " + (parMin == parMax ? parMin.ToString() : parMin.ToString() + "-" + parMax.ToString()) + " parameter(s) expected");
                return Pass_error | 1;
            }

            int[] p = new int[3];
            for (int j = 0; j < split.Count; j++)
            {
                if (split[j] == "") { AddError(LN.Line, LN.Module, op.ToUpper() + ": parameter " + (j + 1) + " missing"); return Pass_error | 1; }
                int v = DecodeNN(split[j], LN.Line, LN.Module);
                if (v >= ERR_BezHodnoty)
                {
                    if (WriteCode) { AddError(LN.Line, LN.Module, op.ToUpper() + ": bad value (" + split[j] + ")"); return Pass_error | 1; }
                    v = 0;
                }
                p[j] = v;
            }

            uint word = 0;
            string range = null;
            switch (op)
            {
                case "c_end": word = 0x00000000; break;
                case "c_ret": word = 0xF4000000u; break;
                case "c_rgb":
                    if (p[0] < 0 || p[0] > 255 || p[1] < 0 || p[1] > 255 || p[2] < 0 || p[2] > 255) range = "r,g,b 0-255";
                    word = 0x80000000u | ((uint)(p[0] & 0xFF) << 16) | ((uint)(p[1] & 0xFF) << 8) | (uint)(p[2] & 0xFF);
                    break;
                case "c_int":
                    if (p[0] < 0 || p[0] > 255) range = "code 0-255";
                    word = 0xF6000000u | (uint)(p[0] & 0xFF);
                    break;
                case "c_waitbeam":
                    if (p[0] < 0 || p[0] > 2047) range = "y 0-2047";
                    else if (p[1] < 0 || p[1] > 65535) range = "x 0-65535";
                    word = 0x10000000u | ((uint)(p[0] & 0x7FF) << 16) | (uint)(p[1] & 0xFFFF);
                    break;
                case "c_jump":
                case "c_call":
                    {
                        int idx = p[0];
                        if (split.Count == 2)
                        {
                            // absolute form: p[0] = target byte address, p[1] = copper block origin
                            int delta = p[0] - p[1];
                            if (WriteCode && (delta < 0 || (delta & 3) != 0)) range = "target must be at or after list start and 4-byte aligned";
                            idx = delta >> 2;
                        }
                        if (range == null && (idx < 0 || idx > 2047)) range = "instruction index 0-2047";
                        word = (op == "c_jump" ? 0xF2000000u : 0xF3000000u) | (uint)(idx & 0x7FF);
                    }
                    break;
                case "c_skip":
                    if (p[0] < 0 || p[0] > 15) range = "condition 0-15";
                    else if (p[1] < 0 || p[1] > 1048575) range = "y 0-1048575";
                    word = 0xF5000000u | ((uint)(p[0] & 0xF) << 20) | (uint)(p[1] & 0xFFFFF);
                    break;
                case "c_loop":
                    if (p[0] < 0 || p[0] > 256) range = "count 1-256";
                    word = 0xF0000000u | (uint)(p[0] & 0xFF);
                    break;
                case "c_endl":
                    word = 0xF1000000u;
                    break;
                case "c_skipbeam":
                    if (p[0] < 0 || p[0] > 0xFFFFF) range = "y 0-1048575";
                    word = 0xF5000000u | (uint)(p[0] & 0xFFFFF);
                    break;
                case "c_skipeven":
                    word = 0xF5200000u;
                    break;
                case "c_skipflag":
                    if (p[0] < 0 || p[0] > 7) range = "bit 0-7";
                    word = 0xF5300000u | (uint)(p[0] & 7);
                    break;
                case "c_skipcoll":
                    word = 0xF5400000u;
                    break;
                case "c_moveb":
                    if (p[0] < 0 || p[0] > 2047) range = "target 0-2047";
                    else if (p[1] < -128 || p[1] > 255) range = "value 0-255";
                    word = 0x30000000u | ((uint)(p[0] & 0x7FF) << 16) | (uint)(p[1] & 0xFF);
                    break;
                case "c_movew":
                    if (p[0] < 0 || p[0] > 2047) range = "target 0-2047";
                    else if (p[1] < -32768 || p[1] > 65535) range = "value 0-65535";
                    word = 0x38000000u | ((uint)(p[0] & 0x7FF) << 16) | (uint)(p[1] & 0xFFFF);
                    break;
                case "c_sprw":
                    if (p[0] < 0 || p[0] > 255) range = "sprite 0-255";
                    else if (p[1] < 0 || p[1] > 7) range = "word 0-7";
                    else if (p[2] < -32768 || p[2] > 65535) range = "value 0-65535";
                    word = 0x68000000u | ((uint)(p[0] & 0xFF) << 19) | ((uint)(p[1] & 7) << 16) | (uint)(p[2] & 0xFFFF);
                    break;
                case "c_sprb":
                    if (p[0] < 0 || p[0] > 255) range = "sprite 0-255";
                    else if (p[1] < 0 || p[1] > 15) range = "byte 0-15";
                    else if (p[2] < -128 || p[2] > 255) range = "value 0-255";
                    word = 0x60000000u | ((uint)(p[0] & 0xFF) << 19) | ((uint)(p[1] & 0xF) << 15) | (uint)(p[2] & 0xFF);
                    break;
                case "c_palsel":
                    if (p[0] < 0 || p[0] > 15) range = "palette 0-15";
                    else if (p[1] < 0 || p[1] > 255) range = "index 0-255";
                    word = 0x70000000u | ((uint)(p[0] & 0xF) << 24) | (uint)(p[1] & 0xFF);
                    break;
                case "c_addrgb":
                    if (p[0] < -128 || p[0] > 127 || p[1] < -128 || p[1] > 127 || p[2] < -128 || p[2] > 127) range = "dr,dg,db -128..127";
                    word = 0x90000000u | ((uint)(p[0] & 0xFF) << 16) | ((uint)(p[1] & 0xFF) << 8) | (uint)(p[2] & 0xFF);
                    break;
                case "c_signal":
                    if (p[0] < 0 || p[0] > 255) range = "mask 0-255";
                    word = 0xF7000000u | (uint)(p[0] & 0xFF);
                    break;
                case "c_skipodd":
                    word = 0xF5100000u;
                    break;
                case "c_waitcpu":
                    if (p[0] < 0 || p[0] > 255) range = "mask 0-255";
                    word = 0xF8000000u | (uint)(p[0] & 0xFF);
                    break;
                case "c_waitlines":
                    if (p[0] < 0 || p[0] > 65535) range = "n 0-65535";
                    word = 0x20000000u | (uint)(p[0] & 0xFFFF);
                    break;
            }

            if (range != null && WriteCode) { AddError(LN.Line, LN.Module, op.ToUpper() + ": out of range (" + range + ")"); return Pass_error | 1; }

            // emit the 4 instruction bytes, low byte first
            for (int j = 0; j < 4; j++)
            {
                AsmWriteByte(ORG, (byte)(word >> (j * 8)), LN.Line, LN.Module, Pass_E_NoCompiled);
                if (StopCompiler) return Pass_error | 1;
                ORG = (ORG + 1) & 0xFFFF;
            }
            return 0;
        }

        public static int[] debuger = new int[65535];
        public static int debugerPOS = 0;
        public static bool debugerRead = false;

        public static int RunInBasic = 0;      // bytu k prelozeni BASICU

        public static int AssembledBytes = 0; // zjištění celkového počtu prekladem vytvořených bajtů

        public static String ProjectPath = "";

        public static bool ConvertBinToAsm = false;

        public static int MinAdrWrite = -1;
        public static int MaxAdrWrite = -1;
        public static bool UseRamPage = false; // pouzite stranky v BUILD
        public static bool ProtectOverlaps = true;

        public static bool Progress = false;        // probíhá nějaký proces (load ...) je bezpečnější zastavit kompilátor
        public static bool StopCompiler = false;    // požadavek uživatele na násilné zastavení kompilátoru, blokováno každá velká změna projektu

        public static bool ErrorsListReady = false;

        public static int Pass_error = 0;
        public static int Pass_errorRollBack = 0;

        public static string InfoText_1 = "";
        public static string InfoText_2 = "";
        public static int CelkemLines = 0;

        public static NavestiDef[] Labels = new NavestiDef[0];

        // rychly indexovany pristup k Labels[] (jmeno -> index)
        private static System.Collections.Generic.Dictionary<string, int> LabelsIndex = new System.Collections.Generic.Dictionary<string, int>();
        private static readonly object LabelsLock = new object();
        public static volatile bool JumpRefsReady = false;
        public static string[] AutoLabels = new string[0];

        public static string EditedCode = ""; // pouze pomocna promena, neplati v cele kupě projektu
        public static string EditedModule = ""; // pouze pomocna promena, neplati v cele kupě projektu
        public static bool AutoJrJpReplace = true;

        public static int ProgressBar = 0;

        public static bool CompilerEnable = true; // pri vlozeni noveho bloku programu je zakazano spoustet kompilator

        // pokud uzivatel vkladal nejake makro je jeho index ulozen v teto promene
        // a po skonceni kontrolovano a obnovovano zobrazeni
        public static int MakroEditovany = -1;

        // pro export do ASM souborů se pouzivaji pole
        private static string[] ExportASM_path = new string[10];
        private static string[] ExportASM_text = new string[10];

        private static bool LineIfUsed = false;

        public static string MasterLabel = "";
        public static string MasterLabelFromMacro = "";

        public static bool Write_to_LnxBlitter_RAM = false;

        public static bool IsRem = false;

        public static int AsmWriteEROM = -1;

        private static float TotalCompileTime = 0;

        public static bool IfUsedSet = true; // nastavovat Navesti.IfUsed

        private static bool BigIncbin = false;

        // cache resenych linku MIDI/VGM/GYM/TXT: (projekt|zdroj) -> nazev BIN v projektu
        // (prázdné = konverze/kopie selhala, cache na dobu kompilace chrani pred opakovanim I/O a logu)
        private static System.Collections.Generic.Dictionary<string, string> LinkTargetCache = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private static string LinkTargetCacheProjectPath = null;

        public static bool ProgramCompiledOK = false;

        private static bool WriteCode = false;

        // forward reference (JR+/JP+) bez vazby na navesti (jmeno v parametru, nezname)?
        private static bool JrFwdUnknown = false;

        public static int PassNo = 0;

        public static bool IfUsedChange = false; // pokud bude true, preskakuji se radky kodu pres IFUSED

        public static bool IfUsedIgnore = false;

        private static char[] charSeparators = new char[] { ' ', '\t' };

        public static bool AutoOutput2file = true; // pouziva to LnxExplorer !!! NEPOUZIVAT v programu

        public static int LabelNo = -1;

        public static bool Build = false;

        private static string IsInstr = "";
        private static string IsTrueInstr = "";

        private static int[] Strojak = new int[5];

        private static bool ElementaRampage = false;

        private static string ANS1 = "";
        private static string ANS2 = "";
        private static int LEN = 0;

        private static bool IXIYminus = false;
        private static int IXIYnumber = -1;

        private static string LabelByUsed = "";

        private static string ProfLastMaster = null;
        private static int ProfLastId = 0;

        private static int AsmRamPage = 0;
        private static int AsmRomPage = 0;
        private static int AsmDivideRamPage = -1;

        // dynamické strany v elementě RAMPAGE
        private static int[] AsmElemRampageArea = { -1, -1, -1, -1, -1, -1, -1, -1 };
        private static int AsmMB03RamPageArea0 = -1;
        private static int AsmMB03RamPageArea1 = -1;

        public static bool SourceChecker_Refresh = false;
        public static int Nahled_ErrorLine = -1;
        public static string SearchText = "";

        public static bool Pruzkumnik_Enable = true;
    }
}
