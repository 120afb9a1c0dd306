/*
 * Writes the assembled program out as binary files and encodes Z80 instructions and labels for the
 * assembler. AutoExport2Bin trims each memory page to the span the RAMinfo maps mark as written,
 * then writes it to the Output folder. VyhledejStrojovyKod calls iFind to locate the operand
 * pattern in InstructionTable.SeznamInstrukci. It reads the opcode in front of that pattern and
 * fills the shared Strojak bytes from NN and IXIYnumber. iFind leaves its results in the shared
 * fields Ppos, PrefiX, IsWord and IsRelative, so it must run right before these are read. Labels
 * is an array paired with the LabelsIndex dictionary cache, and both are read and replaced under
 * LabelsLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LordeNo;

namespace LordeNo

{
    static partial class LnxCompiler
    {
        /// <summary>
        /// Clears old .bin files and ENT.txt from Output, or creates the folder. It then writes one
        /// file per written memory range, then the entry address. Any exception stops the export
        /// silently, keeping whatever files were already written.
        /// </summary>
        public static void AutoExport2Bin()
        {
            try
            {
                // ProjectPath is joined to "Output" directly, so it is expected to end with a path
                // separator.
                if (Directory.Exists(ProjectPath + "Output"))
                {
                    DirectoryInfo DIR_Info = new DirectoryInfo(ProjectPath + "Output");
                    // Only names ending in ".bin" in any letter case are deleted. Names of three
                    // characters or fewer are skipped before the last four characters are taken.
                    foreach (FileInfo File in DIR_Info.GetFiles())
                        if (File.Name.Length > 3)
                            if (File.Name.Right(4).ToLower() == ".bin")
                                System.IO.File.Delete(File.FullName);
                    if (System.IO.File.Exists(ProjectPath + "Output\\ENT.txt"))
                        System.IO.File.Delete(ProjectPath + "Output\\ENT.txt");
                }
                else
                    Directory.CreateDirectory(ProjectPath + "Output");
                byte[] Data;
                // Timing values 2 and 128 export eight 16 KB pages separately. Any other value
                // exports one block from MinAdrWrite to MaxAdrWrite, read through Z80.peekB_Fast.
                switch (ULA.TimingMachine)
                {
                    case 2:
                    case 128:
                        for (int p = 0; p < 8; p++)
                        {
                            // First is the offset inside the page, so data from 0x0100 to 0x01FF
                            // of page 3 gives "ZX128 PG3 (256, 256).bin". Pages with nothing
                            // written return null and produce no file.
                            Data = OutputRamPage(p, out int First);
                            if (Data != null)
                                File.WriteAllBytes(ProjectPath + "Output\\ZX128 PG" + p.ToString() + " (" + First.ToString() + ", " + Data.Length.ToString() + ").bin", Data);
                        }
                        break;
                    default:
                        {
                            // The range is inclusive: MinAdrWrite 32768 and MaxAdrWrite 32867 give
                            // 100 bytes and the file "ZX48 (32768, 100).bin".
                            Data = new byte[MaxAdrWrite - MinAdrWrite + 1];
                            int first = MinAdrWrite;
                            int i = 0;
                            while (first <= MaxAdrWrite)
                                Data[i++] = Z80.peekB_Fast(first++);
                            File.WriteAllBytes(ProjectPath + "Output\\ZX48 (" + MinAdrWrite.ToString() + ", " + Data.Length.ToString() + ").bin", Data);
                            break;
                        }
                }
                // MB03 SRAM is exported in 8192-byte pages, with the page number padded to four
                // digits in the file name.
                if (MB03.Enable)
                    for (int p = 0; p < MB03.SRAM.Length / 8192; p++)
                    {
                        Data = OutputRamPageMB03(p, out int First);
                        if (Data != null)
                            File.WriteAllBytes(ProjectPath + "Output\\MB03 PG" + p.ToString("0000") + " (" + First.ToString() + ", " + Data.Length.ToString() + ").bin", Data);
                    }
                // ELEM pages are exported only when the selected model equals Pass_E_NoCompiled,
                // with a three-digit page number.
                if (ULA.SelectedModel == Pass_E_NoCompiled)
                {
                    for (int p = 0; p < Element.eSRAM.Length / 8192; p++)
                    {
                        Data = OutputRamPageELEM(p, out int First);
                        if (Data != null)
                            File.WriteAllBytes(ProjectPath + "Output\\ELEM PG" + p.ToString("000") + " (" + First.ToString() + ", " + Data.Length.ToString() + ").bin", Data);
                    }
                }
                // Only the low 16 bits of ENT are kept and written as decimal text, e.g. 0x18000
                // becomes "32768".
                string tt = ((ENT & 0xFFFF)).ToString();
                File.WriteAllText(ProjectPath + "Output\\ENT.txt", tt);
            }
            catch { }
        }
        /// <summary>
        /// Returns the bytes of one 16 KB page from the first to the last address whose RAMinfo
        /// entry has a Module, gaps included. Returns null when there is no map or nothing was
        /// written. First receives the start offset inside the page.
        /// </summary>
        static byte[] OutputRamPage(int RamP, out int First)
        {
            First = 0;
            if (RAMinfo == null)
                return null;
            while (First < 0x4000 && RAMinfo[First, RamP].Module == null)
                First++;
            if (First >= 0x4000)
                return null;
            int last = 0x3FFF;
            // This backward scan needs no lower bound, because the forward scan already found a
            // marked entry at First, so it stops there at the latest.
            while (RAMinfo[last, RamP].Module == null)
                last--;
            // Converts the end index into a length: First 0x100 and last 0x1FF give 256 bytes.
            last = last - First + 1;
            byte[] Data = new byte[last];
            for (int a = 0; a < last; a++)
                Data[a] = Z80.RAM[a + First, RamP];
            return Data;
        }
        /// <summary>
        /// Same trimming as OutputRamPage, but over a flat map in which page p covers indexes
        /// p*8192 to p*8192+8191. First stays -1 when the map is null.
        /// </summary>
        static byte[] OutputRamPageMB03(int RamP, out int First)
        {
            First = -1;
            if (MB03_RAMinfo == null)
                return null;
            int offset = RamP * 8192;
            First = 0;
            while (First < 8192)
            {
                if (First + offset < MB03_RAMinfo.Length && MB03_RAMinfo[First + offset].Module != null)
                    break;
                First++;
            }
            if (First == 8192)
                return null;
            int last = 8191;
            // The backward scan stops at or above First, since that position is known to be
            // marked.
            for (; last >= 0; last--)
                if (MB03_RAMinfo[last + offset].Module != null)
                    break;
            last = last - First + 1;
            byte[] Data = new byte[last];
            for (int a = 0; a < last; a++)
                Data[a] = MB03.SRAM[a + offset + First];
            return Data;
        }
        /// <summary>
        /// Mirror of OutputRamPageMB03 for ELEM_RAMinfo and Element.eSRAM, with the same 8192-byte
        /// paging and return rules.
        /// </summary>
        static byte[] OutputRamPageELEM(int RamP, out int First)
        {
            First = -1;
            if (ELEM_RAMinfo == null)
                return null;
            int offset = RamP * 8192;
            First = 0;
            while (First < 8192)
            {
                if (First + offset < ELEM_RAMinfo.Length && ELEM_RAMinfo[First + offset].Module != null)
                    break;
                First++;
            }
            if (First == 8192)
                return null;
            int last = 8191;
            for (; last >= 0; last--)
                if (ELEM_RAMinfo[last + offset].Module != null)
                    break;
            last = last - First + 1;
            byte[] Data = new byte[last];
            for (int a = 0; a < last; a++)
                Data[a] = Element.eSRAM[a + offset + First];
            return Data;
        }
        /// <summary>
        /// Cuts the line at the first semicolon that lies outside double quotes, then trims
        /// trailing blanks. For ld a,";" ; x the quoted semicolon is skipped, the cut falls before
        /// the second semicolon, and the trailing space is removed.
        /// </summary>
        static string LineDecoment(string Text)
        {
            bool IsTxt = false;
            for (int a = 0; a < Text.Length; a++)
            {
                if (Text.Substring(a, 1) == "\"")
                    IsTxt = !IsTxt;
                if (!IsTxt && Text.Substring(a, 1) == ";")
                {
                    Text = Text.Substring(0, a);
                    break;
                }
            }
            // The outer loop repeats because spaces and tabs can alternate, as in "nop \t ". Each
            // inner loop removes only a run of one kind.
            while (Text.Right(1) == " " || Text.Right(1) == "\t")
            {
                while (Text.Right(1) == " ")
                    Text = Text.Substring(0, Text.Length - 1);
                while (Text.Right(1) == "\t")
                    Text = Text.Substring(0, Text.Length - 1);
            }
            return Text;
        }
        //prida stroj
        static bool VyhledejStrojovyKod(string Vyraz, int ErrorLine, string ErrorModule, int LineInZdroj)
        {
            // All five output slots start as ERR_Ignoruj, so any slot the chosen encoding does not
            // fill stays marked unused. Returns false when no pattern matches or a value is out of
            // range.
            Strojak[4] = Strojak[3] = Strojak[2] = Strojak[1] = Strojak[0] = ERR_Ignoruj;
            // Tries the exact pattern first, then the pattern with "*" appended. It then rewrites
            // (IX)/(IY) to their (IX+d)/(IY+d) forms with a zero displacement and no other
            // operand.
            if (!iFind(Vyraz))
            {
                if (!iFind(Vyraz + "*"))
                {
                    Vyraz = Vyraz.Replace("(IX)", "(IX+d)");
                    Vyraz = Vyraz.Replace("(IY)", "(IY+d)");
                    if (!iFind(Vyraz))
                        return false;
                    IXIYnumber = 0; //0 znaci, ze se pres nj muze pricist kladne i zaporne
                    NN = ERR_Ignoruj;
                }
            }
            // Ppos points at the pattern text inside the table. The table line starts just after
            // the previous "\n", or at index 0 for the first line, and its first two characters
            // are the opcode in hex, e.g. "3E" gives procent 62.
            int ProcPosLen = InstructionTable.SeznamInstrukci[PrefiX].LastIndexOf("\n", Ppos);
            if (ProcPosLen == -1)
                ProcPosLen = 0;
            else
                ProcPosLen++;
            int procent = int.Parse(InstructionTable.SeznamInstrukci[PrefiX].Substring(ProcPosLen, 2), System.Globalization.NumberStyles.HexNumber);
            // An undefined label is reported and stops compilation, but encoding still continues
            // so the byte count stays right.
            if (NN == ERR_NedefinovanyLabel)
            {
                AddError(ErrorLine, ErrorModule, "label \"" + LabelByUsed + "\" not defined");
                StopCompiler = true;                
            }
            // A missing value is reported only when WriteCode is set; trial passes stay silent.
            if (NN == ERR_BezHodnoty)
            {
                if (WriteCode)  //pouze kdyz zapiseme, nemusime komentovat kdyz jen zkousime prekladat
                {
                    AddError(ErrorLine, ErrorModule, "Error: Bad value (" + LabelByUsed + ")");
                    StopCompiler = true;                    
                }
            }
            // Word operands above 0xFFFF are rejected, as are those between -1000000 and -65536
            // exclusive. Values -65536 to -1 wrap by adding 0x10000, so -2 becomes 0xFFFE, and
            // values at or below -1000000 pass unchanged.
            if (NN != ERR_Ignoruj)
            {
                if (NN != ERR_BezHodnoty)
                {
                    if (IsWord)
                    {
                        if (NN > 0xFFFF)
                        {
                            AddError(ErrorLine, ErrorModule, "number out of range");
                            return false;
                        }
                        if (NN < -65536 && NN > -1000000)
                        {
                            AddError(ErrorLine, ErrorModule, "number out of range");
                            return false;
                        }
                        if (NN < 0)
                            NN += 0x10000;
                    }
                    else
                    {
                        // Byte operands above 0xFF or below -256 are rejected. Negative ones are
                        // shifted by Pass_E_LabelNotDefined.
                        if (NN > 0xFF)
                        {
                            AddError(ErrorLine, ErrorModule, "number out of range");
                            return false;
                        }
                        if (NN < -256)
                        {
                            AddError(ErrorLine, ErrorModule, "number out of range");
                            return false;
                        }
                        if (NN < 0)
                            NN += Pass_E_LabelNotDefined;
                    }
                }
                else
                {
                    // With no value, a relative jump targets ORG itself, giving displacement -2,
                    // which is always in range. A trial pass also sets JrFwdUnknown. CoTo 4
                    // likewise takes ORG.
                    if (IsRelative)
                    {
                        NN = ORG;
                        if (!WriteCode)
                            JrFwdUnknown = true;
                    }
                    else if (CoTo == 4)
                        NN = ORG;
                }
            }
            switch (PrefiX)
            {
                // Unprefixed instructions: the opcode goes in byte 0, with the operand after it
                // low byte first.
                case 0:
                    Strojak[0] = procent;
                    if (IsRelative)
                    {
                        int A = NN;
                        // The displacement counts from the address after the two-byte instruction.
                        // With ORG 0x8000, target 0x8010 gives 14, while target 0x8100 gives 254
                        // and is out of range.
                        NN = NN - ORG - 2;
                        if (NN > 127 || NN < -128)
                        {
                            // An out-of-range jr is recorded in JrJp_lines and sets bit 1 of
                            // Pass_error. It becomes a word form holding the absolute target, so
                            // every label on the same AsmRamPage above ORG, and below 65535, moves
                            // up one byte. Other relative mnemonics stop compilation instead.
                            if (tokens[0].ToLower() == "jr")
                            {
                                ErrorDef ed = new ErrorDef();
                                ed.Priority = LineInZdroj - 1;
                                ed.Module = ErrorModule;
                                ed.Line = ErrorLine;
                                LnxCompiler.JrJp_lines.Add(ed);
                                Pass_error |= 2;
                                IsWord = true;
                                for (int a = 0; a < Labels.Count(); a++)
                                    if (Labels[a].Value > ORG && Labels[a].Value < 65535 && Labels[a].RamPage == AsmRamPage) Labels[a].Value++;
                            }
                            else
                            {
                                AddError(ErrorLine, ErrorModule, "Error: Relative jump out of range");
                                StopCompiler = true;
                                return false;
                            }
                            Strojak[1] = A & 0xFF;
                            if (IsWord)
                                Strojak[2] = A >> 8;
                            break;
                        }
                        else
                        {
                            // An in-range negative displacement is stored as
                            // Pass_E_LabelNotDefined minus its magnitude, and the operand becomes
                            // a single byte.
                            if (NN < 0)
                                NN = Pass_E_LabelNotDefined - (-NN);
                            IsWord = false;
                        }
                    }
                    if (NN != ERR_Ignoruj)
                    {
                        Strojak[1] = NN & 0xFF;
                        if (IsWord)
                            Strojak[2] = NN >> 8;
                    }
                    break;
                // CB-prefixed forms take no operand: the output is CB and the opcode, and NN is
                // set to ERR_BezHodnoty.
                case 1:
                    NN = ERR_BezHodnoty;
                    Strojak[0] = 0xCB;
                    Strojak[1] = procent;
                    break;
                // DD forms: when IXIYnumber is not -1, byte 2 holds the displacement and byte 3
                // holds any immediate as given. Otherwise the operand goes in bytes 2 and 3, low
                // byte first.
                case 2:
                    if (IXIYnumber != -1)
                        IsWord = false;
                    Strojak[0] = 0xDD;
                    Strojak[1] = procent;
                    if (IXIYnumber != -1)
                    {
                        // A minus offset may reach 0x80 and is stored as Pass_E_LabelNotDefined
                        // minus its size. A plus offset may reach 0x7F. Range errors are raised
                        // only when WriteCode is set.
                        if (IXIYminus && IXIYnumber != 0)
                        {
                            if (IXIYnumber > 0x80 || IXIYnumber < 0)
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            IXIYnumber = Pass_E_LabelNotDefined - IXIYnumber;
                        }
                        else if (IsWord == false && IXIYnumber > 0x7F || IXIYnumber < 0)
                        {
                            if (WriteCode)
                            {
                                AddError(ErrorLine, ErrorModule, "offset - out of range");
                                return false;
                            }
                        }
                        Strojak[2] = IXIYnumber;
                        if (NN != ERR_BezHodnoty)
                            Strojak[3] = NN;
                    }
                    else if (NN != ERR_Ignoruj)
                    {
                        Strojak[2] = NN & 0xFF;
                        if (IsWord)
                            Strojak[3] = NN >> 8;
                    }
                    break;
                // DDCB forms use the layout DD CB d opcode, so the opcode goes in byte 3 after the
                // displacement. NN is then cleared to ERR_Ignoruj.
                case 3:
                    if (IXIYnumber != -1)
                        IsWord = false;
                    Strojak[0] = 0xDD;
                    Strojak[1] = 0xCB;
                    Strojak[3] = procent;
                    if (IXIYnumber != -1)
                    {
                        if (IXIYminus && IXIYnumber != 0)
                        {
                            if (IXIYnumber > 0x80 || IXIYnumber < 0)
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            IXIYnumber = Pass_E_LabelNotDefined - IXIYnumber;
                        }
                        else if (IsWord == false && IXIYnumber > 0x7F || IXIYnumber < 0)
                        {
                            if (WriteCode)
                            {
                                AddError(ErrorLine, ErrorModule, "offset - out of range");
                                return false;
                            }
                        }
                        Strojak[2] = IXIYnumber;
                        NN = ERR_Ignoruj;
                    }
                    else
                    {
                        Strojak[2] = NN & 0xFF;
                        if (IsWord)
                            Strojak[3] = NN >> 8;
                    }
                    break;
                // ED forms put the opcode in byte 1 and any operand in bytes 2 and 3, low byte
                // first.
                case 4:
                    Strojak[0] = 0xED;
                    Strojak[1] = procent;
                    if (NN != ERR_Ignoruj)
                    {
                        Strojak[2] = NN & 0xFF;
                        if (IsWord)
                            Strojak[3] = NN >> 8;
                    }
                    break;
                // FD forms follow the same rules as the DD case, using the FD prefix.
                case 5:
                    if (IXIYnumber != -1)
                        IsWord = false;
                    Strojak[0] = 0xFD;
                    Strojak[1] = procent;
                    if (IXIYnumber != -1)
                    {
                        if (IXIYminus && IXIYnumber != 0)
                        {
                            if (IXIYnumber > 0x80 || IXIYnumber < 0)
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            IXIYnumber = Pass_E_LabelNotDefined - IXIYnumber;
                        }
                        else if (IsWord == false && IXIYnumber > 0x7F || IXIYnumber < 0)
                        {
                            if (WriteCode)
                            {
                                AddError(ErrorLine, ErrorModule, "offset - out of range");
                                return false;
                            }
                        }
                        Strojak[2] = IXIYnumber;
                        if (NN != ERR_BezHodnoty)
                            Strojak[3] = NN;
                    }
                    else if (NN != ERR_Ignoruj)
                    {
                        Strojak[2] = NN & 0xFF;
                        if (IsWord)
                            Strojak[3] = NN >> 8;
                    }
                    break;
                // FDCB forms mirror DDCB. Because IsWord was cleared above for indexed forms, byte
                // 3 keeps the opcode here.
                case 6:
                    if (IXIYnumber != -1)
                        IsWord = false;
                    Strojak[0] = 0xFD;
                    Strojak[1] = 0xCB;
                    Strojak[3] = procent;
                    if (IXIYnumber != -1)
                    {
                        if (IXIYminus && IXIYnumber != 0)
                        {
                            if (IXIYnumber > 0x80 || IXIYnumber < 0)
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            IXIYnumber = Pass_E_LabelNotDefined - IXIYnumber;
                        }
                        else if (IsWord == false && IXIYnumber > 0x7F || IXIYnumber < 0)
                        {
                            if (WriteCode)
                            {
                                AddError(ErrorLine, ErrorModule, "offset - out of range");
                                return false;
                            }
                        }
                        Strojak[2] = IXIYnumber;
                        if (NN != ERR_BezHodnoty && IsWord)
                            Strojak[3] = NN;
                    }
                    else
                    {
                        Strojak[2] = NN & 0xFF;
                        if (IsWord)
                            Strojak[3] = NN >> 8;
                    }
                    break;
                // An unknown PrefiX only adds an error; the method still returns true.
                default:
                    AddError(ErrorLine, ErrorModule, "compiler nezná " + IsTrueInstr + ", prefix " + PrefiX.ToString());
                    break;
            }
            return true;
        }

        /// <summary>
        /// Searches the seven tables in three passes. The first pass looks for the pattern as a
        /// word operand. The second replaces nn with n for a byte operand. The third replaces nn
        /// with PC+e for a relative form, setting IsWord and IsRelative. On success, Ppos and
        /// PrefiX locate the entry.
        /// </summary>
        static bool iFind(string Vyraz)
        {
            Ppos = -1;
            IsWord = true;
            IsRelative = false;
            PrefiX = 0;
            int Ls = 0;
            while (PrefiX < 7)
            {
                // The leading tab ties the match to the start of a pattern. A prefix such as "\tLD
                // A" can also hit "\tLD A,B", so temp is compared with the whole entry up to "\r".
                Ppos = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\t" + Vyraz, Ls);
                if (Ppos != -1)
                {
                    Ppos++;
                    Ls = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\r", Ppos);
                    string temp;
                    if (Ls == -1)               //posledni na radce
                        temp = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos);
                    else
                        temp = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos, Ls - Ppos);
                    if (temp == Vyraz)
                        return true;
                }
                // After a partial match, the search resumes at Ls in the same table; otherwise it
                // moves to the next table. The later byte and relative passes check only the first
                // hit in each table.
                if (Ppos == -1 || Ls == -1 || Ls >= InstructionTable.SeznamInstrukci[PrefiX].Length)    //prefix neobsahuje
                {
                    PrefiX++;
                    Ls = 0;
                }
            }
            IsWord = false; //pokud nenajdu spravne word, hledam s normalni byte navesti
            // For example, "LD A,nn" becomes "LD A,n" in the byte pass and "LD A,PC+e" in the
            // relative pass.
            string roVyraz = Vyraz.Replace("nn", "PC+e");
            Vyraz = Vyraz.Replace("nn", "n");
            PrefiX = 0;
            while (PrefiX < 7)
            {
                Ppos = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\t" + Vyraz);
                if (Ppos != -1)
                {
                    Ppos++;
                    Ls = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\r", Ppos);
                    string temp;
                    if (Ls == -1)               //posledni na radce
                        temp = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos);
                    else
                        temp = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos, Ls - Ppos);
                    if (temp == Vyraz)
                        return true;
                }
                PrefiX++;
            }
            PrefiX = 0;
            while (PrefiX < 7)
            {
                Ppos = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\t" + roVyraz); //hledam bytovy zapis pro relativni word dost mozna JP nebo JR
                if (Ppos != -1)
                {
                    Ppos++;
                    Ls = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\r", Ppos);
                    string temp;
                    if (Ls == -1)               //posledni na radce
                        temp = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos);
                    else
                        temp = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos, Ls - Ppos);
                    if (temp == roVyraz)
                    {
                        IsWord = true;   //se?e jen o word jehoz bytovy zapis umi taky existuje
                        IsRelative = true;
                        return true;
                    }
                }
                PrefiX++;
            }
            return false;
        }

        /// <summary>
        /// Returns the index of the first ";" or "//" outside double quotes, or -1. For db "a;b" //
        /// c the quoted semicolon is skipped, and the result is 9, the first slash.
        /// </summary>
        public static int GetRealPoznamkaPos(string TXT)
        {
            bool IsTxt = false;
            int TXTlen = TXT.Length;
            for (int i = 0; i < TXTlen; i++)
            {
                char c = TXT[i];
                if (c == '"')
                    IsTxt = !IsTxt;
                if (IsTxt)
                    continue;
                if (c == ';')
                    return i;
                if (c == '/' && i + 1 < TXTlen && TXT[i + 1] == '/')
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Updates the value, line, page and device of an existing label found without regard to
        /// "!". Its name, module and EQU flag are kept; the method returns false when the label is
        /// absent.
        /// </summary>
        public static bool NavestiDefineValue(string Navesti, int Value, int Device, int RamPage, int Line, string Module)
        {
            int a = NavestiVvyhledatIndexBezOhleduNaVykricnik(Navesti.Replace("!", "").ToLower());
            if (a == -1) return false;
            Labels[a].Value = Value;
            Labels[a].Line = Line;
            Labels[a].RamPage = RamPage;
            Labels[a].Device = Device;
            return true;
        }

        /// <summary>
        /// Reverse lookup: returns the first label holding the value whose device matches, where -1
        /// accepts any device. EQU labels are skipped on request, and "!" is removed. Otherwise it
        /// returns the decimal value or an empty string.
        /// </summary>
        public static string NavestiVvyhledatJmeno(int Hodnota, bool VratitHodnotuKdyzNeniJmeno, bool Nevracet_EQU, int Device, int Rampage)
        {
            for (int a = 0; a < Labels.Length; a++)
                if (Hodnota == Labels[a].Value)
                {
                    if (Device == -1 || Device == Labels[a].Device)
                    {
                        if (Nevracet_EQU && Labels[a].IsEQU) continue;
                        return Labels[a].Name.Replace("!", "");
                    }
                }
            if (VratitHodnotuKdyzNeniJmeno)
                return Hodnota.ToString();
            else
                return "";
        }

        /// <summary>
        /// Reported only when WriteCode is set, as a warning with level 0, which also stops
        /// compilation.
        /// </summary>
        static void LabelNotDefined(int Line, string Module, string Label)
        {
            if (LnxCompiler.WriteCode)  //pouze kdyz zapiseme, nemusime komentovat kdyz jen zkousim prekladat
            {
                AddWarning(Line, Module, "Error: Bad value (" + Label + ")", 0);
                StopCompiler = true;
            }
        }

        /// <summary>
        /// Case-sensitive scan on NameLow; with duplicate names the earliest entry wins.
        /// </summary>
        static int FindLabelIndexLinear(string NavestiLow)
        {
            for (int a = 0; a < Labels.Length; a++)
            {
                if (Labels[a].NameLow == NavestiLow)
                    return a;
            }
            return -1;
        }

        /// <summary>
        /// Returns a label value, or ERR_BezHodnoty when the label is unknown. A cached index is
        /// used only if it is in range and still holds that name; otherwise the linear scan runs
        /// and refreshes the cache.
        /// </summary>
        public static int NavestiHodnotuVvyhledat(string Navesti)
        {
            Navesti = Navesti.Replace("!", "");
            Navesti = Navesti.ToLower();
            lock (LabelsLock)
            {
                if (LabelsIndex.TryGetValue(Navesti, out int index2) && index2 >= 0 && index2 < Labels.Length && Labels[index2].NameLow == Navesti)
                    return Labels[index2].Value;
                int index = FindLabelIndexLinear(Navesti);
                if (index != -1)
                {
                    LabelsIndex[Navesti] = index;
                    return Labels[index].Value;
                }
                return ERR_BezHodnoty;
            }
        }

        /// <summary>
        /// Counts one jump reference for the label named by the operand. Parentheses are dropped,
        /// and a name starting with "." is prefixed with MasterLabel. Failures are ignored.
        /// </summary>
        static void CountJumpRef(string operand)
        {
            try
            {
                // normalizace operandu
                string s = operand.Trim().Replace("(", "").Replace(")", "");
                if (s == "") return;

                // lokální label v rámci modulu
                if (s[0] == '.')
                    s = MasterLabel + s;

                int id = NavestiVvyhledatIndexBezOhleduNaVykricnik(s);
                if (id < 0)
                {
                    // umožni offset/index: schranka+4, (nn+2), st0+BC
                    int j = 0;
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '.' || s[j] == '@' || s[j] == '!')) j++;
                    if (j == 0 || j == s.Length) return;
                    id = NavestiVvyhledatIndexBezOhleduNaVykricnik(s.Substring(0, j));
                    if (id < 0) return;
                }

                // The unsigned cast also rejects negative ids, and the local copy keeps the check
                // and the increment on the same array.
                var arr = Labels;
                if ((uint)id < (uint)arr.Length)
                    arr[id].JumpRefsWork++;
            }
            catch { }
        }

        /// <summary>
        /// Same cached lookup as NavestiHodnotuVvyhledat, but it also strips "●" and returns the
        /// index, or -1.
        /// </summary>
        public static int NavestiVvyhledatIndexBezOhleduNaVykricnik(string Navesti)
        {
            Navesti = Navesti.Replace("●", "").Replace("!", "").ToLower();
            lock (LabelsLock)
            {
                if (LabelsIndex.TryGetValue(Navesti, out int index2) && index2 >= 0 && index2 < Labels.Length && Labels[index2].NameLow == Navesti)
                    return index2;
                int index = FindLabelIndexLinear(Navesti);
                if (index != -1)
                {
                    LabelsIndex[Navesti] = index;
                    return index;
                }
                return -1;
            }
        }

        /// <summary>
        /// Module is compared case-sensitively, and NavestiAdd stores modules lower-cased, so
        /// callers must pass lower case to match.
        /// </summary>
        public static int NavestiVvyhledatPodleRadkyAsm(string Module, int Line)
        {
            for (int a = 0; a < Labels.Length; a++)
                if (Labels[a].DefinedInModule == Module)
                    if (Labels[a].Line == Line)
                        return a;
            return -1;
        }

        //0 = OK;
        //1 = not valid instruction
        //2 = pocatecni znak musi byt A-Z nebo _
        //3 = nazev nemuze byt hexa cislo
        public static int NavestiAdd(string Navesti, bool IsEQU, int Address, int RamPage, int Line, string Module, int value, int LinePass1, string ParentLabel)
        {
            NavestiDef N;
            // A leading "!" is removed from the name and sets PriorityH.
            Navesti = Navesti.Replace("●", "");
            bool PriorityH = false;
            if (Navesti.IndexOf("!") == 0)
            {
                PriorityH = true;
                Navesti = Navesti.Substring(1);
            }
            // Register and mnemonic names are refused with code 1.
            string s = Navesti.ToUpper();
            switch (s)
            {
                case "HL":
                case "DE":
                case "DI":
                case "BC":
                case "SP":
                case "IX":
                case "IY":
                case "IN":
                case "PC":
                case "AF":
                case "LD":
                case "EI":
                case "JR":
                case "JP":
                case "RR":
                case "RL":
                case "HALT":
                case "CALL":
                case "RRCA":
                case "RLCA":
                case "LDIR":
                case "LDDR":
                case "DJNZ":
                case "NOP":
                case "SRL":
                case "SRR":
                case "LDI":
                case "LDD":
                case "OUT":
                case "RET":
                    return 1;
            }
            char ch = s[0];
            // The first character must be a letter A-Z after upper-casing or "_"; anything else
            // returns 2.
            if ((ch < 'A' || ch > 'Z') && ch != '_')
                return 2;
            // A name shorter than six characters that reads as a hex literal ending in H is
            // refused with code 3; "FFH" is refused, but "ABCDEH" is accepted.
            if (s.Length < 6 && s.Right(1) == "H" && int.TryParse(s.Left(s.Length - 1), System.Globalization.NumberStyles.HexNumber, null, out _))
                return 3;
            N = new NavestiDef();
            N.Name = Navesti;
            N.NameLow = Navesti.Replace("!", "").ToLower();
            N.Value = value;
            N.IsEQU = IsEQU;
            N.DefinedInModule = Module.ToLower();
            N.Line = Line;
            N.RamPage = RamPage;
            N.PriorityH = PriorityH;
            N.LinePass1 = LinePass1;
            // IfUsed is copied from the shared IfUsedSet flag at the time of definition.
            N.IfUsed = IfUsedSet;
            N.ParentLabel = ParentLabel;
            // Each add copies the array into one a slot longer, under the lock. The index map
            // keeps the first entry for a duplicate name, matching FindLabelIndexLinear.
            lock (LabelsLock)
            {
                NavestiDef[] Labels2 = new NavestiDef[Labels.Length + 1];
                Labels.CopyTo(Labels2, 0);
                Labels2[Labels.Length] = N;
                if (!LabelsIndex.ContainsKey(N.NameLow))
                    LabelsIndex[N.NameLow] = Labels.Length;
                Labels = Labels2;
            }
            return 0;
        }

    }
}
