/*
 * Assembles one pass over the source lines in AsmCode. Each line becomes a label definition, a
 * directive effect, data bytes or Z80 instruction bytes at the current address ORG. Each pass
 * resets shared static state, then handles every line in order: breakpoint marker, tokenizing,
 * label and EQU lines, copper lines, the directive switch, and instruction encoding in that
 * switch's default case. WriteCode separates a sizing pass from a writing pass. In the sizing
 * pass, bulk data such as images and binary files only advances ORG. The writing pass also emits
 * those bytes, registers breakpoints and runs the export directives. ORG, PUT_offset and the
 * paging fields carry over from line to line, so directives act in source order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace LordeNo{
    internal static partial class LnxCompiler{
        /// <summary>
        /// Returns the Pass_error bit set gathered during the pass. Early exits OR it with 1. ORG,
        /// PUT_offset and the paging fields are left as they were at the line that ended the pass.
        /// Nothing restores them on the way out.
        /// </summary>
        private static int PassN()
        {
            // MasterLabel holds the last non-local label name. Clearing it here means a local
            // ".name" at the top of the source is not prefixed with a master label left over from
            // the previous pass.
            MasterLabel = "";
            BplTools.ResetState();
            // All eight Element area slots start at -1, meaning no page assigned. The slots are
            // indexed by ORG >> 13, one per 8 KB window, so ORG 0x6000 uses slot 3. The breakpoint
            // and label code treat -1 as an unpaged window.
            for (int j = 0; j < 8; j++)
                AsmElemRampageArea[j] = -1;            
            Profiler.BeginPass();
            // Usage and jump-reference counters restart from zero on every pass. After a pass they
            // therefore reflect only that pass's references, not a total across passes.
            for (int n = 0; n < Labels.Count(); n++)
            {
                Labels[n].UsedCounter = 0;
                Labels[n].JumpRefsWork = 0;
            }
            // ok is only ever assigned true in this method. The loop therefore ends when all lines
            // are consumed or when StopCompiler is set. Handlers that fail mostly return directly
            // instead.
            bool ok = true;
            int a = 0;
            // ORG of -1 means no address is set yet. Label lines, PUT, ORGT, ORGB and the watch
            // directives refuse to work until an org line gives ORG a real value.
            ORG = -1;
            // The DivIDE and MB03 page selections start unset on every pass. A #divide_rampage or
            // #mb03_rampage line must appear again in the source before the code relies on it.
            AsmDivideRamPage = -1;
            AsmMB03RamPageArea0 = -1;
            AsmMB03RamPageArea1 = -1;
            // Pass_error collects error bits for the whole pass. Bit 1 is added on ordinary
            // errors. The instruction path can also add other bits, and it tests bits 2 and 64.
            Pass_error = 0;
            while (ok & (a < AsmCode.Length & !StopCompiler))
            {
                // The progress percentage is the index of the line about to be read. With 400
                // lines and a = 50, zp becomes 4 and then 50 / 4 = 12.5, shown as 12. The last
                // line (a = 399) shows 99, not 100.
                float zp = AsmCode.Length;
                zp /= 100;
                zp = a / zp;
                #region ProgressBar
                ProgressBar = (int)zp;
                #endregion

                #region AsmCode.Item
                CodeLineDef i = AsmCode[a];
                #endregion
                #region Labels
                LabelByUsed = ""; // rusime v kazdem radku
                LineIfUsed = i.IfUsed;
                // a is advanced here, before any of the continue statements below. Skipped, empty
                // or failing lines therefore still move the loop forward, and the same line is
                // never read twice.
                a++;
                #endregion

                // debug_step counts every line visited, including lines the IfUsed check skips
                // just below.
                debug_step++;

                #region IF jump
                // With IfUsedIgnore set, lines whose IfUsed flag is false are dropped before
                // tokenizing. They define no labels, emit no bytes and place no breakpoint.
                if (IfUsedIgnore & !LineIfUsed) continue;
                #endregion

                string IsLineText = i.Text;


                #region TotalCompileTime
                // TotalCompileTime is taken as seconds, and the stopwatch gives milliseconds. With
                // 30 seconds total and 12000 ms elapsed, counttime is 30 - 12 = 18 and the text
                // reads " Time Left: 18 sec.". Nothing is shown when TotalCompileTime is 0 or the
                // time has run out.
                float counttime = CompileTime.ElapsedMilliseconds;
                counttime /= 1000;
                counttime = TotalCompileTime - counttime;
                if (TotalCompileTime != 0 & counttime > 0)
                    InfoText_2 = " Time Left: " + counttime.ToString("0.") + " sec.";
                #endregion



                #region Vkladani DEBUG_POINTu
                // A line starting with "●" marks a breakpoint. It is placed only in the writing
                // pass, at the address where that line's code begins, once an org has given one.
                // The marker is removed before tokenizing, so it never reaches the parser.
                if (WriteCode & ORG >= 0)
                    if (IsLineText.Substring(0, 1) == "●")
                    {
                        // The breakpoint fires on PC equal to ORG exactly, because the value range
                        // starts and ends at the same address. Device stays 0 unless one of the
                        // paging branches below sets it.
                        BreakPointDef TempBreakPoint = new BreakPointDef
                        {
                            ByCompiler = true,
                            RegisterId = Z80.RegisterType.PC,
                            ValueRangeFrom = ORG,
                            ValueRangeTo = ORG,
                            BreakPointType = 1
                        };
                        // Comparing ULA.SelectedModel with Pass_E_NoCompiled is this method's
                        // Element-model test, the same value #model "element" selects. The page
                        // comes from the area slot of the breakpoint's 8 KB window: ORG 0x4123 >>
                        // 13 = 2. A slot of -1 leaves Device 0 for the fallback below.
                        if (ULA.SelectedModel == Pass_E_NoCompiled)
                        {
                            int ram = AsmElemRampageArea[ORG >> 13];
                            if (ram != -1)
                            {
                                TempBreakPoint.Device = 2;
                                TempBreakPoint.RamPage = ram;
                            }
                        }
                        else if (MB03.Enable & (ORG >= 0) & (ORG < 0x4000))
                        {
                            TempBreakPoint.Device = 1;
                            if (ORG < 0x2000)
                                TempBreakPoint.RamPage = AsmMB03RamPageArea0;
                            else
                                TempBreakPoint.RamPage = AsmMB03RamPageArea1;
                        }

                        // Device 0 covers every case the two branches above did not claim. When
                        // #rampage has set UseRamPage, addresses from 0xC000 take AsmRamPage.
                        // Otherwise the page is Z80.RamMap for the 16 KB slot, e.g. 0x8000 >> 14 =
                        // 2.
                        if (TempBreakPoint.Device == 0)
                        {
                            if (UseRamPage & (ORG >= 0xc000))
                                TempBreakPoint.RamPage = AsmRamPage;
                            else
                                TempBreakPoint.RamPage = Z80.RamMap[ORG >> 14];
                        }
                        InfoText_1 = "Write Code   (Length: " + AssembledBytes.ToString() + " Bytes)";
                        Z80.AddBreakpoint(TempBreakPoint);
                    }
                #endregion

                // The breakpoint marker is removed wherever it appears in the line, not only at
                // its start. Tokenize then sees the text without it in both passes.
                tokens = Tokenize(IsLineText.Replace("●", ""));

                #region Labels
                // A line with no tokens is skipped. So is a line whose first token is a brace,
                // whatever follows that brace.
                if (tokens.Length == 0) continue;
                if (tokens[0] == "{" || tokens[0] == "}") continue;
                // A first token ending in ":" defines a label at the current ORG. Once
                // NavestiDefineValue accepts it, the method continues to the next line, so no
                // further tokens of this line are processed.
                if (tokens[0].Substring(tokens[0].Length - 1) == ":")
                {
                    string ThisLabel = tokens[0].Substring(0, tokens[0].Length - 1);

                    ThisLabel = ThisLabel.Replace("!", "");
                    // Local labels are named by a leading dot. After "main:", MasterLabel is
                    // "main", and a later ".loop:" has its dot at index 0, so it is stored as
                    // "main.loop". A name with no dot (IndexOf returns -1), or with a dot further
                    // in, becomes the new master label.
                    int dot = ThisLabel.IndexOf(".");
                    if (dot != 0)
                    {
                        MasterLabel = ThisLabel;
                    }
                    if (dot == 0) ThisLabel = MasterLabel + ThisLabel;
                    // A label before any org has no address to take. This error also sets
                    // StopCompiler, so the whole compile stops rather than only this pass.
                    if (ORG < 0)
                    {
                        AddError(i.Line, i.Module, "No address specified (ORG missing?)");
                        StopCompiler = true;
                        return Pass_error | 1;
                    }

                    // rampageIf is 2 when the label's 8 KB window has an Element page assigned,
                    // and 0 otherwise. It is passed to NavestiDefineValue together with
                    // AsmRamPage.
                    int rampageIf = 0;
                    if (ULA.SelectedModel == Pass_E_NoCompiled)
                        rampageIf = (AsmElemRampageArea[ORG >> 13] == -1) ? 0 : 2;

                    // NavestiDefineValue must accept the label. A false result is reported with
                    // the label's name and ends the pass with bit 1 set.
                    if (NavestiDefineValue(ThisLabel, ORG, rampageIf, AsmRamPage, i.Line, i.Module))
                        continue;
                    AddError(i.Line, i.Module, "debug: 1 pass did not find \"" + ThisLabel + "\" návěstí");
                    return Pass_error | 1;
                }
                #endregion

                #region EQU
                // EQU lines have the form "name equ expression". With tokens "SIZE", "equ", "4",
                // "*", "8", the tokens from index 2 are joined with single spaces into "4 * 8"
                // before DecodeNN. A lone value token goes to DecodeNN unchanged.
                if (tokens.Length > 1)
                    if (tokens[1].ToLower() == "equ")
                    {
                        int Ravno = ERR_BezHodnoty;
                        switch (tokens.Length)
                        {
                            case 2:
                                AddError(i.Line, i.Module, "EQU not defined");
                                return Pass_error | 1;
                            case 3:
                                Ravno = DecodeNN(tokens[2], i.Line, i.Module);
                                break;
                            default:
                                string zretez = tokens[2];
                                for (int t = 3; t < tokens.Length; t++)
                                    zretez += " " + tokens[t];
                                Ravno = DecodeNN(zretez, i.Line, i.Module);
                                break;
                        }

                        // If the expression cannot be decoded (ERR_BezHodnoty), the line is
                        // skipped without an error in this pass, and no definition is made from
                        // it.
                        if (Ravno == ERR_BezHodnoty) continue;

                        string ThisLabel = tokens[0];

                        // The "!" prefix is split off so the dot test can see the name, then put
                        // back in front of the expanded name. Under master "main", "!.x" becomes
                        // "!main.x". Unlike a label line, an EQU name never changes MasterLabel.
                        string negation = ThisLabel.Left(1) == "!" ? "!" : "";//  muze byt "!Label: ld a,1 ; pokud neni true dělej a,1"
                        if (negation == "!") ThisLabel = ThisLabel.Substring(1);

                        if (ThisLabel.Left(1) == ".") ThisLabel = MasterLabel + ThisLabel;

                        // The window-based rampageIf is used only when an org is active. Before
                        // any org it stays 0, which lets EQU lines work at the top of the source.
                        int rampageIf = 0;
                        if (ULA.SelectedModel == Pass_E_NoCompiled)
                            if (ORG != -1) rampageIf = (AsmElemRampageArea[ORG >> 13] == -1) ? 0 : 2;

                        if (NavestiDefineValue(negation + ThisLabel, Ravno, rampageIf, AsmRamPage, i.Line, i.Module))
                            continue;
                        AddError(i.Line, i.Module, "debug: 1pass nenašel návěstí boco??");
                        return Pass_error | 1;
                    }
                #endregion

                #region CopperAsm


                // A copper line has a first token of three or more characters starting "c_" or
                // "C_" that IsCopperAsm accepts. CopperAsmLine then handles the whole line. A
                // nonzero result from it becomes this method's return value.
                if (tokens[0].Length > 2)
                {
                    if (tokens[0][0] == 'c' | tokens[0][0] == 'C')
                    {
                        if (tokens[0][1] == '_')
                        {
                            if (IsCopperAsm(tokens[0].ToLower()))
                            {
                                int error = CopperAsmLine(i, tokens);
                                if (error != 0) return error;
                                else if (StopCompiler) return Pass_error | 1;
                                else
                                    continue;
                            }
                        }
                    }
                }
                #endregion

                #region switch
                switch (tokens[0].ToLower())
                {
                    // org needs exactly one operand. Any other token count leaves ERR_BezHodnoty,
                    // which is reported as an undefined label with the second token's text, or
                    // with empty text when there is none.
                    case "org":
                        int orgvalue = ERR_BezHodnoty;
                        if (tokens.Length == 2) orgvalue = DecodeNN(tokens[1], i.Line, i.Module);
                        if (orgvalue == ERR_BezHodnoty)
                        {
                            string sname = "";
                            if (tokens.Length > 1) sname = tokens[1];
                            LabelNotDefined(i.Line, i.Module, sname);
                            return Pass_error | 1;
                        }
                        // ORG is kept as a plain 16-bit address. Values outside 0..65535 end the
                        // pass.
                        if (orgvalue < 0 || orgvalue > 65535)
                        {
                            AddError(i.Line, i.Module, "Bad ORG address");
                            return Pass_error | 1;
                        }

                        PUT_offset = 0; // PUT
                        // An org line cancels any PUT offset, so a put, orgt or orgb state never
                        // survives into the next org block.
                        ORG = orgvalue;
                        // The first org also seeds ENT as orgvalue + 0x10000, e.g. org 0x8000
                        // gives 0x18000. That value lies outside 0..65535, so a later ent line
                        // still replaces it. A second ent then finds an in-range value and only
                        // warns.
                        if (ENT == -1)
                        {
                            ENT = orgvalue + 0x10000;
                        }
                        continue;
                    #region put
                    // put keeps assembly addresses running from ORG and records the distance to
                    // the put address. ORG 0x8000 followed by put 0xC000 gives PUT_offset 0x4000,
                    // and ORG itself does not move.
                    case "put":
                        if (ORG == -1)
                        {
                            AddError(i.Line, i.Module, "ORG must be defined before PUT");
                            return Pass_error | 1;
                        }
                        int putpos = ERR_BezHodnoty;
                        if (tokens.Length == 2) putpos = DecodeNN(tokens[1], i.Line, i.Module);
                        if (putpos == ERR_BezHodnoty)
                        {
                            // LabelNotDefined is wrapped in try because tokens[1] does not exist
                            // when put has no operand. That case is reported with its own message
                            // instead.
                            try
                            {
                                LabelNotDefined(i.Line, i.Module, tokens[1]);
                            }
                            catch
                            {
                                AddError(i.Line, i.Module, "PUT Error 0x7682");
                                return Pass_error | 1;
                            }
                            return Pass_error | 1;
                        }
                        if (putpos < 0 || putpos > 65535)
                        {
                            AddError(i.Line, i.Module, "Bad PUT address");
                            return Pass_error | 1;
                        }
                        PUT_offset = putpos - ORG;
                        continue;
                    #endregion
                    #region orgt
                    // orgt moves ORG to a new address and keeps the distance back in PUT_offset.
                    // ORG 0x8000 followed by orgt 0x6000 gives PUT_offset 0x2000 and ORG 0x6000.
                    case "orgt":
                        if (ORG == -1)
                        {
                            AddError(i.Line, i.Module, "ORG must be defined before ORGT");
                            return Pass_error | 1;
                        }
                        int orgt = ERR_BezHodnoty;
                        if (tokens.Length == 2) orgt = DecodeNN(tokens[1], i.Line, i.Module);
                        if (orgt == ERR_BezHodnoty)
                        {
                            LabelNotDefined(i.Line, i.Module, tokens[1]);
                            return Pass_error | 1;
                        }
                        if (orgt < 0 || orgt > 65535)
                        {
                            AddError(i.Line, i.Module, "Bad ORGT address");
                            return Pass_error | 1;
                        }
                        PUT_offset = ORG - orgt;
                        ORG = orgt;
                        continue;
                    #endregion
                    #region orgb
                    // orgb adds the stored offset back and clears it. Continuing the orgt example,
                    // ORG 0x6010 with offset 0x2000 returns to 0x8010. After a put, orgb instead
                    // jumps ORG forward by the put distance. The mask wraps a sum past 65535 back
                    // into 16 bits.
                    case "orgb":
                        if (ORG == -1)
                        {
                            AddError(i.Line, i.Module, "ORG must be defined before ORGB");
                            return Pass_error | 1;
                        }
                        ORG += PUT_offset;
                        ORG &= 0xffff;
                        PUT_offset = 0;
                        continue;
                    #endregion

                    case "#overlap_protect_off":
                        // ProtectOverlaps is not reset at the start of a pass. The last setting in
                        // the source therefore stays in force into the next pass as well.
                        ProtectOverlaps = false;
                        continue;
                    case "#overlap_protect_on":
                        ProtectOverlaps = true;
                        continue;

                    #region #bpl
                    // #bpl has three forms. "lp" or "rp" pass the layout to BplTools.Lp. "pal" or
                    // "palbgr" dump the current palette. Anything else names an image entry,
                    // optionally followed by "pal", "palbgr" or an "aS-E" range.
                    case "#bpl":
                        {
                            if (tokens.Length < 2)
                            {
                                AddError(i.Line, i.Module, "Bad Bitplane Parameters (0x0046)");
                                StopCompiler = true;
                                return Pass_error | 1;
                            }
                            string layoutCmd = tokens[1].ToLower();
                            // BplTools.Lp reports failure through its return value, with the
                            // message in errLp. Any failure here stops the compile.
                            if (layoutCmd == "lp" || layoutCmd == "rp")
                            {
                                if (BplTools.Lp(tokens, false, out string errLp))
                                    continue;
                                AddError(i.Line, i.Module, errLp);
                                StopCompiler = true;
                                return Pass_error | 1;
                            }
                            if (layoutCmd == "pal" || layoutCmd == "palbgr")
                            {
                                // Each palette colour takes three bytes, in R G B order, or B G R
                                // for palbgr. Sixteen colours advance ORG by 48 in both passes, so
                                // sizes match between the sizing and writing passes.
                                Color[] ct = BplTools.CurrentPalette();
                                if (ct == null)
                                {
                                    AddError(i.Line, i.Module, "No palette. Use #bpl lp or import an image first. (0x006D)");
                                    StopCompiler = true;
                                    return Pass_error | 1;
                                }
                                if (WriteCode)
                                    for (int n = 0; n < ct.Length; n++)
                                    {
                                        if (layoutCmd == "palbgr")
                                        {
                                            AsmWriteByte(ORG++, ct[n].B, i.Line, i.Module, Pass_E_NoCompiled);
                                            AsmWriteByte(ORG++, ct[n].G, i.Line, i.Module, Pass_E_NoCompiled);
                                            AsmWriteByte(ORG++, ct[n].R, i.Line, i.Module, Pass_E_NoCompiled);
                                        }
                                        else
                                        {
                                            AsmWriteByte(ORG++, ct[n].R, i.Line, i.Module, Pass_E_NoCompiled);
                                            AsmWriteByte(ORG++, ct[n].G, i.Line, i.Module, Pass_E_NoCompiled);
                                            AsmWriteByte(ORG++, ct[n].B, i.Line, i.Module, Pass_E_NoCompiled);
                                        }
                                    }
                                else ORG += ct.Length * 3;
                                continue;
                            }
                            // The image entry is found by its name and a key that BplTools.DataKey
                            // builds from the same tokens. A result of -1 means no entry matched,
                            // which stops the compile.
                            int entry = AssemblerEditor.HGFXBPL_SearchByNameKey(tokens[1], BplTools.DataKey(tokens));
                            if (entry == -1)
                            {
                                AddError(i.Line, i.Module, "Bad Image (0x0147)");
                                StopCompiler = true;
                                return Pass_error | 1;
                            }
                            BplTools.LastEntry = HGFXBPLdata[entry];
                            BplTools.AfterImage(tokens);
                            int defstart = 0; // pomocna promena pro A parametr, defaultni od 0
                            int defend = HGFXBPLdata[entry].Data.Length; // pomocna promena pro A parametr, defaultni do konce
                            bool onlypal = false; // pro vlastni paletu
                            // The loop stops at the first "pal" or "palbgr" parameter. Parameters
                            // after it are not read, and only the image's palette is emitted, not
                            // its data.
                            for (int k = 2; k < tokens.Length && !onlypal; k++)
                            {
                                if (tokens.Length > 2)
                                {
                                    string paramline = tokens[k].ToLower();
                                    if (paramline == "pal")
                                    {
                                        onlypal = true;
                                        if (WriteCode)
                                            for (int n = 0; n < HGFXBPLdata[entry].Palette.Length; n++)
                                            {
                                                AsmWriteByte(ORG++, HGFXBPLdata[entry].Palette[n].R, i.Line, i.Module, Pass_E_NoCompiled);
                                                AsmWriteByte(ORG++, HGFXBPLdata[entry].Palette[n].G, i.Line, i.Module, Pass_E_NoCompiled);
                                                AsmWriteByte(ORG++, HGFXBPLdata[entry].Palette[n].B, i.Line, i.Module, Pass_E_NoCompiled);
                                            }
                                        else ORG += HGFXBPLdata[entry].Palette.Length * 3;
                                    }
                                    else if (paramline == "palbgr")
                                    {
                                        onlypal = true;
                                        if (WriteCode)
                                            for (int n = 0; n < HGFXBPLdata[entry].Palette.Length; n++)
                                            {
                                                AsmWriteByte(ORG++, HGFXBPLdata[entry].Palette[n].B, i.Line, i.Module, Pass_E_NoCompiled);
                                                AsmWriteByte(ORG++, HGFXBPLdata[entry].Palette[n].G, i.Line, i.Module, Pass_E_NoCompiled);
                                                AsmWriteByte(ORG++, HGFXBPLdata[entry].Palette[n].R, i.Line, i.Module, Pass_E_NoCompiled);
                                            }
                                        else ORG += HGFXBPLdata[entry].Palette.Length * 3;
                                    }
                                    // The "aS-E" range is inclusive. "a10-20" gives defstart 10
                                    // and, after the increment, defend 21, so 11 bytes are copied.
                                    // The start must lie inside the data, and the exclusive end
                                    // may equal the data length but not precede the start.
                                    if (paramline.Left(1) == "a") // a - atribut
                                    {
                                        int dash = tokens[k].IndexOf("-");
                                        if (dash == -1)
                                        {
                                            AddError(i.Line, i.Module, "Wrong range (0x0148)");
                                            StopCompiler = true;
                                            return Pass_error | 1;
                                        }
                                        if (!int.TryParse(paramline.Substring(1, dash - 1), out defstart))
                                        {
                                            AddError(i.Line, i.Module, "Bad start Value (0x0149)");
                                            StopCompiler = true;
                                            return Pass_error | 1;
                                        }
                                        if (!int.TryParse(paramline.Substring(dash + 1), out defend))
                                        {
                                            AddError(i.Line, i.Module, "Bad end value (0x0150)");
                                            StopCompiler = true;
                                            return Pass_error | 1;
                                        }
                                        defend++;
                                        if (defstart < 0 || defstart >= HGFXBPLdata[entry].Data.Length)
                                        {
                                            AddError(i.Line, i.Module, "Bad start value Range (0x0151)");
                                            StopCompiler = true;
                                            return Pass_error | 1;
                                        }
                                        if (defend < 0 || defend > HGFXBPLdata[entry].Data.Length || defend < defstart)
                                        {
                                            AddError(i.Line, i.Module, "Bad end value Range (0x0152)");
                                            StopCompiler = true;
                                            return Pass_error | 1;
                                        }
                                    }
                                }
                            }
                            if (onlypal) continue; // pro vlastni paletu
                            // In BigIncbin mode the data may run past one 8 KB window. When ORG
                            // reaches 0x2000 it restarts at 0, the area 0 page goes up by one, and
                            // ELEM_TopMemUse is raised when needed. Outside that mode ORG wraps at
                            // 64 KB.
                            if (WriteCode)
                                for (int n = defstart; n < defend; n++)
                                {
                                    AsmWriteByte(ORG, HGFXBPLdata[entry].Data[n], i.Line, i.Module, Pass_E_NoCompiled);
                                    if (BigIncbin)
                                    {
                                        ORG++;
                                        if (ORG >= 0x2000)
                                        {
                                            ORG = 0;
                                            AsmElemRampageArea[0]++;
                                            if (AsmElemRampageArea[0] >= ELEM_TopMemUse) ELEM_TopMemUse = AsmElemRampageArea[0];
                                        }
                                    }
                                    else ORG = (ORG + 1) & 0xffff;
                                    // When AsmWriteByte sets StopCompiler, the copy stops and the
                                    // while condition then ends the pass.
                                    if (StopCompiler) break;
                                }
                            else
                            {
                                // In the sizing pass the same movement is estimated. Starting at
                                // ORG 0x1800 with range 0..0x4FFF, ORG ends at 0x0800 and the area
                                // 0 page grows by 3, which matches the writing loop.
                                if (BigIncbin)
                                {
                                    ORG += defend - defstart;
                                    AsmElemRampageArea[0] += ORG / 0x2000;
                                    ORG %= 0x2000;
                                }
                                else ORG += defend - defstart;
                            }
                            continue;
                        }
                    #endregion

                    #region include incbin
                    case "include":
                    case "incbin":
                        #region variables
                        // include and incbin share the name parsing. The file name is the text
                        // between the first two double quotes of the raw line, and its type is
                        // everything from the last dot, lower-cased. For include "gfx/logo.png",
                        // line is "gfx/logo.png" and the type is ".png".
                        bool isincbin = tokens[0].ToLower() == "incbin" ? true : false;
                        if (tokens.Length < 2)
                        {
                            AddError(i.Line, i.Module, "file include error");
                            StopCompiler = true;
                            return Pass_error | 1;
                        }
                        string line = i.Text;
                        int firstquote = line.IndexOf("\"");
                        if (firstquote == -1)
                        {
                            AddError(i.Line, i.Module, "File include error");
                            StopCompiler = true;
                            return Pass_error | 1;
                        }
                        line = line.Substring(firstquote + 1);
                        firstquote = line.IndexOf("\"");
                        if (firstquote == -1)
                        {
                            AddError(i.Line, i.Module, "File include error");
                            StopCompiler = true;
                            return Pass_error | 1;
                        }
                        line = line.Left(firstquote);
                        firstquote = line.LastIndexOf(".");
                        if (firstquote == -1)
                        {
                            AddError(i.Line, i.Module, "File include error");
                            StopCompiler = true;
                            return Pass_error | 1;
                        }
                        string prelimitersfiletype = line.Substring(firstquote).ToLower();

                        string testpath = ParsePath(line);
                        #endregion

                        // incbin always takes the binary branch, whatever its extension, though
                        // prelimitersfiletype still chooses the ".ram" record tag there. include
                        // picks a branch by extension, and an unlisted extension stops the
                        // compile.
                        switch (isincbin ? ".bin" : prelimitersfiletype)
                        {
                            case ".png":
                            case ".jpg":
                                {
                                    #region PNG JPG

                                    // Images are kept in ImagesBINdata by file name, and a new
                                    // entry is appended on first use. Conversion runs again only
                                    // when the file's LastWriteTime differs from the stored Date
                                    // or no data is held, so later passes reuse the converted
                                    // bytes.
                                    int SearchID = AssemblerEditor.SettingsProject_SearchByName(line);
                                    if (SearchID == -1)
                                    {
                                        ImageConvertor_def helper = new();
                                        helper.File = line;
                                        SearchID = ImagesBINdata.Count;
                                        ImagesBINdata.Add(helper);
                                    }
                                    if (File.Exists(ResolveModulePath(ProjectPath, ImagesBINdata[SearchID].File)))
                                    {
                                        FileInfo FileInfo = new(ResolveModulePath(ProjectPath, ImagesBINdata[SearchID].File));
                                        if (ImagesBINdata[SearchID].Date != FileInfo.LastWriteTime | ImagesBINdata[SearchID].Data == null)
                                        {
                                            ImagesBINdata[SearchID].Date = FileInfo.LastWriteTime;
                                            // The conversion settings come from the stored entry.
                                            // Image2ZX leaves its result in ZXdata, which becomes
                                            // the stored data. Any exception while opening or
                                            // converting is reported as a locked image and stops
                                            // the compile.
                                            NorvinoPicConvertor LoadImage = new();
                                            LoadImage.Mode = ImagesBINdata[SearchID].Mode;
                                            LoadImage.DarkerFirst = ImagesBINdata[SearchID].DarkerFirst;
                                            LoadImage.CompressData = ImagesBINdata[SearchID].CompressData;
                                            try
                                            {
                                                FileStream fs = new(ResolveModulePath(ProjectPath, ImagesBINdata[SearchID].File), FileMode.Open);
                                                // The Bitmap is copied from the loaded image inside
                                                // the using block, so the copy no longer depends on
                                                // the stream, which is closed right after.
                                                using (var loaded = System.Drawing.Image.FromStream(fs)) LoadImage.image = new System.Drawing.Bitmap(loaded);
                                                fs.Close();
                                                LoadImage.Image2ZX();
                                                ImagesBINdata[SearchID].Data = LoadImage.ZXdata;
                                            }
                                            catch
                                            {
                                                AddError(i.Line, i.Module, "Image locked, try again");
                                                StopCompiler = true;
                                                return Pass_error | 1;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        AddError(i.Line, i.Module, "Image \"" + ImagesBINdata[SearchID].File + "\" not exist.");
                                        StopCompiler = true;
                                        return Pass_error | 1;
                                    }
                                    // Only the writing pass emits image bytes. The sizing pass
                                    // adds their count to ORG and wraps past 0xFFFF: ORG 0xF000
                                    // plus 0x1B00 bytes gives 0x10B00, then 0x0B00.
                                    if ((ImagesBINdata[SearchID].Data != null) & WriteCode)
                                    {
                                        byte[] data = ImagesBINdata[SearchID].Data;
                                        for (int j = 0; j < data.Length; j++)
                                        {
                                            byte value = data[j];
                                            AsmWriteByte(ORG, value, i.Line, i.Module, Pass_E_NoCompiled);
                                            if (StopCompiler) break;
                                            ORG = (ORG + 1) & 0xffff;
                                        }
                                    }
                                    else
                                    {
                                        if (ImagesBINdata[SearchID].Data != null)
                                            ORG += ImagesBINdata[SearchID].Data.Length;
                                        if (ORG > 0xffff)
                                            ORG -= 0x10000;
                                    }

                                    break;
                                    #endregion
                                }
                            case ".bin":
                            case ".scr":
                            case ".raw":
                            case ".pl3":
                            case ".ram":
                            case ".txt":
                            case ".scrc":
                            case ".binc":
                                {
                                    #region BIN

                                    // ParsePath supplies the path to try first. An empty result
                                    // falls back to the quoted name resolved against ProjectPath.
                                    if (testpath == "")
                                        testpath = ResolveModulePath(ProjectPath, line);
                                    int fileLength = 0;
                                    byte[] data;
                                    if (!File.Exists(testpath))
                                    {
                                        // A file that is not on disk is looked up by the same name
                                        // in the archive bundled under Content\zxlib. None of the
                                        // size checks below apply to archive data.
                                        data = new LnxArchive.LnxCompressor{ArchiveData = File.ReadAllBytes(ZXspectrumForm.AppPath + @"Content\zxlib\data.lnx")}.ExtractFile(line);
                                        // Archive data is extracted in both passes. For such
                                        // files, data is set even in the sizing pass, and
                                        // fileLength comes from it.
                                        if (data == null)
                                        {
                                            AddError(i.Line, i.Module, "File \"" + line + "\" not exist.");
                                            StopCompiler = true;
                                            return Pass_error | 1;
                                        }
                                        fileLength = data.Length;

                                    }
                                    else
                                    {
                                        // With incbin in BigIncbin mode, the file must start with
                                        // no PUT offset, with area 0 paged and ORG inside the
                                        // first 8 KB window, and it may be up to 0x12FFFFF bytes.
                                        // Any other file over 0xFFFF bytes is refused.
                                        FileInfo fi = new FileInfo(testpath);
                                        fileLength = (int)fi.Length;
                                        if ((isincbin) && (BigIncbin))
                                        {
                                            if (PUT_offset != 0)
                                            {
                                                AddError(i.Line, i.Module, "PUT Not applicable");
                                                StopCompiler = true;
                                                return Pass_error | 1;
                                            }
                                            if (AsmElemRampageArea[0] < 0)
                                            {
                                                AddError(i.Line, i.Module, "Area 0 not defined");
                                                StopCompiler = true;
                                                return Pass_error | 1;
                                            }
                                            if (ORG >= 0x2000)
                                            {
                                                AddError(i.Line, i.Module, "ORG out of Area 0");
                                                StopCompiler = true;
                                                return Pass_error | 1;
                                            }
                                            if (fileLength >= 0x1300000)
                                            {
                                                AddError(i.Line, i.Module, "Too large file");
                                                StopCompiler = true;
                                                return Pass_error | 1;
                                            }
                                        }
                                        else
                                        if (fileLength > 0xffff)
                                        {
                                            AddError(i.Line, i.Module, "Too large file");
                                            StopCompiler = true;
                                            return Pass_error | 1;
                                        }

                                        // Disk files are read only in the writing pass. The sizing
                                        // pass needs only fileLength to move ORG.
                                        if (WriteCode) data = File.ReadAllBytes(testpath);
                                        else data = null;
                                    }
                                    // In the writing pass, BigIncbin mode first tries
                                    // AsmWriteBigIncbinFast. Only when that returns false does the
                                    // byte-by-byte loop below run. The record tag is
                                    // Pass_E_NoCompiled for ".ram" files and 1 for every other
                                    // type.
                                    if (WriteCode & BigIncbin)
                                    {
                                        if (AsmWriteBigIncbinFast(data, prelimitersfiletype == ".ram" ? (byte)Pass_E_NoCompiled : (byte)1, i.Line, i.Module))
                                        {
                                            if (StopCompiler) return Pass_error | 1;
                                            continue;
                                        }
                                    }
                                    if (WriteCode)
                                    {
                                        byte recordtag = prelimitersfiletype == ".ram" ? (byte)Pass_E_NoCompiled : (byte)1;

                                        foreach (var value in  data)
                                        {
                                            AsmWriteByte(ORG, value, i.Line, i.Module, recordtag);
                                            if (StopCompiler) break;
                                            // The same 8 KB window stepping as in the #bpl image
                                            // loop, so binary data can span several Element pages
                                            // in a row.
                                            if (BigIncbin)
                                            {
                                                ORG++;
                                                if (ORG >= 0x2000)
                                                {
                                                    ORG = 0;
                                                    AsmElemRampageArea[0]++;
                                                    if (AsmElemRampageArea[0] >= ELEM_TopMemUse) ELEM_TopMemUse = AsmElemRampageArea[0];
                                                }
                                            }
                                            else ORG = (ORG + 1) & 0xffff;
                                        }
                                    }
                                    else
                                    {
                                        // The sizing estimate for BigIncbin: ORG 0x1000 plus
                                        // 0x5000 bytes is 0x6000, so area 0 advances by 0x6000 /
                                        // 0x2000 = 3 and ORG ends at 0. The writing loop crosses
                                        // the 0x2000 boundary three times from the same start and
                                        // agrees.
                                        if (BigIncbin)
                                        {
                                            ORG += fileLength;
                                            AsmElemRampageArea[0] += ORG / 0x2000;
                                            ORG %= 0x2000;
                                        }
                                        else
                                        {
                                            // Outside BigIncbin the estimate wraps at 64 KB. ORG
                                            // 0xC000 plus 0x5000 bytes gives 0x11000, then 0x1000.
                                            ORG += fileLength;
                                            if (ORG > 0xffff) ORG -= 0x10000;
                                        }
                                    }

                                    break;
                                    #endregion
                                }
                            // A .lib file is accepted only by include and is read from
                            // Content\zxlib under the application path, not from the project. Its
                            // bytes go through AsmWriteByte in every pass, whereas the .bin branch
                            // only advances ORG in the sizing pass.
                            case ".lib":
                                {
                                    #region LIB
                                    if (isincbin)
                                    {
                                        AddError(i.Line, i.Module, "Error: No binary file");
                                        StopCompiler = true;
                                        return Pass_error | 1;
                                    }
                                    if (!File.Exists(ZXspectrumForm.AppPath + @"Content\zxlib\" + line))
                                    {
                                        AddError(i.Line, i.Module, "unknown library");
                                        StopCompiler = true;
                                        return Pass_error | 1;
                                    }
                                    FileInfo fi = new FileInfo(ZXspectrumForm.AppPath + @"Content\zxlib\" + line);
                                    if (fi.Length > 0xffff)
                                    {
                                        AddError(i.Line, i.Module, "Too large file");
                                        StopCompiler = true;
                                        return Pass_error | 1;
                                    }
                                    byte[] data = File.ReadAllBytes(ZXspectrumForm.AppPath + @"Content\zxlib\" + line);
                                    for (int j = 0; j < data.Length; j++)
                                    {
                                        byte value = data[j];
                                        AsmWriteByte(ORG, value, i.Line, i.Module, 1);
                                        if (StopCompiler) break;
                                        ORG = (ORG + 1) & 0xffff;
                                    }
                                    break;
                                    #endregion
                                }
                            default:
                                AddError(i.Line, i.Module, "file include error");
                                StopCompiler = true;
                                return Pass_error | 1;
                        }
                        // break leaves the switch and reaches the end of the loop body, which here
                        // has the same effect as continue.
                        break;
                    #endregion

                    #region #watch
                    // #watch name registers a compiler-made watch entry at the current ORG. Its
                    // RAM page comes from Z80.RamMap for the address's 16 KB slot. Problems here
                    // are only warnings: the line is skipped and assembly goes on.
                    case "#watch":
                        if (tokens.Length < 2)
                        {
                            AddWarning(i.Line, i.Module, "Watch Syntax error", 1);
                            continue;
                        }
                        if (ORG < 0)
                        {
                            AddWarning(i.Line, i.Module, "Watch No address specified (ORG missing?)", 1);
                            continue;
                        }
                        // BreakpointExistByName returns an index, or a negative value when the
                        // name is free. Names must be unique among all breakpoints, not only
                        // watches.
                        if (Z80.BreakpointExistByName(tokens[1]) >= 0)
                        {
                            AddWarning(i.Line, i.Module, "Watch Duplicate name", 1);
                            continue;
                        }
                        Z80.AddBreakpoint(new BreakPointDef
                        {
                            ByCompiler = true,
                            addressRangeFrom = ORG,
                            WatchID = Z80.WatchData_Add(tokens[1]),
                            BreakPointType = 7,
                            RamPage = Z80.RamMap[ORG >> 14]
                        });
                        continue;
                    #endregion
                    #region #watchres
                    // #watchres differs from #watch in its BreakPointType and in not checking for
                    // a duplicate name, so the same name can be registered twice.
                    case "#watchres":
                        if (tokens.Length < 2)
                        {
                            AddWarning(i.Line, i.Module, "WatchRes Syntax error", 1);
                            continue;
                        }
                        if (ORG < 0)
                        {
                            AddWarning(i.Line, i.Module, "WatchRes No address specified (ORG missing?)", 1);
                            continue;
                        }
                        Z80.AddBreakpoint(new BreakPointDef
                        {
                            ByCompiler = true,
                            addressRangeFrom = ORG,
                            WatchID = Z80.WatchData_Add(tokens[1]),
                            BreakPointType = 6,
                            RamPage = Z80.RamMap[ORG >> 14]
                        });
                        continue;
                    #endregion
                    #region #watchreg
                    // #watchreg REG name needs three tokens. REG must be one of the listed names,
                    // matched in upper case and mapped onto Z80.RegisterType with Enum.Parse. The
                    // entry is named by tokens[2].
                    case "#watchreg":
                        if (tokens.Length < 3)
                        {
                            AddWarning(i.Line, i.Module, "WatchReg Syntax error", 1);
                            continue;
                        }
                        if (ORG < 0)
                        {
                            AddWarning(i.Line, i.Module, "WatchReg No address specified (ORG missing?)", 1);
                            continue;
                        }
                        switch (tokens[1].ToUpper())
                        {
                            case "BC":
                            case "DE":
                            case "HL":
                            case "SP":
                            case "PC":
                            case "IX":
                            case "IY":
                            case "A":
                            case "I":
                            case "R":
                            case "B":
                            case "C":
                            case "D":
                            case "E":
                            case "H":
                            case "L":
                                if (Z80.BreakpointExistByName(tokens[2]) >= 0)
                                {
                                    AddWarning(i.Line, i.Module, "WatchReg Duplicate name", 1);
                                    continue;
                                }
                                Z80.AddBreakpoint(new BreakPointDef
                                {
                                    ByCompiler = true,
                                    RegisterId = (Z80.RegisterType)Enum.Parse(typeof(Z80.RegisterType), tokens[1].ToUpper()),
                                    addressRangeFrom = ORG,
                                    Name = tokens[2],
                                    BreakPointType = 5,
                                    RamPage = Z80.RamMap[ORG >> 14]
                                });
                                continue;
                            default:
                                AddWarning(i.Line, i.Module, "WatchReg error, Register name missing.", 1);
                                continue;
                        }
                    #endregion
                    #region #val
                    // #val builds the same entry as #watch, with the same checks, warnings and
                    // BreakPointType.
                    case "#val":
                        if (tokens.Length < 2)
                        {
                            AddWarning(i.Line, i.Module, "Watch Syntax error", 1);
                            continue;
                        }
                        if (ORG < 0)
                        {
                            AddWarning(i.Line, i.Module, "Watch No address specified (ORG missing?)", 1);
                            continue;
                        }
                        if (Z80.BreakpointExistByName(tokens[1]) >= 0)
                        {
                            AddWarning(i.Line, i.Module, "Watch Duplicate name", 1);
                            continue;
                        }
                        Z80.AddBreakpoint(new BreakPointDef
                        {
                            ByCompiler = true,
                            addressRangeFrom = ORG,
                            WatchID = Z80.WatchData_Add(tokens[1]),
                            BreakPointType = 7,
                            RamPage = Z80.RamMap[ORG >> 14]
                        });
                        continue;
                    #endregion
                    #region exports
                    #region #open
                    // "#open #n, "file.asm"" must tokenize to exactly "#open", "#n", "," and the
                    // quoted name, and it runs only in the writing pass. The channel number n must
                    // be 0..9 and not already open. Convert.ToInt16 throws on a non-numeric
                    // channel, which the catch reports.
                    case "#open":
                        if (!WriteCode) continue;
                        if (tokens.Length != 4)
                        {
                            AddWarning(i.Line, i.Module, "Error: Open - Argument missing", 0);
                            return Pass_error | 1;
                        }
                        try
                        {
                            if (tokens[1].Left(1) != "#" | tokens[2] != ",")
                            {
                                AddWarning(i.Line, i.Module, "Error: Open - Bad arguments", 0);
                                return Pass_error | 1;
                            }
                            int num = Convert.ToInt16(tokens[1].Substring(1));
                            if (num < 0 || num > 9)
                            {
                                AddWarning(i.Line, i.Module, "Error: Open - Channel out of range", 0);
                                return Pass_error | 1;
                            }
                            if (ExportASM_path[num] != "")
                            {
                                AddWarning(i.Line, i.Module, "Error: Open - Channel already used", 0);
                                return Pass_error | 1;
                            }
                        }
                        catch
                        {
                            AddWarning(i.Line, i.Module, "Error: Open - Bad arguments", 0);
                            return Pass_error | 1;
                        }

                        string sFileName = tokens[3];
                        string sFilePath = "";
                        if (sFileName.Left(1) != "\"" | sFileName.Right(1) != "\"")
                        {
                            AddWarning(i.Line, i.Module, "Error: Open - Bad file name", 0);
                            return Pass_error | 1;
                        }
                        // The quotes are stripped and the name must end in ".asm". The folder part
                        // is split off at the last slash: "out/sym.asm" gives folder "out\" and
                        // file "sym.asm". A bare name is placed in ProjectPath. Backslashes become
                        // "/" for the split and go back to "\" in the result.
                        sFileName = sFileName.Substring(1, sFileName.Length - 2);
                        try
                        {
                            if (sFileName.Right(4).ToLower() != ".asm")
                            {
                                AddWarning(i.Line, i.Module, "Error: Open - Bad file name", 0);
                                return Pass_error | 1;
                            }
                            sFileName = sFileName.Replace(@"\", "/");
                            int last = sFileName.LastIndexOf("/");
                            if (last == -1)
                            {
                                sFilePath = sFileName;
                                sFileName = ProjectPath;
                            }
                            else
                            {
                                sFilePath = sFileName.Substring(last + 1);
                                sFileName = sFileName.Left(sFileName.Length - sFilePath.Length);
                            }
                            sFileName = sFileName.Replace("/", @"\");
                        }
                        catch
                        {
                            AddWarning(i.Line, i.Module, "Error: Open - Bad file name", 0);
                            return Pass_error | 1;
                        }
                        // The folder must exist. Any existing file of that name is deleted so the
                        // export starts empty, and the channel keeps the full path for the rest of
                        // the pass.
                        if (!Directory.Exists(sFileName))
                        {
                            AddWarning(i.Line, i.Module, "Error: Open - Bad file path", 0);
                            return Pass_error | 1;
                        }
                        if (File.Exists(sFileName + sFilePath))
                            File.Delete(sFileName + sFilePath);
                        ExportASM_path[Convert.ToInt16(tokens[1].Substring(1))] = sFileName + sFilePath;
                        continue;
                    #endregion
                    #region #write
                    // "#write #n, name" appends "name\tequ\tvalue\n" to the channel's text. A
                    // local ".x" is first expanded with MasterLabel. The text reaches disk only
                    // after the loop ends.
                    case "#write":
                        if (!WriteCode) continue;
                        if (tokens.Length != 4)
                        {
                            AddWarning(i.Line, i.Module, "Error: Write - Argument missing", 0);
                            return Pass_error | 1;
                        }
                        try
                        {
                            if (tokens[1].Left(1) != "#" | tokens[2] != ",")
                            {
                                AddWarning(i.Line, i.Module, "Error: Write - Bad arguments", 0);
                                return Pass_error | 1;
                            }
                            int num = Convert.ToInt16(tokens[1].Substring(1));
                            if (num < 0 || num > 9)
                            {
                                AddWarning(i.Line, i.Module, "Error: Write - Channel out of range", 0);
                                return Pass_error | 1;
                            }
                            if (ExportASM_path[num] == "")
                            {
                                AddWarning(i.Line, i.Module, "Error: Write - Channel not opened", 0);
                                return Pass_error | 1;
                            }
                        }
                        catch
                        {
                            AddWarning(i.Line, i.Module, "Error: Write - Bad arguments", 0);
                            return Pass_error | 1;
                        }
                        string clean = tokens[3];
                        if (clean.Left(1) == ".") clean = MasterLabel + clean;
                        // The label's IfUsed and UsedCounter are saved before DecodeNN and
                        // restored after it, so exporting a value does not count as a use of the
                        // label.
                        int indexcount = NavestiVvyhledatIndexBezOhleduNaVykricnik(clean);
                        bool nyjuse_bool = false; int nyuse_bool = 0;
                        int nvokoli = Pass_error;
                        if (indexcount != -1)
                        {
                            nyjuse_bool = Labels[indexcount].IfUsed;
                            nyuse_bool = Labels[indexcount].UsedCounter;
                        }
                        int write_value = DecodeNN(clean, i.Line, i.Module);
                        if (indexcount != -1)
                        {
                            Labels[indexcount].IfUsed = nyjuse_bool;
                            Labels[indexcount].UsedCounter = nyuse_bool;
                        }
                        // A value outside 0..65535 is treated as undefined. If the label exists
                        // but is unused, the line only warns and Pass_error is reset to its value
                        // before DecodeNN, dropping bits set while decoding. Otherwise the pass
                        // ends with an error.
                        if (write_value < 0 | write_value > 0xffff)
                        {
                            if (indexcount != -1 && !Labels[indexcount].IfUsed)
                            {
                                AddWarning(i.Line, i.Module, "Warning: #Write - Label " + clean + " not used", 2);
                                Pass_error = nvokoli;
                                continue;
                            }
                            AddWarning(i.Line, i.Module, "Warning: #Write - Label not defined", 0);
                            return Pass_error | 1;
                        }
                        ExportASM_text[Convert.ToInt16(tokens[1].Substring(1))] += clean + "\tequ\t" + write_value.ToString() + "\n";

                        continue;
                    #endregion
                    #endregion

                    #region #rom
                    #region #rom_write_enable
                    // Clears Z80.ROM_Read_Only. Nothing in this method sets it back.
                    case "#rom_write_enable":
                        Z80.ROM_Read_Only = false;
                        continue;
                    #endregion
                    #region #rompage
                    // #rompage takes one operand. "end" leaves ROM paging. "eN" selects Element
                    // ROM page N (0..7, only with the Element model). A plain 0 or 1 selects a
                    // standard ROM page, and 1 only when AsmForModel is 2. Every page selection
                    // resets ORG to -1, so an org must follow.
                    case "#rompage":
                        if (tokens.Length != 2)
                        {
                            AddWarning(i.Line, i.Module, "Syntax error", 1);
                            continue;
                        }
                        tokens[1] = tokens[1].ToLower();
                        if (tokens[1] == "end")
                        {
                            AsmRomPage = -1;
                            AsmWriteEROM = -1; // ElementROM
                            continue;
                        }
                        ElementaRampage = false;
                        if (tokens[1].Left(1) == "e")
                        {
                            int number = DecodeNN(tokens[1].Substring(1), i.Line, i.Module);
                            if (AsmForModel != Pass_E_NoCompiled)
                            {
                                AddWarning(i.Line, i.Module, "This ROM page available only in Element mode", 1);
                                continue;
                            }
                            if (number > 7)
                            {
                                AddWarning(i.Line, i.Module, "Unknown Element ROM page", 1);
                                continue;
                            }
                            AsmWriteEROM = number;
                            ORG = -1;
                            AsmRomPage = -1;
                            // ELEM_ROMinfo is allocated once, with 0x20000 entries, and only in
                            // the writing pass.
                            if ((ELEM_ROMinfo == null) & WriteCode)
                                ELEM_ROMinfo = new RamInfoDef[0x20000];
                        }
                        else
                        {
                            int number = DecodeNN(tokens[1], i.Line, i.Module);
                            if (number == -1 || number > 1)
                            {
                                AddWarning(i.Line, i.Module, "Unknown ROM page", 1);
                                continue;
                            }
                            if (number == 1 && AsmForModel != 2)
                            {
                                AddWarning(i.Line, i.Module, "This ROM page available only in 128K mode", 1);
                                continue;
                            }
                            AsmRomPage = number;
                            ORG = -1;
                            AsmWriteEROM = -1; // ElementROM
                        }
                        continue;
                    #endregion
                    #endregion

                    #region #rampage
                    // #rampage n resets ORG to -1 before checking n against AsmForModel. 2 or 128
                    // allow 0..7, 4 allows 0..1, and anything else allows only 0. A rejected page
                    // leaves ORG at -1 with UseRamPage and AsmRamPage unchanged.
                    case "#rampage":
                        #region variables
                        if (tokens.Length != 2)
                        {
                            AddWarning(i.Line, i.Module, "Syntax error", 1);
                            continue;
                        }
                        int rampage = DecodeNN(tokens[1], i.Line, i.Module);
                        if (rampage == -1)
                        {
                            AddWarning(i.Line, i.Module, "Unknown RAM page", 1);
                            continue;
                        }
                        ORG = -1;
                        #endregion

                        switch (AsmForModel)
                        {
                            case 2:
                            case 128:
                                if (rampage > 7)
                                { AddWarning(i.Line, i.Module, "This RAM page is not available in 128K mode", 1); continue; }
                                break;
                            case 4:
                                if (rampage > 1)
                                { AddWarning(i.Line, i.Module, "This RAM page is not available in Didaktik Gama mode", 1); continue; }
                                break;
                            default:
                                if (rampage > 0)
                                { AddWarning(i.Line, i.Module, "This RAM page is not available in 48K mode", 1); continue; }
                                break;
                        }
                        // Nothing in this method clears UseRamPage. From here on, the breakpoint
                        // code maps addresses from 0xC000 to AsmRamPage.
                        UseRamPage = true;
                        AsmRamPage = rampage;
                        ElementaRampage = false;
                        continue;
                    #endregion
                    #region #divide_rampage
                    // #divide_rampage n accepts pages 0..3 and needs DivIDE.Enable. Its errors and
                    // warnings skip the line without stopping the pass.
                    case "#divide_rampage":
                        if (!DivIDE.Enable)
                        {
                            AddError(i.Line, i.Module, "DivIDE HW disabled");
                            continue;
                        }
                        if (tokens.Length != 2)
                        {
                            AddWarning(i.Line, i.Module, "Syntax error", 1);
                            continue;
                        }
                        int rampageDivIDE = DecodeNN(tokens[1], i.Line, i.Module);
                        if (rampageDivIDE == -1)
                        {
                            AddWarning(i.Line, i.Module, "Unknown RAM page", 1);
                            continue;
                        }
                        if (rampageDivIDE > 3)
                        { AddWarning(i.Line, i.Module, "This DivIDE RAM page is not available in 32K mode", 1); continue; }
                        ORG = -1;

                        AsmDivideRamPage = rampageDivIDE;
                        continue;
                    #endregion
                    #region #mb03_rampage
                    // #mb03_rampage area page: "a0" and "a1" store the page as given, while "p0"
                    // and "p1" add Pass_E_NoCompiled to it. Both areas must stay at or below 2047
                    // afterwards, and MB03_TopMemUse keeps the highest page used.
                    case "#mb03_rampage":
                        if (!MB03.Enable)
                        {
                            AddError(i.Line, i.Module, "MB03 HW disabled");
                            continue;
                        }
                        ElementaRampage = false;
                        #region variables
                        if (tokens.Length != 3)
                        {
                            AddError(i.Line, i.Module, "Syntax error (Example: #mb03_rampage a0 200)");
                            continue;
                        }
                        int rampageMb3 = DecodeNN(tokens[2], i.Line, i.Module);
                        if (rampageMb3 == -1)
                        {
                            AddError(i.Line, i.Module, "Unknown RAM page");
                            continue;
                        }
                        tokens[1] = tokens[1].ToLower();
                        ORG = -1;
                        #endregion
                        bool found = false;
                        if (tokens[1] == "a0")
                        {
                            AsmMB03RamPageArea0 = rampageMb3;
                            found = true;
                        }
                        else if (tokens[1] == "a1")
                        {
                            AsmMB03RamPageArea1 = rampageMb3;
                            found = true;

                        }
                        else if (tokens[1] == "p0")
                        {
                            AsmMB03RamPageArea0 = rampageMb3 + Pass_E_NoCompiled;
                            found = true;
                        }
                        else if (tokens[1] == "p1")
                        {
                            AsmMB03RamPageArea1 = rampageMb3 + Pass_E_NoCompiled;
                            found = true;
                        }
                        // An unknown area only warns. The range check and top-page tracking below
                        // still run with the areas unchanged, and ORG has already been reset.
                        if (!found)
                        {
                            AddWarning(i.Line, i.Module, "Unknown Area (Example: #mb03_rampage a0 200)", 1);
                        }
                        if (AsmMB03RamPageArea0 > 2047 | AsmMB03RamPageArea1 > 2047)
                        {
                            AddError(i.Line, i.Module, "This MB03+ RAM page not available");
                            continue;
                        }
                        if (AsmMB03RamPageArea0 > MB03_TopMemUse) MB03_TopMemUse = AsmMB03RamPageArea0;
                        if (AsmMB03RamPageArea1 > MB03_TopMemUse) MB03_TopMemUse = AsmMB03RamPageArea1;

                        continue;
                    #endregion
                    #region #element_rampage
                    // #element_rampage pN page assigns a page to Element area N (0..7), the 8 KB
                    // window where ORG >> 13 equals N. A trailing "+" on the area ("p0+") turns
                    // BigIncbin on, but a "+" on the page token is refused. Areas starting with
                    // "a" are refused too. Every error here stops the compile.
                    case "#element_rampage":
                        if (ULA.SelectedModel != Pass_E_NoCompiled)
                        {
                            AddError(i.Line, i.Module, "Element disabled");
                            StopCompiler = true;
                            return Pass_error | 1;
                        }
                        ElementaRampage = true;
                        if (tokens.Length < 2)
                        {
                            AddError(i.Line, i.Module, "Syntax error (Example: #element_rampage p3 20)");
                            StopCompiler = true;
                            return Pass_error | 1;
                        }
                        if (tokens.Length > 2 && tokens[2].Right(1) == "+")
                        {
                            AddError(i.Line, i.Module, "Syntax error (Example: #element_rampage p3+ 20)");
                            StopCompiler = true;
                            return Pass_error | 1;
                        }
                        if (tokens[1].Right(1) == "+")
                        {
                            tokens[1] = tokens[1].Left(tokens[1].Length - 1);
                            BigIncbin = true;
                        }
                        else BigIncbin = false;
                        tokens[1] = tokens[1].ToLower();
                        ORG = -1;
                        if (tokens[1].Length > 1)
                            if (tokens[1].Substring(0, 1) == "a")
                            {
                                AddError(i.Line, i.Module, "Only Protected Memory are available. Use \"p\" signature.");
                                StopCompiler = true;
                                return Pass_error | 1;
                            }
                        int elemRampage;
                        // Without a page token the area gets -1, which marks its window unpaged
                        // again, and ElementaRampage is cleared.
                        if (tokens.Length < 3)
                        {
                            elemRampage = -1;
                            ElementaRampage = false;
                        }
                        else
                        {
                            elemRampage = DecodeNN(tokens[2], i.Line, i.Module);
                            if (elemRampage == -1)
                            {
                                AddError(i.Line, i.Module, "Unknown RAM page");
                                StopCompiler = true;
                                return Pass_error | 1;
                            }
                        }
                        if (tokens[1].Length > 1)
                            if (tokens[1].Substring(0, 1) == "p")
                            {
                                // The digits after "p" go through DecodeNN. A result outside 0..7
                                // has no slot in AsmElemRampageArea.
                                int num = DecodeNN(tokens[1].Substring(1), i.Line, i.Module);
                                if (num < 0 | num > 0x7)
                                {
                                    AddError(i.Line, i.Module, "Unknown Area (" + tokens[1] + ")");
                                    StopCompiler = true;
                                    return Pass_error | 1;
                                }
                                AsmElemRampageArea[num] = elemRampage;
                            }
                        // Page limits: with Element.Mem16MB set, pages must be below 0x980.
                        // Otherwise, when bit 0 of eZXI port 0x38 is clear, pages must be below
                        // Pass_E_NoCompiled, and when it is set, below 0x180. ELEM_TopMemUse keeps
                        // the highest page seen.
                        if (Element.Mem16MB)
                        {
                            if (elemRampage >= 0x980)
                            {
                                AddError(i.Line, i.Module, "This Element RCX RAM page " + elemRampage.ToString() + " not available");
                                StopCompiler = true;
                                return Pass_error | 1;
                            }
                        }
                        else
                        {
                            if ((Element.eZXI_Ports[0x38] & 1) == 0)
                            {
                                if (elemRampage >= Pass_E_NoCompiled)
                                {
                                    AddError(i.Line, i.Module, "This Element RAM page " + elemRampage.ToString() + " not available. Is 4MB memory extension allowed in Element Setup?");
                                    StopCompiler = true;
                                    return Pass_error | 1;
                                }
                            }
                            else
                            {
                                if (elemRampage >= 0x180)
                                {
                                    AddError(i.Line, i.Module, "This Element RAM page " + elemRampage.ToString() + " not available.");
                                    StopCompiler = true;
                                    return Pass_error | 1;
                                }
                            }
                        }
                        if (elemRampage > ELEM_TopMemUse) ELEM_TopMemUse = elemRampage;

                        continue;
                    #endregion
                    #region ent
                    // ent counts only in the writing pass, and with no operand it takes "$", the
                    // current address. It replaces ENT only while ENT is outside 0..65535, which
                    // holds after the automatic value from the first org. A second ent warns and
                    // keeps the first value.
                    case "ent":
                        if (!WriteCode) continue;
                        int entvalue = -1;
                        if (tokens.Length == 1) entvalue = DecodeNN("$", i.Line, i.Module);
                        if (tokens.Length == 2) entvalue = DecodeNN(tokens[1], i.Line, i.Module);
                        if (entvalue == -1)
                        {
                            LabelNotDefined(i.Line, i.Module, tokens[1]);
                            return Pass_error | 1;
                        }
                        if (ENT < 0 || ENT > 65535)
                            ENT = entvalue;
                        else
                        {
                            AddWarning(i.Line, i.Module, "ENT is already defined", 1);
                        }
                        continue;
                    #endregion

                    // #model sets AsmForModel, which #rompage and #rampage check. "48" or "48k"
                    // give 1, "128" or "128k" give 2, "dg" gives 4, and "element" gives
                    // Pass_E_NoCompiled. Anything else, or a missing operand, only warns and
                    // leaves the model as it was.
                    case "#model":
                        string strmodel = "";
                        if (tokens.Length == 2) strmodel = tokens[1].ToLower();
                        int p = -1;
                        switch (strmodel)
                        {
                            case "48":
                            case "48k":
                                p = 1;
                                break;
                            case "128":
                            case "128k":
                                p = 2;
                                break;
                            case "dg":
                                p = 4;
                                break;
                            case "element":
                                p = Pass_E_NoCompiled;
                                break;
                        }
                        if (p == -1)
                        {
                            AddWarning(i.Line, i.Module, "Unknown model", 1);
                            continue;
                        }
                        AsmForModel = p;
                        continue;

                    #region datas
                    // defb operands come from the comment-stripped line text after the mnemonic.
                    // For "  db 1,2" the mnemonic is found at index 2, so reading starts at 2 + 2
                    // + 1 = 5, giving "1,2". Each round of the loop consumes one item up to the
                    // next comma.
                    case "defb":
                    case "db":
                        if (tokens.Length < 2)
                        {
                            AddError(i.Line, i.Module, "DEFB data missing");
                            return Pass_error | 1;
                        }


                        IsLineText = LineDecoment(i.Text);
                        int Labelf = IsLineText.ToLower().IndexOf(tokens[0].ToLower()) + tokens[0].Length + 1;
                        if (Labelf <= IsLineText.Length) IsLineText = IsLineText.Substring(Labelf);
                        while (IsLineText != "")
                        {
                            #region Functions for while defb $65
                            string dt = "";

                            while (IsLineText.Length > 0 && IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1);
                            // A leading comma means an empty item before it, which is a syntax
                            // error.
                            if (IsLineText.Length > 1)
                                if (IsLineText.Substring(0, 1) == ",")
                                {
                                    AddError(i.Line, i.Module, "DEFB syntax error (0x0016)");
                                    return Pass_error | 1;
                                }

                            // A quoted string is converted by GetZXAscii and written with record
                            // tag 131, one byte per converted character. An empty "" is rejected.
                            // For db "AB",5 the bytes for A and B are written, then the remaining
                            // ",5" is trimmed to "5" for the next round.
                            if (IsLineText.Substring(0, 1) == "\"") // retezec
                            {
                                int follow = IsLineText.IndexOf("\"", 1);
                                if (follow == -1)
                                {
                                    AddError(i.Line, i.Module, "DEFB syntax error (0x0016)");
                                    return Pass_error | 1;
                                }

                                dt = IsLineText.Substring(1, follow - 1);

                                IsLineText = IsLineText.Substring(follow + 1);


                                if (dt == "")
                                {
                                    AddError(i.Line, i.Module, "DEFB Empty Text (0x0017)");
                                    return Pass_error | 1;
                                }

                                byte[] znaky = GetZXAscii(dt);
                                for (int j = 0; j < znaky.Length; j++)
                                {
                                    byte value = znaky[j];
                                    AsmWriteByte(ORG, value, i.Line, i.Module, 131);
                                    if (StopCompiler) return Pass_error | 1;
                                    ORG = (ORG + 1) & 0xffff;
                                }
                                if (IsLineText.Length > 0)
                                {
                                    while (IsLineText.Length > 0)
                                        if (IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1); else break;
                                    // After a string, leading spaces, one comma, then spaces and
                                    // tabs are skipped, so the next item starts at its first
                                    // character.
                                    if (IsLineText.Substring(0, 1) == ",") IsLineText = IsLineText.Substring(1);
                                    while (IsLineText.Left(1) == " " | IsLineText.Left(1) == @"	") IsLineText = IsLineText.Substring(1);
                                }
                                continue;


                            }

                            // klasicky mod .def db123
                            if (IsLineText.Length > 0)
                                if (IsLineText.Substring(IsLineText.Length - 1) == ",")
                                {
                                    AddError(i.Line, i.Module, "DEFB syntax error (0x0015)");
                                    return Pass_error | 1;
                                }
                            if (IsLineText.Length > 0)
                                if (IsLineText.Substring(0, 1) == ",")
                                    IsLineText = IsLineText.Substring(1);
                            // A plain item ends at the next comma or at the end of the text. A
                            // remaining text ending in a comma is rejected first, so "1,2," fails
                            // rather than yielding an empty item.
                            int zapinac = IsLineText.IndexOf(",");
                            if (zapinac == -1) zapinac = IsLineText.Length;
                            dt = IsLineText.Substring(0, zapinac);

                            IsLineText = IsLineText.Substring(zapinac);

                            // A quote inside a plain item means a string was not started cleanly,
                            // and it is rejected.
                            if (dt.IndexOf("\"") != -1)
                            {
                                AddError(i.Line, i.Module, "DEFB bad syntax (0x0017)");
                                return Pass_error | 1;
                            }

                            // "$year", "$month", "$day", "$hour" and "$minute" write their decimal
                            // digits as text, with the year counted from 2000. The "#" forms write
                            // the same number as a single byte. Anything else goes through
                            // DecodeNN.
                            string diferend = "";
                            switch (dt)
                            {
                                case "$year":
                                    diferend = (DateTime.Now.Year - 2000).ToString();
                                    break;
                                case "$month":
                                    diferend = DateTime.Now.Month.ToString();
                                    break;
                                case "$day":
                                    diferend = DateTime.Now.Day.ToString();
                                    break;
                                case "#year":
                                    zapinac = DateTime.Now.Year - 2000;
                                    break;
                                case "#month":
                                    zapinac = DateTime.Now.Month;
                                    break;
                                case "#day":
                                    zapinac = DateTime.Now.Day;
                                    break;
                                case "$hour":
                                    diferend = DateTime.Now.Hour.ToString();
                                    break;
                                case "$minute":
                                    diferend = DateTime.Now.Minute.ToString();
                                    break;
                                case "#hour":
                                    zapinac = DateTime.Now.Hour;
                                    break;
                                case "#minute":
                                    zapinac = DateTime.Now.Minute;
                                    break;
                                default:
                                    zapinac = DecodeNN(dt, i.Line, i.Module);
                                    break;
                            }
                            // Negative values down to -256 are shifted by Pass_E_LabelNotDefined
                            // before the byte cast. In the sizing pass the range checks are
                            // skipped, so undefined or oversized values still produce one byte and
                            // ORG advances by exactly one per item in both passes.
                            if (diferend == "") // normalni number
                            {
                                LabelByUsed = dt;
                                if (zapinac < 0 & zapinac != ERR_BezHodnoty)
                                {
                                    if ((zapinac < -256) & WriteCode)
                                    {
                                        AddError(i.Line, i.Module, "DEFB signed number out of range");
                                        return Pass_error | 1;
                                    }
                                    zapinac += Pass_E_LabelNotDefined;
                                }
                                if (zapinac > 255 & WriteCode)
                                {
                                    AddError(i.Line, i.Module, "DEFB big number");
                                    return Pass_error | 1;
                                }
                                if (zapinac == ERR_BezHodnoty) LabelNotDefined(i.Line, i.Module, dt);
                                AsmWriteByte(ORG, (byte)zapinac, i.Line, i.Module, Pass_E_NoCompiled);
                                if (StopCompiler) return Pass_error | 1;
                                ORG = (ORG + 1) & 0xffff;
                            }
                            else
                            {
                                byte[] znaky = GetZXAscii(diferend);
                                for (int j = 0; j < znaky.Length; j++)
                                {
                                    byte value = znaky[j];
                                    AsmWriteByte(ORG, value, i.Line, i.Module, 131);
                                    if (StopCompiler) return Pass_error | 1;
                                    ORG = (ORG + 1) & 0xffff;
                                }
                            }
                            if (IsLineText.Length > 0)
                            {
                                while (IsLineText.Length > 0)
                                    if (IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1); else break;
                                if (IsLineText.Substring(0, 1) == ",") IsLineText = IsLineText.Substring(1);
                                while (IsLineText.Left(1) == " " | IsLineText.Left(1) == @"	") IsLineText = IsLineText.Substring(1);
                            }
                            #endregion
                        }
                        if (StopCompiler) return Pass_error | 1;
                        break;
                    #region defm
                    // defm parses like defb, but every string byte must be 0x7F or below. The last
                    // character of each quoted string is written OR-ed with Pass_E_NoCompiled,
                    // while the others are written as they are.
                    case "defm":
                    case "dm":
                        if (tokens.Length < 2)
                        {
                            AddError(i.Line, i.Module, "Error: DEFM data missing");
                            return Pass_error | 1;
                        }
                        IsLineText = LineDecoment(i.Text);
                        int idefm = IsLineText.ToLower().IndexOf(tokens[0].ToLower()) + tokens[0].Length + 1;
                        if (idefm <= IsLineText.Length) IsLineText = IsLineText.Substring(idefm);
                        while (IsLineText != "")
                        {
                            #region Functions for while defm
                            string dt = "";

                            while (IsLineText.Length > 0 && IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1);

                            if (IsLineText.Length > 1)
                                if (IsLineText.Substring(0, 1) == ",")
                                {
                                    AddError(i.Line, i.Module, "Error: DEFM syntax error (0x0036)");
                                    return Pass_error | 1;
                                }

                            #region text v ""
                            if (IsLineText.Substring(0, 1) == "\"") // retezec
                            {
                                int fGuwote = IsLineText.IndexOf("\"", 1);
                                if (fGuwote == -1)
                                {
                                    AddError(i.Line, i.Module, "DEFM syntax error (0x0036)");
                                    return Pass_error | 1;
                                }

                                dt = IsLineText.Substring(1, fGuwote - 1);

                                IsLineText = IsLineText.Substring(fGuwote + 1);


                                if (dt == "")
                                {
                                    AddError(i.Line, i.Module, "DEFM Empty Text (0x0017)");
                                    return Pass_error | 1;
                                }

                                byte[] znaky = GetZXAscii(dt);

                                int pocitadlo = 0;
                                foreach (byte value in znaky)
                                {
                                    if (value > 0x7F)
                                    {
                                        AddError(i.Line, i.Module, "DEFM character code not allowed (0x0039)");
                                        return Pass_error | 1;
                                    }
                                    pocitadlo++;
                                    // The last character is found by counting bytes against
                                    // dt.Length, the length of the quoted text.
                                    if (pocitadlo == dt.Length)
                                    {
                                        AsmWriteByte(ORG, (byte)(value | Pass_E_NoCompiled), i.Line, i.Module, 131);
                                        if (StopCompiler) return Pass_error | 1;
                                        ORG = (ORG + 1) & 0xffff;
                                    }
                                    else
                                    {
                                        AsmWriteByte(ORG, value, i.Line, i.Module, 131);
                                        if (StopCompiler) return Pass_error | 1;
                                        ORG = (ORG + 1) & 0xffff;
                                    }
                                }
                                if (IsLineText.Length > 0)
                                {
                                    while (IsLineText.Length > 0)
                                        if (IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1); else break;
                                    if (IsLineText.Substring(0, 1) == ",") IsLineText = IsLineText.Substring(1);
                                    while (IsLineText.Left(1) == " " | IsLineText.Left(1) == @"	") IsLineText = IsLineText.Substring(1);
                                }
                            }
                            #endregion
                            else  // klasicky mod .def db123
                            {
                                if (IsLineText.Length > 0)
                                    if (IsLineText.Substring(IsLineText.Length - 1) == ",")
                                    {
                                        AddError(i.Line, i.Module, "DEFM syntax error (0x0035)");
                                        return Pass_error | 1;
                                    }
                                if (IsLineText.Length > 0)
                                    if (IsLineText.Substring(0, 1) == ",")
                                        IsLineText = IsLineText.Substring(1);
                                int zapinac = IsLineText.IndexOf(",");
                                if (zapinac == -1) zapinac = IsLineText.Length;
                                dt = IsLineText.Substring(0, zapinac);

                                IsLineText = IsLineText.Substring(zapinac);

                                if (dt.IndexOf("\"") != -1)
                                {
                                    AddError(i.Line, i.Module, "DEFM bad syntax");
                                    return Pass_error | 1;
                                }

                                // Unlike defb, defm's "$year" and "#year" use the full year,
                                // without subtracting 2000.
                                string diferend = "";
                                switch (dt)
                                {
                                    case "$year":
                                        diferend = DateTime.Now.Year.ToString();
                                        break;
                                    case "$month":
                                        diferend = DateTime.Now.Month.ToString();
                                        break;
                                    case "$day":
                                        diferend = DateTime.Now.Day.ToString();
                                        break;
                                    case "#year":
                                        zapinac = DateTime.Now.Year;
                                        break;
                                    case "#month":
                                        zapinac = DateTime.Now.Month;
                                        break;
                                    case "#day":
                                        zapinac = DateTime.Now.Day;
                                        break;
                                    case "$hour":
                                        diferend = DateTime.Now.Hour.ToString();
                                        break;
                                    case "$minute":
                                        diferend = DateTime.Now.Minute.ToString();
                                        break;
                                    case "#hour":
                                        zapinac = DateTime.Now.Hour;
                                        break;
                                    case "#minute":
                                        zapinac = DateTime.Now.Minute;
                                        break;
                                    default:
                                        zapinac = DecodeNN(dt, i.Line, i.Module);
                                        break;
                                }
                                // Numeric items above 255 are rejected in both passes here,
                                // whereas defb checks only in the writing pass.
                                if (diferend == "") // normalni number
                                {
                                    LabelByUsed = dt;
                                    if (zapinac > 255)
                                    {
                                        AddError(i.Line, i.Module, "DEFM big number");
                                        return Pass_error | 1;
                                    }
                                    if (zapinac < 0)
                                    {
                                        if ((zapinac < -256) & WriteCode)
                                        {
                                            AddError(i.Line, i.Module, "DEFB number out of range");
                                            return Pass_error | 1;
                                        }
                                        zapinac += Pass_E_LabelNotDefined;
                                    }
                                    AsmWriteByte(ORG, (byte)zapinac, i.Line, i.Module, Pass_E_NoCompiled);
                                    if (StopCompiler) return Pass_error | 1;
                                    ORG = (ORG + 1) & 0xffff;
                                }
                                else
                                {
                                    byte[] znaky = GetZXAscii(diferend);
                                    foreach (byte value in znaky)
                                    {
                                        AsmWriteByte(ORG, value, i.Line, i.Module, 131);
                                        if (StopCompiler) return Pass_error | 1;
                                        ORG = (ORG + 1) & 0xffff;
                                    }
                                }
                                if (IsLineText.Length > 0)
                                {
                                    while (IsLineText.Length > 0)
                                        if (IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1); else break;
                                    if (IsLineText.Substring(0, 1) == ",") IsLineText = IsLineText.Substring(1);
                                    while (IsLineText.Left(1) == " " | IsLineText.Left(1) == @"	") IsLineText = IsLineText.Substring(1);
                                }
                            }
                            #endregion
                        }
                        if (StopCompiler) return Pass_error | 1;
                        break;
                    #endregion

                    #region defw
                    // defw writes 16-bit little-endian words tagged 129 and 130: 0x1234 becomes
                    // 0x34 then 0x12. A quoted string gives one word per character, the character
                    // byte followed by a zero byte.
                    case "defw":
                    case "dw":
                        if (tokens.Length < 2)
                        {
                            AddError(i.Line, i.Module, "DEFW data missing");
                            return Pass_error | 1;
                        }
                        IsLineText = LineDecoment(i.Text);
                        int Labelff = IsLineText.ToLower().IndexOf(tokens[0].ToLower()) + tokens[0].Length + 1;
                        if (Labelff <= IsLineText.Length)
                            IsLineText = IsLineText.Substring(Labelff);
                        while (IsLineText != "")
                        {
                            #region Functions for while defw
                            string txtretezce = "";

                            while (IsLineText.Length > 0)
                                if (IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1); else break;
                            if (IsLineText.Length > 1)
                                if (IsLineText.Substring(0, 1) == ",")
                                {
                                    AddError(i.Line, i.Module, "DEFW syntax error (0x0016)");
                                    return Pass_error | 1;
                                }
                            if (IsLineText.Substring(0, 1) == "\"") // retezec
                            {
                                int zavorka = IsLineText.IndexOf("\"", 1);
                                if (zavorka == -1)
                                {
                                    AddError(i.Line, i.Module, "DEFW bad syntax (0x0016)");
                                    return Pass_error | 1;
                                }

                                txtretezce = IsLineText.Substring(1, zavorka - 1);

                                IsLineText = IsLineText.Substring(zavorka + 1);

                                if (txtretezce == "")
                                {
                                    AddError(i.Line, i.Module, "DEFW Empty Text (0x0017)");
                                    return Pass_error | 1;
                                }

                                byte[] znaky = GetZXAscii(txtretezce);
                                foreach (byte value in znaky)
                                {
                                    AsmWriteByte(ORG, value, i.Line, i.Module, 131);
                                    if (StopCompiler) return Pass_error | 1;
                                    ORG = (ORG + 1) & 0xffff;
                                    AsmWriteByte(ORG, 0, i.Line, i.Module, Pass_E_NoCompiled);
                                    if (StopCompiler) return Pass_error | 1;
                                    ORG = (ORG + 1) & 0xffff;
                                }
                                if (IsLineText.Length > 0)
                                {
                                    while (IsLineText.Length > 0)
                                        if (IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1); else break;
                                    if (IsLineText.Substring(0, 1) == ",") IsLineText = IsLineText.Substring(1);
                                    while (IsLineText.Left(1) == " " | IsLineText.Left(1) == @"	") IsLineText = IsLineText.Substring(1);
                                }
                            }
                            else
                            {
                                // klasicky mod .def db123

                                if (IsLineText.Length > 0)
                                    if (IsLineText.Substring(IsLineText.Length - 1) == ",")
                                    {
                                        AddError(i.Line, i.Module, "Error: DEFW bad syntax (0x0025)");
                                        return Pass_error | 1;
                                    }
                                if (IsLineText.Length > 0)
                                    if (IsLineText.Substring(0, 1) == ",")
                                        IsLineText = IsLineText.Substring(1);
                                int zabaleni = IsLineText.IndexOf(",");
                                if (zabaleni == -1) zabaleni = IsLineText.Length;

                                txtretezce = IsLineText.Substring(0, zabaleni);

                                IsLineText = IsLineText.Substring(zabaleni);
                                // LabelByUsed is set to the item text after DecodeNN has run on
                                // it, and it is still set when the item's bytes are written.
                                zabaleni = DecodeNN(txtretezce, i.Line, i.Module);
                                LabelByUsed = txtretezce;
                                if (zabaleni > 65535 & WriteCode)
                                {
                                    AddError(i.Line, i.Module, "Error: DEFW number too big");
                                    return Pass_error | 1;
                                }
                                // Negative values down to -65536 get 65536 added: -1 becomes 65535
                                // and writes 0xFF, 0xFF. Both range errors are raised only in the
                                // writing pass.
                                if (zabaleni < 0)
                                {
                                    if ((zabaleni < -65536) & WriteCode)
                                    {
                                        AddError(i.Line, i.Module, "DEFW signed number out of range");
                                        return Pass_error | 1;
                                    }
                                    zabaleni += 65536;
                                }
                                AsmWriteByte(ORG, (byte)(zabaleni & 0xff), i.Line, i.Module, 129);
                                if (StopCompiler) return Pass_error | 1;
                                ORG = (ORG + 1) & 0xffff;
                                AsmWriteByte(ORG, (byte)(zabaleni >> 8), i.Line, i.Module, 130);
                                if (StopCompiler) return Pass_error | 1;
                                ORG = (ORG + 1) & 0xffff;
                                if (IsLineText.Length > 0)
                                {
                                    while (IsLineText.Length > 0)
                                        if (IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1); else break;
                                    if (IsLineText.Substring(0, 1) == ",") IsLineText = IsLineText.Substring(1);
                                    while (IsLineText.Left(1) == " " | IsLineText.Left(1) == @"	") IsLineText = IsLineText.Substring(1);
                                }
                            }
                            #endregion
                        }

                        if (StopCompiler) return Pass_error | 1;
                        break;
                    #endregion
                    #endregion

                    #region defs ds hfill fill align
                    #region defs ds
                    // defs/ds count[,value]: with a value, count bytes of that value are written.
                    // Without one, ORG simply moves on, and the writing pass adds to
                    // AssembledBytes without writing anything. "ds 10" moves ORG by 10. Exactly
                    // three tokens, or more than four, is a syntax error.
                    case "defs":
                    case "ds":
                        int cyklus = -1;
                        int s = -1;
                        if (tokens.Length > 1) s = DecodeNN(tokens[1], i.Line, i.Module);
                        if (tokens.Length == 4)
                            if (tokens[2] == ",")
                            {
                                cyklus = DecodeNN(tokens[3], i.Line, i.Module);
                                LabelByUsed = tokens[3];
                            }
                        if (tokens.Length == 3 || tokens.Length > 4)
                        {
                            AddError(i.Line, i.Module, "Error: DEFS syntax error");
                            return Pass_error | 1;
                        }
                        // The undefined-value and fill-range checks run only in the writing pass.
                        if (WriteCode)
                        {
                            if (s == ERR_BezHodnoty)
                            {
                                LabelNotDefined(i.Line, i.Module, tokens[1]);
                                return Pass_error | 1;
                            }
                            if (cyklus == ERR_BezHodnoty)
                            {
                                LabelNotDefined(i.Line, i.Module, tokens[3]);
                                return Pass_error | 1;
                            }
                            if (cyklus > 255)
                            {
                                AddError(i.Line, i.Module, "Error: DEFS value error");
                                return Pass_error | 1;
                            }
                        }
                        // One step per byte keeps the 64 KB wrap identical whether or not a fill
                        // value is written.
                        while (s > 0)
                        {
                            if (cyklus >= 0)
                                AsmWriteByte(ORG, (byte)cyklus, i.Line, i.Module, Pass_E_NoCompiled);
                            else
                            if (WriteCode) AssembledBytes++;
                            if (StopCompiler) return Pass_error | 1;
                            ORG = (ORG + 1) & 0xffff;
                            s--;
                        }
                        continue;
                    #endregion
                    #region hfill
                    // hfill [value] pads with value up to the next 256-byte boundary. From ORG
                    // 0x80F3 it writes 13 bytes and stops at 0x8100. At an already aligned ORG
                    // nothing is written. The fill value defaults to 0.
                    case "hfill":
                        cyklus = 0;
                        if (tokens.Length == 2) cyklus = DecodeNN(tokens[1], i.Line, i.Module);
                        if (cyklus == ERR_BezHodnoty)
                        {
                            LabelNotDefined(i.Line, i.Module, tokens[1]);
                            return Pass_error | 1;
                        }
                        if (tokens.Length > 2)
                        {
                            AddError(i.Line, i.Module, "HFILL syntax error");
                            return Pass_error | 1;
                        }
                        if (cyklus > 255)
                        {
                            AddError(i.Line, i.Module, "HFILL value too big");
                            return Pass_error | 1;
                        }
                        while ((ORG & 255) != 0)
                        {
                            AsmWriteByte(ORG, (byte)cyklus, i.Line, i.Module, Pass_E_NoCompiled);
                            if (StopCompiler) return Pass_error | 1;
                            ORG = (ORG + 1) & 0xffff;
                        }
                        continue;
                    #endregion
                    #region fill
                    // fill addr[,value] writes until ORG reaches addr. From ORG 0x8000, "fill
                    // 0x8010,0" writes 16 zero bytes. An addr below ORG only warns; the count is
                    // then negative after the subtraction, so nothing is written.
                    case "fill":
                        cyklus = 0;
                        s = -1;
                        if (tokens.Length == 3 || tokens.Length > 4)
                        {
                            AddError(i.Line, i.Module, "Error: FILL syntax error");
                            return Pass_error | 1;
                        }
                        if (tokens.Length > 1) s = DecodeNN(tokens[1], i.Line, i.Module);
                        if (s == ERR_BezHodnoty && WriteCode)
                        {
                            LabelNotDefined(i.Line, i.Module, tokens[1]);
                            return Pass_error | 1;
                        }

                        if (s < ORG)
                            AddWarning(i.Line, i.Module, "Warning: FILL address not reached (currently " + ORG.ToString() + ", exceeded by " + (ORG - s).ToString() + ")", 1);

                        if (s > 65535)
                        {
                            AddError(i.Line, i.Module, "Error: FILL address too big");
                            return Pass_error | 1;
                        }
                        s -= ORG;
                        if (tokens.Length == 4)
                            if (tokens[2] == ",")
                            {
                                cyklus = DecodeNN(tokens[3], i.Line, i.Module);
                                LabelByUsed = tokens[3];
                            }
                        if (cyklus == ERR_BezHodnoty) LabelNotDefined(i.Line, i.Module, tokens[3]);
                        if (cyklus > 255)
                        {
                            AddError(i.Line, i.Module, "Error: FILL value too big");
                            return Pass_error | 1;
                        }
                        while (s > 0)
                        {
                            AsmWriteByte(ORG, (byte)cyklus, i.Line, i.Module, Pass_E_NoCompiled);
                            if (StopCompiler) return Pass_error | 1;
                            ORG = (ORG + 1) & 0xffff;
                            s--;
                        }
                        continue;
                    #endregion
                    #region defg
                    // defg writes words high byte first. For 0x1234, ORG gets 0x12 and ORG + 1
                    // gets 0x34. The code steps to ORG + 1 for the low byte, back to ORG for the
                    // high byte, then forward two.
                    case "defg":
                    case "dg":
                        if (tokens.Length < 2)
                        {
                            AddError(i.Line, i.Module, "DEFG data missing");
                            return Pass_error | 1;
                        }
                        IsLineText = LineDecoment(i.Text);
                        int Labelfff = IsLineText.ToLower().IndexOf(tokens[0].ToLower()) + tokens[0].Length + 1;
                        if (Labelfff <= IsLineText.Length)
                            IsLineText = IsLineText.Substring(Labelfff);
                        while (IsLineText != "")
                        {
                            #region Functions for while defg
                            while (IsLineText.Length > 0)
                                if (IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1); else break;
                            if (IsLineText.Length > 1)
                                if (IsLineText.Substring(0, 1) == ",")
                                {
                                    AddError(i.Line, i.Module, "DEFG syntax error (0x0016)");
                                    return Pass_error | 1;
                                }
                            if (IsLineText.Substring(0, 1) == "\"") // retezec
                            {
                                int apostrof = IsLineText.IndexOf("\"", 1);
                                if (apostrof == -1)
                                {
                                    AddError(i.Line, i.Module, "DEFG bad syntax (0x0016)");
                                    return Pass_error | 1;
                                }
                                // Quoted text gives one word per character: a zero high byte at
                                // ORG and the character code at ORG + 1. The character is cast
                                // directly, without GetZXAscii.
                                string[] text = new string[1];
                                text[0] = IsLineText.Substring(1, apostrof - 1);
                                IsLineText = IsLineText.Substring(apostrof + 1);

                                foreach (char znak in text[0])
                                {
                                    ORG = (ORG + 1) & 0xffff;
                                    AsmWriteByte(ORG, (byte)znak, i.Line, i.Module, 131);
                                    if (StopCompiler) return Pass_error | 1;
                                    ORG = (ORG - 1) & 0xffff;
                                    AsmWriteByte(ORG, 0, i.Line, i.Module, Pass_E_NoCompiled);
                                    if (StopCompiler) return Pass_error | 1;
                                    ORG = (ORG + 2) & 0xffff;
                                }
                                if (IsLineText.Length > 0)
                                {
                                    while (IsLineText.Length > 0)
                                        if (IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1); else break;
                                    if (IsLineText.Substring(0, 1) == ",") IsLineText = IsLineText.Substring(1);
                                    while (IsLineText.Left(1) == " " | IsLineText.Left(1) == @"	") IsLineText = IsLineText.Substring(1);
                                }

                            }


                            else // klasicky mod .def db123
                            {
                                if (IsLineText.Length > 0)
                                    if (IsLineText.Substring(IsLineText.Length - 1) == ",")
                                    {
                                        AddError(i.Line, i.Module, "Error: DEFG bad syntax (0x0025)");
                                        return Pass_error | 1;
                                    }
                                if (IsLineText.Length > 0)
                                    if (IsLineText.Substring(0, 1) == ",")
                                        IsLineText = IsLineText.Substring(1);
                                int zabaleni = IsLineText.IndexOf(",");
                                if (zabaleni == -1) zabaleni = IsLineText.Length;

                                string eel = IsLineText.Substring(0, zabaleni);

                                IsLineText = IsLineText.Substring(zabaleni);

                                zabaleni = DecodeNN(eel, i.Line, i.Module);
                                LabelByUsed = eel;
                                if (zabaleni > 65535 & WriteCode)
                                {
                                    AddError(i.Line, i.Module, "Error: DEFG number too big");
                                    return Pass_error | 1;
                                }
                                // A negative result is reported as undefined and replaced by 0, so
                                // the word is still written and ORG still moves by two.
                                if (zabaleni < 0)
                                {
                                    LabelNotDefined(i.Line, i.Module, eel);
                                    zabaleni = 0;
                                }
                                ORG = (ORG + 1) & 0xffff;
                                AsmWriteByte(ORG, (byte)(zabaleni & 0xff), i.Line, i.Module, Pass_E_NoCompiled);
                                if (StopCompiler) return Pass_error | 1;
                                ORG = (ORG - 1) & 0xffff;
                                AsmWriteByte(ORG, (byte)(zabaleni >> 8), i.Line, i.Module, Pass_E_NoCompiled);
                                if (StopCompiler) return Pass_error | 1;
                                ORG = (ORG + 2) & 0xffff;

                                if (IsLineText.Length > 0)
                                {
                                    while (IsLineText.Length > 0)
                                        if (IsLineText.Left(1) == " ") IsLineText = IsLineText.Substring(1); else break;
                                    if (IsLineText.Substring(0, 1) == ",") IsLineText = IsLineText.Substring(1);
                                    while (IsLineText.Left(1) == " " | IsLineText.Left(1) == @"	") IsLineText = IsLineText.Substring(1);
                                }
                            }
                            #endregion
                        }
                        if (StopCompiler) return Pass_error;
                        break;
                    #endregion
                    #region align
                    // align n[,value]: ORG & (65535 ^ (n - 1)) clears the low bits when n is a
                    // power of two, and n is added if that lands below ORG. ORG 0x8005 with align
                    // 16 gives 0x8000, then 0x8010, so 11 bytes are written. An already aligned
                    // ORG stays unchanged.
                    case "align":
                        cyklus = 0;
                        int aling = -1;
                        if (tokens.Length == 3 || tokens.Length > 4)
                        {
                            AddError(i.Line, i.Module, "Error: ALIGN syntax error");
                            return Pass_error | 1;
                        }
                        s = DecodeNN(tokens[1], i.Line, i.Module);
                        if (s == ERR_BezHodnoty)
                        {
                            // In the sizing pass an undefined alignment only skips the line. In
                            // the writing pass it ends the pass.
                            if (!WriteCode) continue;
                            LabelNotDefined(i.Line, i.Module, tokens[1]);
                            return Pass_error | 1;
                        }
                        aling = ORG & (65535 ^ (s - 1));
                        if (aling < ORG) aling += s;
                        // Near the top, ORG 0xFFF5 with align 16 gives 0x10000, which is masked to
                        // 0. The target is then below ORG, so a warning is given and the loop
                        // below pads nothing.
                        aling &= 0xffff;
                        if (aling < ORG) AddWarning(i.Line, i.Module, "Warning: ALIGN adress not reached (currently " + ORG.ToString() + ")", 1);


                        if (tokens.Length == 4)
                            if (tokens[2] == ",")
                            {
                                cyklus = DecodeNN(tokens[3], i.Line, i.Module);
                                LabelByUsed = tokens[3];
                            }
                        if (cyklus == ERR_BezHodnoty) LabelNotDefined(i.Line, i.Module, tokens[3]);
                        if (cyklus > 255)
                        {
                            AddError(i.Line, i.Module, "Error: ALIGN fill value too big");
                            return Pass_error | 1;
                        }
                        while (ORG < aling)
                        {
                            AsmWriteByte(ORG, (byte)cyklus, i.Line, i.Module, Pass_E_NoCompiled);
                            if (StopCompiler) return Pass_error | 1;
                            ORG = (ORG + 1) & 0xffff;
                        }
                        continue;
                    #endregion
                    #endregion

                    default:
                        #region default:
                        // Anything that is not a directive is treated as a Z80 instruction. For ex
                        // af,..., a fourth token starting with "af" is cut to plain "af" before
                        // identification.
                        string instrText = tokens[0].ToLower();
                        if (instrText == "ex" && tokens[1].ToLower() == "af" && tokens[3].Length > 1 && tokens[3].Left(2).ToLower() == "af")
                            tokens[3] = "af";

                        // identifikace_vyrazu must recognize the line. Failure records bit 1 and
                        // moves on to the next line without stopping the pass.
                        if (!identifikace_vyrazu(i.Line, i.Module))
                        {
                            AddError(i.Line, i.Module, "unknown instruction (" + i.Text.Replace("\t", " ") + ")");
                            Pass_error |= 1;
                            continue;
                        }
                        #region výpočet návěstí
                        // For call, jp, jr and djnz, a non-empty LabelByUsed is counted as a jump
                        // reference by CountJumpRef. These counters were cleared at the start of
                        // the pass.
                        if (LabelByUsed != "")
                        {
                            if (instrText == "call" || instrText == "jp" || instrText == "jr" || instrText == "djnz")
                                CountJumpRef(LabelByUsed);
                        }
                        #endregion
                        // Some templates carry their number inside the opcode rather than as an
                        // operand. IM takes IsTrueInstr as it is. RST, SET, RES and BIT have "nn"
                        // replaced by the decoded number, so a "BIT nn," template with bit 4
                        // becomes "BIT 4,". NN = ERR_Ignoruj then marks that no separate operand
                        // remains.
                        if (IsInstr == "IM nn" & tokens.Length == 2)
                        {
                            IsInstr = IsTrueInstr;
                            NN = ERR_Ignoruj;
                        }
                        if (IsInstr == "RST nn" & tokens.Length == 2)
                        {
                            IsInstr = IsInstr.Replace("nn", DecodeNN(tokens[1], i.Line, i.Module).ToString());
                            NN = ERR_Ignoruj;
                        }

                        // bit 4,(ix+5),d; res 2,(ix+5),b; set 1,(ix-5),c;
                        if (IsInstr.Length > 6 && IsInstr.Substring(0, 7) == "SET nn,")
                        {
                            IsInstr = IsInstr.Replace("nn", DecodeNN(tokens[1], i.Line, i.Module).ToString());
                            NN = ERR_Ignoruj;
                        }
                        if (IsInstr.Length > 6 && IsInstr.Substring(0, 7) == "RES nn,")
                        {
                            IsInstr = IsInstr.Replace("nn", DecodeNN(tokens[1], i.Line, i.Module).ToString());
                            NN = ERR_Ignoruj;
                        }
                        if (IsInstr.Length > 6 && IsInstr.Substring(0, 7) == "BIT nn,")
                        {
                            IsInstr = IsInstr.Replace("nn", DecodeNN(tokens[1], i.Line, i.Module).ToString());
                            NN = ERR_Ignoruj;
                        }

                        // For "OUT (C),0" the matched text IsTrueInstr is used as the template,
                        // with no operand value.
                        if (IsTrueInstr == "OUT (C),0")
                        {
                            IsInstr = IsTrueInstr;
                            NN = ERR_Ignoruj;
                        }


                        // A template with "nn" and no comma, on a line of more than two tokens,
                        // means extra text after a single operand. It is reported, and the pass
                        // ends here only if StopCompiler is already set.
                        if (tokens.Length > 2 && IsInstr.IndexOf("nn") != -1 && IsInstr.IndexOf(",") == -1)
                        {
                            AddError(i.Line, i.Module, "Error: Bad value (" + i.Text + ")");
                            if (StopCompiler) return Pass_error;
                        }

                        #region VyhledejStrojovyKod - No Error? true : false
                        // After a successful lookup, Strojak is read as the instruction's bytes,
                        // up to the first ERR_Ignoruj. Each byte gets a tag counting its position
                        // from 1, so a three-byte instruction writes tags 1, 2 and 3.
                        if (VyhledejStrojovyKod(IsInstr, i.Line, i.Module, a))
                        {
                            #region write instruction
                            byte rst8data = 0;
                            foreach (int Value in Strojak)
                            {
                                if (Value == ERR_Ignoruj) break;

                                AsmWriteByte(ORG, (byte)(Value), i.Line, i.Module, (byte)(rst8data + 1));
                                rst8data++;
                                if (StopCompiler) break;
                                ORG = (ORG + 1) & 0xffff;
                            }
                            if (StopCompiler) continue;
                            #endregion
                        }
                        else
                        {
                            // On failure, bit 2 in Pass_error returns at once, and in the writing
                            // pass the compile is stopped. When bit 64 is clear, one more error
                            // entry is added before the common one. Bit 1 and Pass_E_NoCompiled
                            // are OR-ed into Pass_error.
                            if ((Pass_error & 2) != 0) return Pass_error;
                            if (WriteCode) StopCompiler = true;
                            if ((Pass_error & 64) == 0)
                            {

                                AddError(i.Line, i.Module, "unknown instruction (" + i.Text.Replace("\t", " ") + ")");
                                Pass_error |= 1;
                            }
                            AddError(i.Line, i.Module, "unknown instruction (" + i.Text.Replace("\t", " ") + ")");
                            Pass_error |= 1;
                            Pass_error |= Pass_E_NoCompiled;
                            if (StopCompiler) break;
                        }
                        #endregion

                        break;
                        #endregion
                } // switch
                #endregion

            }//while

            #region Save Exports
            // Export channels opened with #open reach disk only at the end of a writing pass that
            // was not stopped, and only when both the path and the text are non-empty.
            // AutoOutput2file then runs AutoExport2Bin as well.
            if ((WriteCode) & (!StopCompiler))
            {
                for (int j = 0; j < 10; j++)
                    if (ExportASM_path[j] != "" & ExportASM_text[j] != "")
                        File.WriteAllText(ExportASM_path[j], ExportASM_text[j]);
                if (AutoOutput2file) AutoExport2Bin();
            }
            #endregion
            // Pass_error is returned even when StopCompiler ended the loop, so such a stop returns
            // whatever bits had been set by then.
            return Pass_error;
        }
    }
}
