/*
 * Reads an assembler module line by line, strips its comments and passes each statement through
 * DoLine. DoLine first settles the conditional directives, then handles the other directives, equ
 * definitions, labels, macro calls and text includes, and appends what remains to AsmCode through
 * Emit. Pass1 calls itself for each included .asm or .slb file, and OpenModules stops include
 * cycles. The Cond stack, InBlock, InComment and the macro being recorded are fields, so their
 * state carries across lines and included modules. The outermost call resets ExtMemRun and, at the
 * end, reports anything still left open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static LordeNo.LnxCompiler;

namespace LordeNo
{
    /// <summary>
    /// Pass 1 of the assembler. It reads main.asm and the modules it includes into AsmCode, one
    /// statement per line with comments removed: "label: instr" is split, text includes (.asm,
    /// .slb) are inlined, #macro bodies expanded, #if/#else/#endif resolved, { } and #ifused blocks
    /// marked (their lines IfUsed = false until a label inside is used), #region/#color listed,
    /// #extmem carried out and #bpl images converted. Every label is registered here; the later
    /// passes only give values.
    /// </summary>
    class AutoPass1
    {
        // Words that are not a label even at column 0.
        static readonly HashSet<string> Keywords = new HashSet<string>((
            "nop ld inc dec add adc sub sbc and or xor cp rlca rrca rla rra daa cpl scf ccf halt ex exx djnz jr jp call " +
            "ret reti retn rst push pop di ei im in out ini ind inir indr outi outd otir otdr ldi ldd ldir lddr cpi cpd " +
            "cpir cpdr neg rld rrd rlc rrc rl rr sla sra sll sli srl bit res set org put orgt orgb include incbin ent db " +
            "defb dm defm dw defw ds defs dg defg hfill fill align equ").Split(' '));

        /// <summary>
        /// Lower-cased keys of the modules now being read, from the root down to the current
        /// include; a key already here means the include is recursive.
        /// </summary>
        readonly List<string> OpenModules = new List<string>();
        // Open #if / #ifused entries: Parent = lines were taken where it began, Taken = its condition.
        readonly List<(bool Parent, bool Taken, bool IfUsed, bool Else, string Module, int Line)> Cond = new List<(bool, bool, bool, bool, string, int)>();
        /// <summary>
        /// Keys are label names given to #ExtMem allocations, compared without case, so a later
        /// "#ExtMem Start" can find the RPG and GID by name; allocating the same name again
        /// overwrites the entry.
        /// </summary>
        readonly Dictionary<string, ExtMem_def> ExtMemAlloc = new Dictionary<string, ExtMem_def>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// While this is non-null, every line goes into its body instead of being processed; the
        /// module and line are kept for the "#macro without #endm" error.
        /// </summary>
        MakroDef Recording;
        string RecordingModule;
        int RecordingLine;
        bool InBlock;       // inside { } (or #ifused)
        bool InComment;     // inside /* */

        /// <summary>
        /// Only the top entry is tested, because Parent already holds the state of every outer
        /// level. For example, "#if 0" pushes Taken false and Else false, so lines are skipped;
        /// after "#else", Else is true and lines are taken again.
        /// </summary>
        bool Active => Cond.Count == 0 || (Cond[Cond.Count - 1].Parent && (Cond[Cond.Count - 1].IfUsed || Cond[Cond.Count - 1].Taken != Cond[Cond.Count - 1].Else));

        public bool Pass1(string module, string callerModule, int callerLine)
        {
            // Only the call made with no modules open resets ExtMemRun and runs the final checks.
            bool root = OpenModules.Count == 0;
            if (root) ExtMemRun = null;
            string key = module.ToLower();
            // The key is lower-cased, so an include is caught as recursive whatever case its name
            // is written in.
            if (OpenModules.Contains(key))
            {
                AddError(callerLine, callerModule, "Recursive include (" + module + ")");
                return false;
            }
            string text = LoadModule(module, callerLine, callerModule);
            if (text == null)
            {
                // A missing module is reported only when the compiler has not already stopped.
                if (!StopCompiler) AddError(callerLine, callerModule, "Module \"" + module + "\" not found");
                return false;
            }

            OpenModules.Add(key);
            // Removing CR lets CRLF and LF files split the same way; line numbers given to DoLine
            // are one-based.
            string[] lines = text.Replace("\r", "").Split('\n');
            for (int n = 0; n < lines.Length && !StopCompiler; n++)
            {
                CelkemLines++;
                // Each source line starts at macro depth 0.
                DoLine(Decomment(lines[n]), key, n + 1, 0);
            }
            InComment = false;
            OpenModules.Remove(key);

            if (root)
            {
                if (Recording != null) AddError(RecordingLine, RecordingModule, "#macro without #endm");
                // Every #if still open is reported at its own module and line.
                foreach (var c in Cond) AddError(c.Line, c.Module, "#if without #endif");
                // An open { is reported only when no conditions remain open, because an open
                // #ifused also leaves InBlock set.
                if (InBlock && Cond.Count == 0) AddError(-1, key, "{ without }");
                IfUsedSet = true;
            }
            // The include branch of DoLine ignores this result; only the root caller sees it.
            return (Pass_error & Pass_E_SomeErrors) == 0 && !StopCompiler;
        }

        /// <summary>
        /// Removes ";" and "//" comments and /* */ blocks, and trailing blanks.
        /// </summary>
        string Decomment(string s)
        {
            if (InComment)
            {
                int e = s.IndexOf("*/");
                if (e == -1) return "";
                InComment = false;
                // A tab replaces the dropped text, so what follows the comment is not read as a
                // label at column 0.
                s = "\t" + s.Substring(e + 2);
            }
            int p = GetRealPoznamkaPos(s);
            int b = s.IndexOf("/*");
            if (b != -1 && (p == -1 || b < p))
            {
                int e = s.IndexOf("*/", b + 2);
                if (e == -1)
                {
                    InComment = true;
                    return s.Left(b).TrimEnd();
                }
                return Decomment(s.Left(b) + " " + s.Substring(e + 2));
            }
            if (p != -1) s = s.Left(p);
            return s.TrimEnd();
        }

        void DoLine(string s, string module, int line, int depth)
        {
            string bp = "";
            // The leading ● is taken off before parsing and put back on the first line emitted, so
            // it stays with its statement.
            if (s.Left(1) == "●")
            {
                bp = "●";
                s = s.Substring(1);
            }
            string[] t = Tokenize(s);
            if (t.Length == 0) return;
            string w0 = t[0].ToLower();

            // A macro body is stored as it stands, to be read at each use.
            if (Recording != null)
            {
                if (w0 == "#endm")
                {
                    Makra.Add(Recording);
                    Recording = null;
                }
                else Recording.Lines.Add(bp + s);
                return;
            }

            // The conditional directives are handled even in skipped code, so their nesting is
            // still counted.
            switch (w0)
            {
                case "#if":
                    {
                        bool taken = false;
                        // In skipped code the condition is not evaluated; the entry is pushed with
                        // Parent false, so its #else is skipped as well.
                        if (Active)
                        {
                            int v = ERR_BezHodnoty;
                            if (t.Length > 1) v = DecodeNN(string.Join(" ", t, 1, t.Length - 1), line, module);
                            // A missing expression, or a value at or above ERR_BezHodnoty, is
                            // reported and the branch is not taken.
                            if (v >= ERR_BezHodnoty) AddError(line, module, "#if: bad value");
                            taken = v != 0 && v < ERR_BezHodnoty;
                        }
                        Cond.Add((Active, taken, false, false, module, line));
                        return;
                    }
                case "#ifused":
                    // The block is opened only in active code, and #endif closes it only when
                    // Parent is true, so the two always match.
                    if (Active) Brace("{", module, line);
                    Cond.Add((Active, true, true, false, module, line));
                    return;
                case "#else":
                    // #else is refused for #ifused and for a second #else on the same #if.
                    if (Cond.Count == 0 || Cond[Cond.Count - 1].IfUsed || Cond[Cond.Count - 1].Else)
                        AddError(line, module, "#else without #if");
                    else
                    {
                        // The tuple is a copy, so it is changed and then written back into the
                        // list.
                        var c = Cond[Cond.Count - 1];
                        c.Else = true;
                        Cond[Cond.Count - 1] = c;
                    }
                    return;
                case "#endif":
                    if (Cond.Count == 0)
                    {
                        AddError(line, module, "#endif without #if");
                        return;
                    }
                    var top = Cond[Cond.Count - 1];
                    Cond.RemoveAt(Cond.Count - 1);
                    if (top.IfUsed && top.Parent) Brace("}", module, line);
                    return;
            }
            if (!Active) return;

            switch (w0)
            {
                case "#macro":
                    if (t.Length < 2) AddError(line, module, "#macro without name");
                    else StartMacro(t[1], t.Skip(2), module, line);
                    return;
                case "#endm":
                    AddError(line, module, "#endm without #macro");
                    return;
                case "#region":
                case "#color":
                    // The region text is whatever follows the directive word.
                    AddRegion(module, line, s.Trim().Substring(t[0].Length).Trim());
                    return;
                case "#endregion":
                case "#endcolor":
                    return;
                case "#extmem":
                    ExtMemLine(t, s, module, line);
                    return;
                case "#bpl":
                    if (t.Length > 1)
                    {
                        string b1 = t[1].ToLower(), err = "";
                        // lp and rp go to BplTools.Lp, pal and palbgr pass unchecked, and every
                        // other word goes to Prepare. The break lets the line still be emitted
                        // below.
                        if (!(b1 == "lp" || b1 == "rp" ? BplTools.Lp(t, true, out err) : b1 == "pal" || b1 == "palbgr" || BplTools.Prepare(t, out err)))
                            AddError(line, module, err);
                    }
                    break;
                case "{":
                case "}":
                    Brace(w0, module, line);
                    // The text after the brace is processed again behind a tab so it is not taken
                    // as a label; for example, "{ ld a,1" continues as "\t ld a,1".
                    DoLine("\t" + s.Trim().Substring(1), module, line, depth);
                    return;
            }

            // name equ value (also "name: equ value")
            if (t.Length > 1 && t[1].ToLower() == "equ")
            {
                string name = t[0].TrimEnd(':');
                string expr = string.Join(" ", t, 2, t.Length - 2);
                int v;
                // The value is computed now. Failure or an exception stores ERR_BezHodnoty, and
                // the expression text stays in the emitted line.
                try { v = DecodeNN(expr, -1, ""); } catch { v = ERR_BezHodnoty; }
                AddLabel(name, true, v >= ERR_BezHodnoty ? ERR_BezHodnoty : v, module, line);
                Emit(bp + name + "\tequ\t" + expr, module, line);
                return;
            }

            MakroDef m = FindMakro(w0);
            int colon = t[0].IndexOf(':');
            bool col0 = s[0] != ' ' && s[0] != '\t';
            // A word is a label if it has a colon after its first character, or if it stands at
            // column 0 and is not a macro, a # directive or a keyword. For example, "loop ld a,1"
            // at column 0 defines loop, while "\tloop" is a macro call or an instruction.
            if (colon > 0 || (col0 && m == null && w0[0] != '#' && !Keywords.Contains(w0)))
            {
                string name = colon > 0 ? t[0].Left(colon) : t[0];
                string rest = s.Substring(s.IndexOf(t[0]) + (colon > 0 ? colon + 1 : t[0].Length)).Trim();
                string[] rt = Tokenize(rest);
                string r0 = rt.Length > 0 ? rt[0].ToLower() : "";
                if (r0 == "#macro")
                {
                    StartMacro(name, rt.Skip(1), module, line);
                    return;
                }
                // The block opens before its label, so a use of the label finds the "{" above it.
                if (r0 == "#ifused" || r0 == "{")
                {
                    // This code runs only when Active, so the entry is pushed with Parent true.
                    if (r0 == "#ifused") Cond.Add((true, true, true, false, module, line));
                    Brace("{", module, line);
                    rest = rest.Substring(rt[0].Length);
                }
                int before = AsmCode.Length;
                AddLabel(name, false, ERR_BezHodnoty, module, line);
                Emit(bp + name + ":", module, line);
                // If the label line was emitted, the ● went with it and is not repeated on the
                // rest of the line.
                if (AsmCode.Length > before) bp = "";
                // The rest of the line is passed again behind a tab, so its first word is not read
                // as a second label.
                if (rest.Trim() != "") DoLine(bp + "\t" + rest.Trim(), module, line, depth);
                return;
            }

            if (m != null)
            {
                Expand(m, s.Trim().Substring(t[0].Length), bp, module, line, depth);
                return;
            }

            if (w0 == "include")
            {
                // The file name is the text between the first two double quotes; with no quotes it
                // is "" and the line is emitted as it stands.
                int q1 = s.IndexOf('"'), q2 = q1 == -1 ? -1 : s.IndexOf('"', q1 + 1);
                string file = q2 == -1 ? "" : s.Substring(q1 + 1, q2 - q1 - 1);
                string ext = file.Length > 4 ? file.Right(4).ToLower() : "";
                // Only .asm and .slb files are inlined; any other include line is emitted for the
                // later passes.
                if (ext == ".asm" || ext == ".slb")
                {
                    Pass1(file, module, line);
                    return;
                }
            }
            Emit(bp + s, module, line);
        }

        void Emit(string text, string module, int line)
        {
            // Lines outside a block always count. Inside one they start with IfUsed false.
            AddAsmLine(new CodeLineDef { Text = text, Module = module, Line = line, IfUsed = !InBlock });
        }

        void Brace(string b, string module, int line)
        {
            // Blocks do not nest: a { inside a block, or a } outside one, is reported and changes
            // nothing.
            if ((b == "{") == InBlock)
            {
                AddError(line, module, b == "{" ? "Nested { } block" : "} without {");
                return;
            }
            InBlock = b == "{";
            IfUsedSet = !InBlock;
            // The brace itself is emitted as a marker line that never counts as used.
            AddAsmLine(new CodeLineDef { Text = b, Module = module, Line = line, IfUsed = false });
        }

        /// <summary>
        /// Registers a label the way PassN will name it: ".x" is local to the last global label.
        /// </summary>
        void AddLabel(string name, bool isEqu, int value, string module, int line)
        {
            // Only a leading ! sets the priority prefix, but every ! is removed from the name.
            string prio = name.Left(1) == "!" ? "!" : "";
            string full = name.Replace("!", "");
            string parent = "";
            // After global "main", ".x" becomes "main.x" with parent "main". Only non-equ globals
            // change MasterLabel, so an equ does not start a new scope.
            if (full.Left(1) == ".")
            {
                parent = MasterLabel;
                full = MasterLabel + full;
            }
            else if (!isEqu) MasterLabel = full;

            // The duplicate check ignores !, so "!a" and "a" clash.
            if (NavestiVvyhledatIndexBezOhleduNaVykricnik(full) != -1)
            {
                AddError(line, module, "Label \"" + full + "\" already defined");
                return;
            }
            // Return codes 1 to 3 are turned into messages; any other code adds no error.
            switch (NavestiAdd(prio + full, isEqu, 0, 0, line, module, value, AsmCode.Length, parent))
            {
                case 1: AddError(line, module, "Reserved word used as label (" + full + ")"); break;
                case 2: AddError(line, module, "Label must start with a letter (" + full + ")"); break;
                case 3: AddError(line, module, "Label reads as a hex number (" + full + ")"); break;
            }
        }

        MakroDef FindMakro(string name)
        {
            // The match is exact: StartMacro stores lower-case names, and DoLine looks them up
            // with the lower-cased first word.
            return Makra.FirstOrDefault(x => x.Name == name);
        }

        void StartMacro(string name, IEnumerable<string> pars, string module, int line)
        {
            name = name.TrimEnd(':').ToLower();
            // A duplicate is reported but still recorded. It is appended at #endm, so FindMakro
            // keeps finding the first definition.
            if (FindMakro(name) != null) AddError(line, module, "Macro \"" + name + "\" already defined");
            // Comma tokens are dropped, so "#macro m a, b" gets the parameters a and b.
            Recording = new MakroDef { Name = name, Params = pars.Where(p => p != ",").ToArray() };
            RecordingModule = module;
            RecordingLine = line;
        }

        /// <summary>
        /// Puts the arguments in place of the parameters and gives each label of the body a name
        /// of its own (".name_N", local to the label in force at the call, or "MN_name_N" before
        /// any label; N from MakroLabel), so a macro can be used many times. The lines keep the
        /// module and line of the call.
        /// </summary>
        void Expand(MakroDef m, string argText, string bp, string module, int line, int depth)
        {
            // The depth limit stops a macro that calls itself from expanding without end.
            if (depth > 16)
            {
                AddError(line, module, "Macro nesting too deep (" + m.Name + ")");
                return;
            }
            List<string> args = SplitArgs(argText);
            if (args.Count != m.Params.Length)
            {
                AddError(line, module, "Macro \"" + m.Name + "\" needs " + m.Params.Length + " parameter(s)");
                return;
            }
            // Each expansion gets its own id, which keeps its renamed labels apart from those of
            // other expansions.
            int id = MakroLabel++;
            string saveFrom = MasterLabelFromMacro;
            // The outer value is saved and restored, so a nested expansion does not change the
            // scope of the expansion around it.
            MasterLabelFromMacro = MasterLabel;
            var labels = new List<string>();
            foreach (string b in m.Lines)
            {
                // The first scan collects the body's labels: words before a colon, or column-0
                // words that are not keywords or equ names. Lines starting with # are skipped.
                string body = b.Replace("●", "");
                string[] bt = Tokenize(body);
                if (bt.Length == 0 || bt[0].Left(1) == "#") continue;
                int c = bt[0].IndexOf(':');
                if (c > 0) labels.Add(bt[0].Left(c));
                else if (body.Left(1) != "\t" && body.Left(1) != " " && !Keywords.Contains(bt[0].ToLower()) && (bt.Length < 2 || bt[1].ToLower() != "equ"))
                    labels.Add(bt[0]);
            }
            foreach (string b in m.Lines)
            {
                string x = b;
                for (int p = 0; p < args.Count; p++)
                    x = Regex.Replace(x, @"(?<![\w.!@])" + Regex.Escape(m.Params[p]) + @"(?![\w])", args[p].Replace("$", "$$"), RegexOptions.IgnoreCase);
                foreach (string l in labels)
                    x = Regex.Replace(x, @"(?<![\w.!@])" + Regex.Escape(l) + @"(?![\w.])", (MasterLabelFromMacro == "" ? "M" + id + "_" : ".") + l.TrimStart('.') + "_" + id, RegexOptions.IgnoreCase);
                // Each line goes back through DoLine one level deeper, so macros inside the body
                // expand too; only the first line gets the ●.
                DoLine(bp + x, module, line, depth + 1);
                bp = "";
                if (StopCompiler) break;
            }
            MasterLabelFromMacro = saveFrom;
        }

        static List<string> SplitArgs(string text)
        {
            var args = new List<string>();
            if (text.Trim() == "") return args;
            int level = 0, start = 0;
            bool quote = false;
            // The loop runs one step past the end to add the last argument. Commas inside brackets
            // or quotes do not split, so a,(b,c),"x,y" gives three arguments; empty text gives
            // none.
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || (text[i] == ',' && level == 0 && !quote))
                {
                    args.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
                else if (text[i] == '"') quote = !quote;
                else if (!quote && text[i] == '(') level++;
                else if (!quote && text[i] == ')') level--;
            }
            return args;
        }

        /// <summary>
        /// #ExtMem Reset | #ExtMem [Allocate] label size ["sign"] | #ExtMem Start ZnAn len label
        /// </summary>
        void ExtMemLine(string[] t, string s, string module, int line)
        {
            string w1 = t.Length > 1 ? t[1].ToLower() : "";
            // Other models dispose eSRAM, so ExtMem would index an empty array in the compile thread.
            if (ULA.SelectedModel != ULA.ModelElement) { AddError(line, module, "Element disabled"); return; }
            if (w1 == "reset")
            {
                if (!ExtMem.Reset()) AddError(line, module, ExtMem.Error_text);
                return;
            }
            if (w1 == "start")
            {
                // The zone token must be z0 to z3 followed by a0 or a1; for example, "z2a1" gives
                // zone 2 and area 1. t[4] must name an earlier allocation.
                Match z = t.Length > 4 ? Regex.Match(t[2], "^z([0-3])a([01])$", RegexOptions.IgnoreCase) : Match.Empty;
                if (!z.Success || !ExtMemAlloc.TryGetValue(t[4], out ExtMem_def a))
                {
                    AddError(line, module, "#ExtMem Start: bad parameters");
                    return;
                }
                int len = DecodeNN(t[3], line, module);
                if (len >= ERR_BezHodnoty) return;
                ExtMemRun = new ExtMem_def { Zone = z.Groups[1].Value[0] - '0', Area = z.Groups[2].Value[0] - '0', RPG = a.RPG, Len = len, GID = a.GID };
                return;
            }
            // The word Allocate is optional, so the label is at t[1] or t[2] and the size follows
            // it.
            int i = w1 == "allocate" ? 2 : 1;
            if (t.Length < i + 2)
            {
                AddError(line, module, "#ExtMem: bad parameters");
                return;
            }
            int size = DecodeNN(t[i + 1], line, module);
            if (size >= ERR_BezHodnoty) return;
            int q = s.IndexOf('"');
            // The sign is the text between the first pair of double quotes, or "" when there is
            // none.
            string sign = q == -1 ? "" : s.Substring(q + 1).Split('"')[0];
            int gid = ExtMem.Allocate(size, sign, out int rpg);
            if (gid == -1)
            {
                AddError(line, module, ExtMem.Error_text);
                return;
            }
            // The allocation is kept for "#ExtMem Start", and the name becomes an equ label whose
            // value is the RPG.
            ExtMemAlloc[t[i]] = new ExtMem_def { RPG = rpg, GID = gid };
            AddLabel(t[i], true, rpg, module, line);
        }
    }
}
