/*
 * Turns assembler operand text into integers and Z80 instruction patterns, answers per-address
 * memory-info queries, and writes large binaries into paged memory. DecodeNN reduces character
 * literals and parentheses, splits the rest at operators and sends each term to DecodeNN_single,
 * which applies an [H]/[L] byte selector around DecodeNN_temp, the parser of number formats, $ and
 * labels. identifikace_vyrazu merges parenthesised tokens and runs IdentOne per operand; IdentOne
 * classifies through CoToJeZac, which evaluates values through DecodeNN. Results pass through
 * shared static fields such as tokens, ANS1, ANS2, LEN, CoTo, NN, IXIYnumber, IXIYminus and
 * LabelByUsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LordeNo
{
    static partial class LnxCompiler
    {
        /// <summary>
        /// Evaluates an expression in four stages: a short all-digit text returns at once, each
        /// one-character literal in double quotes becomes a number, each innermost parenthesised
        /// group is evaluated recursively and spliced back, and the flat remainder is split into
        /// alternating numbers and operators and reduced. Any result at or above ERR_BezHodnoty is
        /// an error and is passed straight up. With ErrorLine -1, bad values are returned without
        /// AddError or StopCompiler.
        /// </summary>
        public static int DecodeNN(string Text, int ErrorLine, string ErrorModule)
        {
            int StartIndex = Text.IndexOf("\"");

            // One to five decimal digits is at most 99999, so Convert.ToInt32 cannot overflow on
            // this path.
            if (Text.Length <= 5 && Text.Length > 0)
            {
                bool IsDecCislo = true;
                for (int i = 0; i < Text.Length; i++)
                {
                    char tempchar = Text[i];
                    if (tempchar < '0' || tempchar > '9')
                    {
                        IsDecCislo = false;
                        break;
                    }
                }
                if (IsDecCislo)
                {
                    return Convert.ToInt32(Text);
                }
            }

            // Each literal must have exactly one character between its quotes, so tempt -
            // StartIndex is 2; an unterminated quote gives tempt -1 and fails the same test. The
            // literal is replaced by the first byte GetZXAscii gives for it, so "A"+1 becomes
            // 65+1.
            while ((StartIndex = Text.IndexOf("\"")) != -1)
            {
                int tempt = Text.IndexOf("\"", StartIndex + 1);
                if (tempt - StartIndex != 2)
                {
                    return ERR_BezHodnoty;
                }

                string Text1 = Text.Substring(0, StartIndex);
                byte[] ZxAsciiCode = GetZXAscii(Text.Substring(StartIndex + 1, 1));
                Text = Text1 + ZxAsciiCode[0].ToString() + Text.Substring(tempt + 1);
            }

            // Innermost groups go first, because the first ')' is paired with the last '(' before
            // it. Example: 2*(1+(3-1)) evaluates 3-1 to 2, giving 2*(1+ 2 ), then 1+ 2 to 3,
            // giving 2* 3 . The padding spaces keep the spliced number apart from its neighbours.
            if (Text.IndexOf('(') != -1 || Text.IndexOf(')') != -1)
            {
                int StartPos = -1;
                while ((StartPos = Text.IndexOf(')')) != -1)
                {
                    int RazPos = Text.LastIndexOf('(', StartPos);
                    if (RazPos == -1)
                    {
                        if (ErrorLine != -1)
                        {
                            AddError(ErrorLine, ErrorModule, "Error: Bad value (" + Text + ")");
                            StopCompiler = true;
                        }
                        return ERR_BadValue;
                    }

                    int tempN = DecodeNN(Text.Substring(RazPos + 1, StartPos - RazPos - 1), ErrorLine, ErrorModule);
                    if (tempN >= ERR_BezHodnoty)
                    {
                        return tempN;
                    }

                    Text = Text.Substring(0, RazPos) + " " + tempN.ToString() + " " + Text.Substring(StartPos + 1);

                }
                // A '(' still present after every ')' has been consumed has no partner.
                if (Text.IndexOf('(') != -1)
                {
                    if (ErrorLine != -1)
                    {
                        AddError(ErrorLine, ErrorModule, "Error: Bad value (" + Text + ")");
                        StopCompiler = true;
                    }
                    return ERR_BadValue;
                }
            }

            // Spacing every operator lets Split return separate operator tokens even for 2+3
            // written without spaces. A single '>' or '<' is not spaced, so only the doubled shift
            // forms count as operators.
            Text = Text.Replace("+", " + ");
            Text = Text.Replace("-", " - ");
            Text = Text.Replace("*", " * ");
            Text = Text.Replace("/", " / ");
            Text = Text.Replace("|", " | ");
            Text = Text.Replace("&", " & ");
            Text = Text.Replace("^", " ^ ");
            Text = Text.Replace(">>", " >> ");
            Text = Text.Replace("<<", " << ");

            string[] Part = Text.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);

            // A single term, such as a label or #FF, goes to DecodeNN_single with the whole text.
            if (Part.Length == 1)
            {
                return DecodeNN_single(Text, ErrorLine, ErrorModule);
            }

            // A minus is accepted only as the prefix of a single-term expression; -5+3 or 2*-3
            // start with or contain two operators in a row and fail the alternation check below.
            if (Part.Length == 2 && Part[0] == "-")
            {
                int tempN = DecodeNN_single(Part[1], ErrorLine, ErrorModule);
                if (tempN >= ERR_BezHodnoty)
                {
                    return tempN;
                }
                return -tempN;
            }

            // PartNN holds the value of each number token at the same index it has in Part;
            // operator slots stay 0.
            int[] PartNN = new int[Part.Length];

            // OldNumber starts false, so the first token must be a number and tokens must then
            // alternate number, operator, number; two numbers or two operators in a row give
            // ERR_BadValue.
            bool OldNumber = false;
            for (int i = 0; i < Part.Length; i++)
            {
                bool IsNumber = true;
                if (Part[i] == "/" || Part[i] == "*" || Part[i] == "-" || Part[i] == "+" || Part[i] == "|"
                    || Part[i] == "&" || Part[i] == "^" || Part[i] == "<<" || Part[i] == ">>")
                {
                    IsNumber = false;
                }

                if (IsNumber == OldNumber)
                {
                    if (ErrorLine != -1)
                    {
                        AddError(ErrorLine, ErrorModule, "Error: Bad value (" + Text + ")");
                        StopCompiler = true;
                    }
                    return ERR_BadValue;
                }
                OldNumber = IsNumber;


                if (IsNumber)
                {
                    PartNN[i] = DecodeNN_single(Part[i], ErrorLine, ErrorModule);
                    if (PartNN[i] >= ERR_BezHodnoty)
                    {
                        return PartNN[i];
                    }
                }
            }


            // Reduction runs one pass per operator in the fixed order *, /, -, +, |, &, ^, >>, <<,
            // each left to right. A pass folds the right operand into the nearest live value on
            // its left and blanks the operator and the right operand; StartPar steps back two at a
            // time over blanked pairs. Example: for 2*3*4 the first * sets PartNN[0]=6 and blanks
            // Part[1] and Part[2]; the second * finds Part[2] blank, steps to 0 and sets
            // PartNN[0]=24.
            for (int i = 1; Part.Length - 1 > i; i++)
            {
                if (Part[i] == "*")
                {
                    int StartPar = i - 1;
                    while (Part[StartPar] == "")
                    {
                        StartPar -= 2;
                    }
                    PartNN[StartPar] = PartNN[StartPar] * PartNN[i + 1];
                    Part[i] = Part[i + 1] = "";
                }
            }
            // Because * has its own earlier pass, 8/2*2 first folds 2*2 into 4 and then gives 8/4
            // = 2.
            for (int i = 1; Part.Length - 1 > i; i++)
            {
                if (Part[i] == "/")
                {
                    int StartPar = i - 1;
                    while (Part[StartPar] == "")
                    {
                        StartPar -= 2;
                    }

                    // Division truncates toward zero; a zero divisor sets 64 in Pass_error, is
                    // reported through AddError and returns ERR_BezHodnoty.
                    if (PartNN[i + 1] == 0)
                    {
                        Pass_error |= 64;
                        AddError(ErrorLine, ErrorModule, "Error: division by zero");
                        return ERR_BezHodnoty;
                    }
                    PartNN[StartPar] = PartNN[StartPar] / PartNN[i + 1];
                    Part[i] = Part[i + 1] = "";
                }
            }
            for (int i = 1; Part.Length - 1 > i; i++)
            {
                if (Part[i] == "-")
                {
                    int StartPar = i - 1;
                    while (Part[StartPar] == "")
                    {
                        StartPar -= 2;
                    }
                    PartNN[StartPar] = PartNN[StartPar] - PartNN[i + 1];
                    Part[i] = Part[i + 1] = "";
                }
            }
            for (int i = 1; Part.Length - 1 > i; i++)
            {
                if (Part[i] == "+")
                {
                    int StartPar = i - 1;
                    while (Part[StartPar] == "")
                    {
                        StartPar -= 2;
                    }
                    PartNN[StartPar] = PartNN[StartPar] + PartNN[i + 1];
                    Part[i] = Part[i + 1] = "";
                }
            }
            for (int i = 1; Part.Length - 1 > i; i++)
            {
                if (Part[i] == "|")
                {
                    int StartPar = i - 1;
                    while (Part[StartPar] == "")
                    {
                        StartPar -= 2;
                    }
                    PartNN[StartPar] = PartNN[StartPar] | PartNN[i + 1];
                    Part[i] = Part[i + 1] = "";
                }
            }
            for (int i = 1; Part.Length - 1 > i; i++)
            {
                if (Part[i] == "&")
                {
                    int StartPar = i - 1;
                    while (Part[StartPar] == "")
                    {
                        StartPar -= 2;
                    }
                    PartNN[StartPar] = PartNN[StartPar] & PartNN[i + 1];
                    Part[i] = Part[i + 1] = "";
                }
            }
            for (int i = 1; Part.Length - 1 > i; i++)
            {
                if (Part[i] == "^")
                {
                    int StartPar = i - 1;
                    while (Part[StartPar] == "")
                    {
                        StartPar -= 2;
                    }
                    PartNN[StartPar] = PartNN[StartPar] ^ PartNN[i + 1];
                    Part[i] = Part[i + 1] = "";
                }
            }
            // On int, >> is an arithmetic shift, and C# uses only the low five bits of the count
            // for both shifts, so x >> 33 equals x >> 1.
            for (int i = 1; Part.Length - 1 > i; i++)
            {
                if (Part[i] == ">>")
                {
                    int StartPar = i - 1;
                    while (Part[StartPar] == "")
                    {
                        StartPar -= 2;
                    }
                    PartNN[StartPar] = PartNN[StartPar] >> PartNN[i + 1];
                    Part[i] = Part[i + 1] = "";
                }
            }
            for (int i = 1; Part.Length - 1 > i; i++)
            {
                if (Part[i] == "<<")
                {
                    int StartPar = i - 1;
                    while (Part[StartPar] == "")
                    {
                        StartPar -= 2;
                    }
                    PartNN[StartPar] = PartNN[StartPar] << PartNN[i + 1];
                    Part[i] = Part[i + 1] = "";
                }
            }

            // When Split leaves no tokens, PartNN is empty and there is no value to return.
            if (PartNN.Length == 0)
            {
                return ERR_BezHodnoty;
            }
            // After all passes every operator has been folded leftwards, so the result ends in
            // slot 0.
            return PartNN[0];
        }

        /// <summary>
        /// Evaluates one term: an optional [H] or [L] prefix selects the high or low byte of the
        /// value DecodeNN_temp returns for the rest. Example: [H]#1234 gives 0x1234 &gt;&gt; 8 = 18
        /// (0x12) and [L]#1234 gives 0x1234 &amp; 255 = 52 (0x34). Text is upper-cased first, so
        /// DecodeNN_temp sees only upper-case prefixes and suffixes such as 0X, 0B, H and B.
        /// </summary>
        public static int DecodeNN_single(string Text, int ErrorLine, string ErrorModule)
        {
            if (Text.Length <= 5 && Text.Length > 0)
            {
                bool IsDecCislo = true;
                for (int i = 0; i < Text.Length; i++)
                {
                    char tempchar = Text[i];
                    if (tempchar < '0' || tempchar > '9')
                    {
                        IsDecCislo = false;
                        break;
                    }
                }
                if (IsDecCislo)
                {
                    return Convert.ToInt32(Text);
                }
            }

            Text = Text.ToUpper();
            bool LongByte_H = false;
            bool LongByte_L = false;
            // The three prefix characters are dropped whenever the text starts with '[' and is
            // longer than three characters; only H] and L] set a selector.
            if (Text.Length > 3 && Text.Left(1) == "[")
            {
                if (Text.Substring(1, 2) == "H]")
                {
                    LongByte_H = true;
                }
                else if (Text.Substring(1, 2) == "L]")
                {
                    LongByte_L = true;
                }
                Text = Text.Substring(3);
            }

            int tempNN = DecodeNN_temp(Text, ErrorLine, ErrorModule);
            // Values above 65535 skip the byte selection and are returned as they are.
            if (tempNN > 65535)
            {
                return tempNN;
            }

            if (!LongByte_H && !LongByte_L)
            {
                return tempNN;
            }
            if (LongByte_H)
            {
                return tempNN >> 8;
            }
            return tempNN & 255;
        }

        /// <summary>
        /// Parses one upper-cased term, trying in order: local-label prefixing, $ for ORG, hex with
        /// #, $, 0X or an H suffix, binary with a B suffix, 0B or %, then a label lookup, then
        /// plain decimal. Earlier forms win, so 0FFH is hex 255 and 101B is binary 5 before any
        /// label of that name is looked up.
        /// </summary>
        static int DecodeNN_temp(string Text, int ErrorLine, string ErrorModule)
        {
            if (Text == "")
            {
                return ERR_BadValue;
            }
            // A term starting with '.' belongs to the current MasterLabel, so with MasterLabel
            // MAIN the term .LOOP is looked up as MAIN.LOOP.
            if (Text[0] == '.')
            {
                Text = MasterLabel + Text;
            }

            if (Text == "$")
            {
                return ORG;
            }


            string FirstChar = "";
            string LastChar = "";
            // FirstChar and LastChar stay empty for one-character terms, so a lone #, %, H or B
            // never takes the prefix or suffix branches below.
            if (Text.Length > 1)
            {
                FirstChar = Text.Left(1);
                LastChar = Text.Right(1);
            }

            int tempIntNN;
            if (FirstChar == "#" || FirstChar == "$")
            {
                // TryParse with HexNumber rejects an empty or non-hex rest, so #XYZ falls through
                // to the later checks.
                if (Int32.TryParse(Text.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out tempIntNN))
                {
                    return tempIntNN;
                }
            }

            int tempIntNN2;
            if (Text.Length > 2 && Text.Left(2) == "0X" && Int32.TryParse(Text.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out tempIntNN2))
            {
                return tempIntNN2;
            }

            int tempIntNN3;
            if (LastChar == "H" && Int32.TryParse(Text.Substring(0, Text.Length - 1), System.Globalization.NumberStyles.HexNumber, null, out tempIntNN3))
            {
                return tempIntNN3;
            }

            // Only a term starting with 0 or 1 is tried as binary, and a failed conversion is
            // caught, so a name such as 1AB falls through to the label lookup.
            if (LastChar == "B")
            {
                char tempChar = Text[0];
                if (tempChar >= '0' && tempChar <= '1')
                {
                    try
                    {
                        return Convert.ToInt32(Text.Left(Text.Length - 1), 2);
                    }
                    catch { }
                }
            }

            // The 0B and % forms are not inside a try, so a non-binary digit makes Convert.ToInt32
            // throw out of this method.
            if (Text.Length > 2 && Text.Left(2) == "0B")
            {
                return Convert.ToInt32(Text.Substring(2), 2);
            }

            if (FirstChar == "%")
            {
                return Convert.ToInt32(Text.Substring(1), 2);
            }


            // LabelNo is a shared field, so the found index stays visible after this call; a
            // negative value means no label of that name.
            LabelNo = NavestiVvyhledatIndexBezOhleduNaVykricnik(Text);

            if (LabelNo >= 0)
            {
                // On a label's first use, when AsmCode is loaded and LineIfUsed is on, every
                // AsmCode line around the label's pass-1 line is marked used, scanning back to the
                // nearest line whose Text is { and forward to the nearest }, with both braces left
                // unmarked. IfUsedChange records that marks changed.
                if (AsmCode != null && LineIfUsed && Labels[LabelNo].IfUsed == false)
                {
                    int StartLine = Labels[LabelNo].LinePass1;
                    for (int i = StartLine; i >= 0; i--)
                    {
                        if (AsmCode[i].Text == "{")
                        {
                            break;
                        }
                        AsmCode[i].IfUsed = true;
                    }
                    for (int i = StartLine + 1; i < AsmCode.Length; i++)
                    {
                        if (AsmCode[i].Text == "}")
                        {
                            break;
                        }
                        AsmCode[i].IfUsed = true;
                    }
                    IfUsedChange = true;
                    Labels[LabelNo].IfUsed = true;
                }
                // A label whose value is still ERR_BezHodnoty sets 8 in Pass_error and its value
                // is returned unchanged. Otherwise the use is counted on the label and on each
                // ancestor reached through ParentLabel; a parent name that is not found gives
                // index -1, and the exception from indexing Labels with it is caught, ending the
                // walk.
                if (Labels[LabelNo].Value == ERR_BezHodnoty)
                {
                    Pass_error |= 8;
                }
                else
                {
                    Labels[LabelNo].UsedCounter++;
                    int CurrLabel = LabelNo;
                    try
                    {
                        while (Labels[CurrLabel].ParentLabel != "")
                        {
                            CurrLabel = NavestiVvyhledatIndexBezOhleduNaVykricnik(Labels[CurrLabel].ParentLabel);
                            if (CurrLabel >= 0)
                            {
                                Labels[CurrLabel].UsedCounter++;
                            }
                        }
                    }
                    catch { }
                }
                return Labels[LabelNo].Value;
            }

            // Decimal numbers longer than five digits, which the fast path in DecodeNN_single
            // skips, are parsed here, after the label lookup.
            if (Int32.TryParse(Text, out tempIntNN))
            {
                return tempIntNN;
            }

            // With ErrorLine -1 nothing is reported and only ERR_BadValue is returned. Otherwise a
            // term starting with a letter or '.' is reported as an undefined label and anything
            // else, such as 12X, as unknown syntax.
            if (ErrorLine != -1)
            {
                Pass_error |= Pass_E_LabelNotDefined;
                char firstchar = Text.ToLower()[0];
                if (firstchar >= 'a' && firstchar <= 'z')
                {
                    AddError(ErrorLine, ErrorModule, "Error: Label \"" + Text + "\" not defined");
                }
                else if (firstchar == '.')
                {
                    AddError(ErrorLine, ErrorModule, "Error: Label \"" + Text + "\" not defined");
                }
                else
                {
                    AddError(ErrorLine, ErrorModule, "Error: Unknown syntax");
                }
                StopCompiler = true;
            }
            return ERR_BadValue;
        }

        /// <summary>
        /// Returns the memory-info type recorded for a CPU address, or -1 when none is recorded.
        /// The source is chosen in order: the DivIDE page mapped at 8192..16383 when bit 7 of
        /// DivIDE.ControlRegister is set, then the ROM or RAM info of the model selected by
        /// Pass_E_NoCompiled when Element.GetAbsAdr maps the address into a table, and otherwise
        /// RAMinfo for the page that Z80.RamMap maps into the address's 16 KB slot.
        /// </summary>
        public static int TypePeekRamInfo(int adr)
        {
            if (DivIDE.Enable && adr >= 8192 && adr < 16384 && ((DivIDE.ControlRegister & 128) == 128))
            {

                int DivPage;
                // MemoryMapping sets how many low bits of ControlRegister pick the page: two for
                // mapping 0 (pages 0..3), four for 1 (0..15), six otherwise (0..63). Example:
                // ControlRegister 0x83 with mapping 0 gives page 3.
                switch (DivIDE.MemoryMapping)
                {
                    case 0:
                        DivPage = DivIDE.ControlRegister & 3;
                        break;
                    case 1:
                        DivPage = DivIDE.ControlRegister & 15;
                        break;
                    default:
                        DivPage = DivIDE.ControlRegister & 63;
                        break;
                }
                // A type of 255 is treated as no info, the same as a missing table.
                if (Divide_RAMinfo == null || Divide_RAMinfo[DivPage, adr - 8192].type == 255)
                {
                    return -1;
                }
                return Divide_RAMinfo[DivPage, adr - 8192].type;
            }

            if (ULA.SelectedModel == Pass_E_NoCompiled)
            {
                bool romcs = false;
                int eadr = Element.GetAbsAdr(adr,out romcs);
                // A negative absolute address, or one beyond the chosen table, falls through to
                // the classic paging below.
                if (eadr >= 0)
                {
                    if (romcs )
                    {
                        if (ELEM_ROMinfo != null && eadr < ELEM_ROMinfo.Count())
                        {
                            return ELEM_ROMinfo[eadr].type;
                        }
                    }
                    else
                    {
                        if (ELEM_RAMinfo != null && eadr < ELEM_RAMinfo.Count())
                        {
                            return ELEM_RAMinfo[eadr].type;
                        }
                    }                    
                }
            }

            // Classic paging: the low 14 bits are the offset inside a 16 KB page and the top two
            // bits pick one of four slots, which Z80.RamMap turns into a page number. Example:
            // 0xC123 gives offset 0x0123 in page RamMap[3].
            int Adresa = adr & 16383;

            int Stranka = adr & 49152;

            switch (Stranka)
            {
                case 0:
                    Stranka = Z80.RamMap[0];
                    break;
                case 16384:
                    Stranka = Z80.RamMap[1];
                    break;
                case 32768:
                    Stranka = Z80.RamMap[2];
                    break;
                case 49152:
                    Stranka = Z80.RamMap[3];
                    break;
            }

            // A page at or above ULA.RAMpagesTotal and a type of 0 both yield -1.
            if (RAMinfo != null && Stranka < ULA.RAMpagesTotal)
            {
                if (RAMinfo[Adresa, Stranka].type != 0)
                {
                    return RAMinfo[Adresa, Stranka].type;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the InstrUseLabel recorded for a CPU address, or an empty string, using the same
        /// three-step address mapping as TypePeekRamInfo; a DivIDE type of 255 or a classic type of
        /// 0 counts as nothing recorded.
        /// </summary>
        public static string LabelUsedIn(int adr)
        {
            if (DivIDE.Enable && adr >= 8192 && adr < 16384 && ((DivIDE.ControlRegister & 128) == 128))
            {
                int DivPage;
                switch (DivIDE.MemoryMapping)
                {
                    case 0:
                        DivPage = DivIDE.ControlRegister & 3;
                        break;
                    case 1:
                        DivPage = DivIDE.ControlRegister & 15;
                        break;
                    default:
                        DivPage = DivIDE.ControlRegister & 63;
                        break;
                }
                if (Divide_RAMinfo == null || Divide_RAMinfo[DivPage, adr - 8192].type == 255)
                {
                    return "";
                }
                return Divide_RAMinfo[DivPage, adr - 8192].InstrUseLabel;
            }

            if (ULA.SelectedModel == Pass_E_NoCompiled)
            {
                bool romcs = false;
                int eadr = Element.GetAbsAdr(adr, out romcs);
                if (eadr >= 0)
                {
                    if (romcs )
                    {
                        if (ELEM_ROMinfo != null && eadr < ELEM_ROMinfo.Count())
                        {
                            return ELEM_ROMinfo[eadr].InstrUseLabel;
                        }
                    }
                    else
                    {
                        if (ELEM_RAMinfo != null && eadr < ELEM_RAMinfo.Count())
                        {
                            return ELEM_RAMinfo[eadr].InstrUseLabel;
                        }
                    }
                }
            }

            int Adresa = adr & 16383;

            int Stranka = adr & 49152;

            switch (Stranka)
            {
                case 0:
                    Stranka = Z80.RamMap[0];
                    break;
                case 16384:
                    Stranka = Z80.RamMap[1];
                    break;
                case 32768:
                    Stranka = Z80.RamMap[2];
                    break;
                case 49152:
                    Stranka = Z80.RamMap[3];
                    break;
            }


            if (ULA.RAMpagesTotal > Stranka && RAMinfo[Adresa, Stranka].type != 0)
            {
                return RAMinfo[Adresa, Stranka].InstrUseLabel;
            }
            return "";
        }

        /// <summary>
        /// Appends one region entry by copying RegionAsm into an array one longer, so each call
        /// takes time linear in the number of regions; the region name is stored in Description.
        /// </summary>
        public static void AddRegion(string Module, int Line, string Name)
        {
            ErrorDef[] NewErrors = new ErrorDef[RegionAsm.Length + 1];
            RegionAsm.CopyTo(NewErrors, 0);
            NewErrors[RegionAsm.Length] = new ErrorDef();
            NewErrors[RegionAsm.Length].Module = Module;
            NewErrors[RegionAsm.Length].Description = Name;
            NewErrors[RegionAsm.Length].Line = Line;
            RegionAsm = NewErrors;
            AssemblerEditor.RegionRefresh = true;
        }

        /// <summary>
        /// Classifies one operand text into a class number that IdentOne turns into pattern text:
        /// 64 for rotate, shift, res and set mnemonics, 1 for 8-bit registers including I, R and F,
        /// 2 for register pairs, 8 for conditions, IsIx or IsIy for indexed forms, and 4 for
        /// anything else. Case is ignored through ToLower. Evaluated numbers reach the caller
        /// through NN, IXIYnumber and IXIYminus.
        /// </summary>
        static int CoToJeZac(string Value, string Instrukce, int ErrorLine, string ErrorModule)
        {
            switch (Value.ToLower())
            {
                case "rlc":
                case "rrc":
                case "sla":
                case "sra":
                case "sll":
                case "srl":
                case "res":
                case "set":
                case "rl":
                case "rr":
                    return 64;

                case "ixl":
                case "iyl":
                case "ixh":
                case "iyh":
                case "a":
                case "b":
                case "d":
                case "e":
                case "f":
                case "h":
                case "i":
                case "l":
                case "r":
                    return 1;

                // C is both a register and a condition; it is a condition only for jr, jp, call
                // and ret, which IdentOne passes in lower case.
                case "c":
                    if (Instrukce == "jr" || Instrukce == "jp" || Instrukce == "call" || Instrukce == "ret")
                    {
                        return 8;
                    }
                    return 1;

                case "af´":
                case "hl":
                case "af":
                case "pc":
                case "bc":
                case "de":
                case "ix":
                case "iy":
                case "sp":
                    return 2;

                case "nc":
                case "pe":
                case "nz":
                case "po":
                case "m":
                case "p":
                case "z":
                    return 8;

                default:
                    // The displacement after ix+ or iy+ is evaluated into IXIYnumber; for ix- or
                    // iy- the magnitude goes there and IXIYminus is set, so ix-5 gives IXIYnumber
                    // 5, IXIYminus true and class IsIx. A bare ix+ is not longer than three
                    // characters and goes to the general evaluation. identifikace_vyrazu clears
                    // IXIYminus before each instruction.
                    if (Value.Length > 3 && Value.Substring(0, 3).ToLower() == "ix+")
                    {
                        IXIYnumber = DecodeNN(Value.Substring(3), ErrorLine, ErrorModule);
                        return IsIx;
                    }

                    if (Value.Length > 3 && Value.Substring(0, 3).ToLower() == "iy+")
                    {
                        IXIYnumber = DecodeNN(Value.Substring(3), ErrorLine, ErrorModule);
                        return IsIy;
                    }

                    if (Value.Length > 3 && Value.Substring(0, 3).ToLower() == "ix-")
                    {
                        IXIYnumber = DecodeNN(Value.Substring(3), ErrorLine, ErrorModule);
                        IXIYminus = true;
                        return IsIx;
                    }

                    if (Value.Length > 3 && Value.Substring(0, 3).ToLower() == "iy-")
                    {
                        IXIYnumber = DecodeNN(Value.Substring(3), ErrorLine, ErrorModule);
                        IXIYminus = true;
                        return IsIy;
                    }

                    // Numbers and labels alike are evaluated here with the caller's ErrorLine, so
                    // an undefined label or bad value is reported through DecodeNN.
                    NN = DecodeNN(Value, ErrorLine, ErrorModule);
                    return 4;
            }

        }

        /// <summary>
        /// Picks the profiler location code for an address from the target model in AsmForModel:
        /// model 1 splits at 16384 between LocCode(1, 0) and LocCode(2, 0), models 2, 8 and 128
        /// split at 16384 between LocCode(3, tempStr) and LocCode(2, 0), and any other model uses
        /// LocCode(8, tempStr) for every address.
        /// </summary>
        static int ProfLocClassic(int address, int tempStr)
        {
            switch (AsmForModel)
            {
                case 1:
                    return address >= 16384 ? Profiler.LocCode(1, 0)
                                            : Profiler.LocCode(2, 0);
                case 2:
                case 8:
                case 128:
                    return address >= 16384 ? Profiler.LocCode(3, tempStr)
                                            : Profiler.LocCode(2, 0);
                default:
                    return Profiler.LocCode(8, tempStr);
            }
        }

        /// <summary>
        /// Records an address in the profiler under the routine of the current MasterLabel and
        /// returns that routine's id, or 0 while PUT_offset is non-zero. The id is cached in
        /// ProfLastId and fetched again only when MasterLabel is a different string object,
        /// compared by reference, so a new string instance with the same text costs one more GetId
        /// call.
        /// </summary>
        static int ProfRoutineNow(int cpuAddress, int loc)
        {
            string m = MasterLabel;
            if (!ReferenceEquals(m, ProfLastMaster))
            {
                ProfLastMaster = m;
                ProfLastId = Profiler.GetId(m);
            }
            Profiler.NoteAddr(ProfLastId, cpuAddress, loc);
            return PUT_offset == 0 ? ProfLastId : 0;
        }

        /// <summary>
        /// Joins the tokens of each parenthesised operand into one token. An operand
        /// wrapped whole in parentheses keeps its outer parens as separate tokens;
        /// bit-operation operands and operands of exactly <c>( X )</c> are left as they are.
        /// </summary>
        static string[] MergeOperandTokens(string[] tk)
        {
            // A mnemonic with at most one other token has nothing to merge.
            if (tk.Length < 3) return tk;

            // Quick check for any parentheses at all
            bool hasParen = false;
            // The scan starts at 1, so the mnemonic itself is never inspected.
            for (int i = 1; i < tk.Length; i++)
                if (tk[i] == "(" || tk[i] == ")") { hasParen = true; break; }
            if (!hasParen) return tk;

            var result = new System.Collections.Generic.List<string>();
            result.Add(tk[0]); // keep mnemonic

            int idx = 1;
            // idx can equal tk.Length when the last token is a comma; that pass finds an empty
            // operand, adds nothing and moves idx past the end.
            while (idx <= tk.Length)
            {
                // Find end of this operand (next comma or end of array)
                int opEnd = idx;
                while (opEnd < tk.Length && tk[opEnd] != ",") opEnd++;
                int opLen = opEnd - idx;

                bool merged = false;
                if (opLen > 0)
                {
                    // An operand of exactly ( X ) stays as three tokens because IdentOne
                    // recognises that shape itself.
                    if (opLen != 3 || tk[idx] != "(" || tk[idx + 2] != ")")
                    {
                        string first = tk[idx].ToLower();
                        // Combined bit-ops (rlc, res, …) must not be merged.
                        bool isBitOp = first == "rlc" || first == "rrc" || first == "rl" || first == "rr"
                                    || first == "sla" || first == "sra" || first == "sll" || first == "srl"
                                    || first == "res" || first == "set";

                        bool hasParen2 = false;
                        for (int j = idx; j < opEnd; j++)
                            if (tk[j] == "(" || tk[j] == ")") { hasParen2 = true; break; }

                        if (hasParen2 && !isBitOp)
                        {
                            // Check if it is a fully wrapped operand "(EXPR)"
                            bool isFullyWrapped = false;
                            // The operand counts as fully wrapped only when the '(' at its start
                            // is closed by its last token. Example: tokens ( IX + 5 ) become (,
                            // IX+5, ), while ( 1 ) + 2 closes early and becomes the single token
                            // (1)+2.
                            if (tk[idx] == "(")
                            {
                                int balance = 0;
                                int closePos = -1;
                                for (int k = idx; k < opEnd; k++)
                                {
                                    if (tk[k] == "(") balance++;
                                    else if (tk[k] == ")")
                                    {
                                        balance--;
                                        if (balance == 0)
                                        {
                                            closePos = k;
                                            break;
                                        }
                                    }
                                }
                                if (closePos == opEnd - 1) isFullyWrapped = true;
                            }

                            // Keeping the outer parentheses separate gives the three-token ( X )
                            // shape that IdentOne turns into (nn), (HL) or (IX+d) patterns.
                            if (isFullyWrapped)
                            {
                                result.Add("(");
                                result.Add(string.Join("", tk, idx + 1, opLen - 2));
                                result.Add(")");
                            }
                            else
                            {
                                // The whole operand, parentheses included, becomes one token,
                                // which CoToJeZac hands to DecodeNN, so (1)+2 evaluates to 3.
                                string joined = string.Join("", tk, idx, opLen);
                                result.Add(joined);
                            }
                            merged = true;
                        }
                    }
                }

                // Operands without parentheses, bit-op operands and exact ( X ) operands are
                // copied token by token.
                if (!merged)
                    for (int j = idx; j < opEnd; j++) result.Add(tk[j]);

                // copy comma separator if present
                if (opEnd < tk.Length) result.Add(","); // opEnd indexes the ','
                idx = opEnd + 1;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Builds two descriptions of the instruction in the shared tokens: IsInstr, a pattern with
        /// registers upper-cased and values replaced by nn, (nn), (IX+d) or (IY+d), and IsTrueInstr
        /// with the operand text itself; LabelByUsed gets the text of a value operand. Returns
        /// false when the operands do not parse. Example: tokens ld a , 5 give IsInstr LD A,nn and
        /// IsTrueInstr LD A,5.
        /// </summary>
        static bool identifikace_vyrazu(int ErrorLine, string ErrorModule)
        {
            // After merging, each parenthesised operand other than a bit-op operand is either one
            // token or the three-token ( X ) form.
            tokens = MergeOperandTokens(tokens);
            // The per-instruction fields are reset here because CoToJeZac writes NN, IXIYnumber
            // and IXIYminus only when it meets a value, so older values would otherwise remain.
            NN = ERR_Ignoruj;
            IXIYminus = false;

            IsInstr = tokens[0].ToUpper();
            IsTrueInstr = IsInstr;
            IXIYminus = false;
            IXIYnumber = -1;

            IsRelative = false;


            LabelByUsed = "";

            int Left = -1;
            int IdentVal;

            // The first operand starts at token 1; IdentOne leaves its pattern in ANS1, its source
            // text in ANS2 and its token count in LEN.
            IdentVal = IdentOne(1, ErrorLine, ErrorModule);

            // -1 means an unknown label: a warning is added and the operand becomes an nn
            // placeholder with NN set to ERR_BezHodnoty.
            if (IdentVal == -1)
            {
                AddWarning(ErrorLine, ErrorModule, "label not defined: " + ANS2, 1);
                ANS1 = "nn";
                NN = ERR_BezHodnoty;
            }

            // For JR and DJNZ the first operand is either a condition, appended as is (JR NZ), or
            // the jump target, which becomes nn with its text in LabelByUsed; an empty target adds
            // a warning, stops the compiler and fails.
            if (tokens[0].ToUpper() == "JR" || tokens[0].ToUpper() == "DJNZ")
            {
                if (IdentVal == 8) //c,z,nc,nz
                {
                    IsInstr = IsInstr + " " + ANS2.ToUpper();
                    IsTrueInstr = IsTrueInstr + " " + ANS2;
                }
                else
                {
                    if (ANS2 == "")
                    {
                        AddWarning(ErrorLine, ErrorModule, "label not defined (x1)", 1);
                        StopCompiler = true;
                        return false;
                    }

                    IsInstr += " nn";
                    IsTrueInstr = IsTrueInstr + " " + ANS2;
                    LabelByUsed = ANS2;
                }
            }
            else
            {
                if (ANS1 != "")
                {
                    // Value operands keep their placeholder text as it is, and LabelByUsed drops
                    // the parentheses, so ( COUNT ) records COUNT; register and condition operands
                    // are upper-cased.
                    if (ANS1 == "nn" || ANS1 == "(nn)" || ANS1 == "(IY+d)" || ANS1 == "(IX+d)")
                    {
                        IsInstr = IsInstr + " " + ANS1;
                        LabelByUsed = ANS2;
                        LabelByUsed = LabelByUsed.Replace("(", "");
                        LabelByUsed = LabelByUsed.Replace(")", "");
                    }
                    else
                    {
                        IsInstr = IsInstr + " " + ANS1.ToUpper();
                    }
                    IsTrueInstr = IsTrueInstr + " " + ANS2;
                }
            }

            // When at least two tokens follow the first operand, the next one must be a comma, or
            // the method returns false.
            if (tokens.Length > LEN + 2)
            {
                if (tokens[LEN + 1] == ",")
                {
                    // LEN becomes the comma's index, so IndS, one past it, is where the second
                    // operand starts.
                    LEN++;
                    IsInstr += ",";
                    IsTrueInstr += ",";
                    int IndS = 1 + LEN;
                    Left = IdentVal;
                    // IdentOne resets LEN, so from here LEN is the second operand's token count.
                    IdentVal = IdentOne(IndS, ErrorLine, ErrorModule);
                    // For 7 or 9 tokens whose token at 2 + LEN is a rotate, shift, res or set
                    // mnemonic, that mnemonic, plus the bit number for res and set, is appended to
                    // both strings before the operand after it is identified, and NN is reset to
                    // ERR_Ignoruj.
                    if (IdentVal == 4 || IdentVal == 64)
                    {
                        int tl = tokens.Length;
                        if (tl == 7 || tl == 9)
                        {
                            switch (tokens[2 + LEN].ToLower())
                            {
                                case "rlc": case "rrc": case "sla":
                                case "sra": case "sll": case "srl":
                                case "rl":  case "rr":
                                    {
                                        LEN++;
                                        IsInstr = IsInstr + tokens[1 + LEN].ToUpper() + " ";
                                        IsTrueInstr = IsTrueInstr + tokens[1 + LEN].ToUpper() + " ";
                                        IdentVal = IdentOne(2 + LEN, ErrorLine, ErrorModule);
                                        IndS++;
                                        NN = ERR_Ignoruj;
                                        break;
                                    }
                                case "res":
                                case "set":
                                    {
                                        LEN++;
                                        IsInstr = IsInstr + tokens[1 + LEN].ToUpper() + " " + tokens[2 + LEN] + ",";
                                        IsTrueInstr = IsTrueInstr + tokens[1 + LEN].ToUpper() + " " + tokens[2 + LEN] + ",";
                                        LEN++;
                                        LEN++;
                                        IdentVal = IdentOne(2 + LEN, ErrorLine, ErrorModule);
                                        NN = ERR_Ignoruj;
                                        IndS += LEN;
                                        break;
                                    }
                            }
                        }
                    }

                    // Tokens left after the second operand make the syntax bad: ld a , 5 has 4
                    // tokens with IndS 3 and LEN 1, so 4 >= 5 is false and it passes, while ld a ,
                    // 5 6 has 5 tokens and fails.
                    if (tokens.Length >= IndS + LEN + 1)
                    {
                        AddError(ErrorLine, ErrorModule, "Error: Bad syntax");
                        return false;
                    }

                    // An unknown label in the second operand only warns, but the method still
                    // returns false.
                    if (IdentVal == -1)
                    {
                        AddWarning(ErrorLine, ErrorModule, "Warning: label not defined", 2);
                        return false;
                    }
                    if (tokens[0] == "JR")
                    {
                        IsInstr += "nn";
                        IsTrueInstr += ANS2;
                        LabelByUsed = ANS2;
                    }
                    else
                    {
                        IsInstr += ANS1;
                        IsTrueInstr += ANS2;
                        // Only a plain value operand (class 4) sets LabelByUsed here; an indexed
                        // or register operand leaves the first operand's entry in place.
                        if (IdentVal == 4)
                        {
                            LabelByUsed = ANS2;
                            LabelByUsed = LabelByUsed.Replace("(", "");
                            LabelByUsed = LabelByUsed.Replace(")", "");
                        }

                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Identifies the operand starting at token PoziceVTokenu and reports it through shared
        /// fields: the returned class, also kept in CoTo, ANS1 as pattern text, ANS2 as source text
        /// and LEN as the tokens used, 3 for the ( X ) form and 1 otherwise. Example: ( 1234 )
        /// gives class 4, ANS1 (nn), ANS2 (1234) and LEN 3.
        /// </summary>
        static int IdentOne(int PoziceVTokenu, int ErrorLine, string ErrorModule)
        {
            bool Zavorka = false;

            ANS1 = "";
            ANS2 = "";
            LEN = 1;
            if (tokens.Length > PoziceVTokenu + 2)
            {
                if (tokens[PoziceVTokenu] == "(")
                {
                    if (tokens[PoziceVTokenu + 2] == ")")
                    {
                        Zavorka = true;
                        PoziceVTokenu++;
                    }
                }
            }

            // No token at that position means no operand: class 0 with ANS1 and ANS2 empty, which
            // identifikace_vyrazu skips because ANS1 is empty.
            if (tokens.Length <= PoziceVTokenu)
            {
                return 0;
            }

            CoTo = CoToJeZac(tokens[PoziceVTokenu], tokens[0].ToLower(), ErrorLine, ErrorModule);

            // Class -1 returns -1 with ANS2 holding the upper-cased operand when tokens[1] is not
            // a known label, and 0 otherwise.
            if (CoTo == -1)
            {
                if (NavestiVvyhledatIndexBezOhleduNaVykricnik(tokens[1]) == -1)
                {
                    ANS2 = tokens[PoziceVTokenu].ToUpper();
                    return -1;
                }
                return 0;
            }
            else if (CoTo == 1)
            {
                ANS1 = tokens[PoziceVTokenu].ToUpper();
                ANS2 = ANS1;
            }
            else if (CoTo == 2)
            {
                ANS1 = tokens[PoziceVTokenu].ToUpper();
                ANS2 = ANS1;
            }
            else if (CoTo == 4)
            {
                ANS1 = "nn";
                ANS2 = tokens[PoziceVTokenu];
            }
            else if (CoTo == 8)
            {
                ANS1 = tokens[PoziceVTokenu];
                ANS2 = ANS1;
            }
            else if (CoTo == IsIx)
            {
                ANS1 = "IX+d";
                ANS2 = tokens[PoziceVTokenu];
            }
            else if (CoTo == IsIy)
            {
                ANS1 = "IY+d";
                ANS2 = tokens[PoziceVTokenu];
            }

            // Wrapping is applied after classification, so (HL) stays class 2 with ANS1 (HL), and
            // (IX+5) keeps class IsIx with ANS1 (IX+d).
            if (Zavorka)
            {
                ANS1 = "(" + ANS1 + ")";
                ANS2 = "(" + ANS2 + ")";
                LEN = 3;
            }
            return CoTo;
        }

        /// <summary>
        /// Converts text to bytes with Windows code page 1250, then sets the byte of each © to 127.
        /// The code page uses one byte per character, so the character index found by IndexOf is
        /// also the byte index.
        /// </summary>
        public static byte[] GetZXAscii(string Text)
        {
            byte[] Retval = Encoding.GetEncoding(1250).GetBytes(Text);

            int Index = 0;
            do
            {
                Index = Text.IndexOf("©", Index);
                if (Index != -1)
                {
                    Retval[Index] = 127;
                    Index++;
                }
            }
            while (Index != -1);

            return Retval;
        }

        /// <summary>
        /// Writes a whole binary straight into Element.eSRAM page by page and records its memory
        /// info, returning false without writing when the fast-path conditions fail. Data starting
        /// at offset ORG in page AsmElemRampageArea[0] runs over page ends into the following
        /// pages. Example: ORG 1000 and 20000 bytes write 7192 bytes into the first page, 8192 into
        /// the next and 4616 into the third, leaving ORG 4616 in the third page.
        /// </summary>
        static bool AsmWriteBigIncbinFast(byte[] Data, byte Type, int ErrorLine, string ErrorModule)
        {
            // Fast path only for the Elementa model with no paged write and ORG
            // inside the Elementa RAM window (0..8191).
            if (ULA.SelectedModel != Pass_E_NoCompiled || !ElementaRampage || AsmWriteEROM != -1
                || PUT_offset != 0 || ORG < 0 || ORG >= 8192 || AsmElemRampageArea[0] == -1)
            {
                return false;
            }

            int Delka = Data.Length;
            // Empty data counts as written.
            if (Delka == 0)
            {
                return true;
            }

            // Highest RAM page written
            long EndAddr = (long)ORG + Delka;
            // HighestPageOffset is counted from the first page; when the data ends exactly on a
            // page end it names the following page, the one where assembly continues, so ORG 0
            // with 8192 bytes gives offset 1.
            int HighestPageOffset = (int)(EndAddr / 8192);
            int HighestRpg = AsmElemRampageArea[0] + HighestPageOffset;
            if (HighestPageOffset > 0 && HighestRpg >= ELEM_TopMemUse)
            {
                ELEM_TopMemUse = HighestRpg;
            }

            // Grow ELEM_RAMinfo when needed.
            int pages = (int)((EndAddr - 1) / 8192) + 1;
            // pages uses EndAddr - 1 so it counts only pages that hold data: ORG 1000 with 20000
            // bytes gives 20999 / 8192 + 1 = 3, and needed covers every byte up to the end of the
            // third page.
            int needed = (AsmElemRampageArea[0] + pages) * 8192;
            // The table is rebuilt when ELEM_TopMemUse has moved since the last allocation or the
            // table is too short, sized to the larger of the top page plus one and needed, with
            // old entries copied over.
            if (ELEM_TopMemUse != ELEM_TopMemUse_OldVal || ELEM_RAMinfo == null || ELEM_RAMinfo.Length < needed)
            {
                InfoText_1 = "Big Incbin: allocating memory info (" + pages.ToString() + " pages)...";
                ELEM_TopMemUse_OldVal = ELEM_TopMemUse;

                RamInfoDef[] temp = new RamInfoDef[Math.Max((ELEM_TopMemUse + 1) * 8192, needed)];
                if (ELEM_RAMinfo != null)
                {
                    Array.Copy(ELEM_RAMinfo, temp, Math.Min(ELEM_RAMinfo.Length, temp.Length));
                }
                ELEM_RAMinfo = temp;
            }

            // srcPos walks Data, rpg is the page being filled, dstOff the offset in that page, and
            // n counts chunks for the progress text.
            int srcPos = 0, rpg = AsmElemRampageArea[0], dstOff = ORG;
            int n = 0;
            while (srcPos < Delka)
            {
                InfoText_1 = "Big Incbin: page " + (n + 1).ToString() + " / " + pages.ToString() + "  (RPG " + rpg.ToString() + ")";
                
                // A chunk ends at the page end or the data end, whichever comes first.
                int chunk = Math.Min(8192 - dstOff, Delka - srcPos);
                int pageBaseAbs = rpg * 8192;

                // The profiler gets the chunk's first and last page offsets with the page's
                // location code; the last-byte note uses ProfLastId, which ProfRoutineNow has just
                // brought up to date.
                int rid = ProfRoutineNow(dstOff, Profiler.LocCode(5, rpg));
                if (chunk > 1) Profiler.NoteAddr(ProfLastId, dstOff + chunk - 1, Profiler.LocCode(5, rpg));
                // One info record is filled per chunk, and its RealAdress is set before each
                // byte's entry is stored.
                RamInfoDef info = new RamInfoDef();
                info.type = Type;
                info.Module = ErrorModule;
                info.LineInAsm = ErrorLine;
                info.RamPage = rpg;
                info.InstrUseLabel = LabelByUsed;
                info.RoutineId = rid;
                info.Protected = ProtectOverlaps;

                // Fill memory info for the chunk, stopping at a protected overlap.
                int effChunk = chunk;
                for (int i = 0; i < chunk; i++)
                {
                    int sadr = pageBaseAbs + dstOff + i;
                    // A protected entry whose type is not 255 stops the fill at that byte:
                    // effChunk is cut to the bytes already recorded, only those are copied, and
                    // the method returns true with StopCompiler set.
                    if (ELEM_RAMinfo[sadr].type != 255 && ELEM_RAMinfo[sadr].Protected == true)
                    {
                        AddError(ErrorLine, ErrorModule, "Element Memory address overlap (0)");
                        StopCompiler = true;
                        effChunk = i;
                        break;
                    }

                    info.RealAdress = dstOff + i;
                    ELEM_RAMinfo[sadr] = info;
                }

                // Block copy into page storage (only the bytes written before an overlap error).
                Buffer.BlockCopy(Data, srcPos, Element.eSRAM, pageBaseAbs + dstOff, effChunk);
                // AssembledBytes counts only the bytes actually copied.
                AssembledBytes += effChunk;

                if (StopCompiler)
                {
                    return true;
                }

                srcPos += chunk;
                dstOff += chunk;
                // Crossing a page end wraps dstOff to 0 in the next page.
                if (dstOff >= 8192)
                {
                    dstOff = 0;
                    rpg++;
                }
                n++;
            }

            // ORG and AsmElemRampageArea[0] point where assembly continues.
            ORG = dstOff;
            AsmElemRampageArea[0] = rpg;
            return true;
        }
    }
}
