/*
 * Disassembles Z80 machine code from two emulated memories into text, and turns a BASIC text line
 * into tokenized bytes. Decode and GS_Decode read the opcode at an address and follow DD, FD, CB
 * and ED prefixes to pick one of the tables in InstructionTable.SeznamInstrukci. They then fill
 * the placeholders d, nn, n and PC+e from the following bytes, using LnxCompiler labels where
 * found. Both share the static HEX flag, which every HexNehex helper reads to choose hexadecimal
 * or decimal, and the static InstructionTable field, where each decoded instruction marks its
 * first byte 0 and its remaining bytes 255. The raw bytes of the last decode are left in AllInstr
 * or GS_AllInstr.
 */
using System;
using static LordeNo.LnxCompiler;

namespace LordeNo
{
    class EmuLib
    {
        /// <summary>
        /// When true, Decode looks up a label for the instruction address and, for 16-bit operands,
        /// for the operand; GS_Decode does not check it.
        /// </summary>
        public static bool showUsedLabels = true;
        /// <summary>
        /// Shared formatting switch read by every HexNehex helper; the three-argument Decode and
        /// GS_Decode overwrite it on each call, so the choice also affects later output from other
        /// callers.
        /// </summary>
        public static bool HEX = false;
        /// <summary>
        /// One entry per 64K address: a decoded instruction writes 0 at its first byte and 255 at
        /// each following byte, so the array tells instruction starts from operand bytes for
        /// whatever was last decoded there.
        /// </summary>
        public static int[] InstructionTable = new int[0x10000];
        /// <summary>
        /// Byte dump of the last Decode call, as HexNehex2 values each followed by a space; the
        /// opcode path resets it, while the DEFB and DEFW paths append to it.
        /// </summary>
        public static string AllInstr = "";
        /// <summary>
        /// Same byte dump for GS_Decode, reset at the start of each call.
        /// </summary>
        public static string GS_AllInstr = "";
        /// <summary>
        /// Builds a fixed-length byte line from Txt. At each position it tries every keyword in
        /// ZXspectrumForm.Basic48Code165 in order, and on the first match at the current text index
        /// it writes token f + 165 and skips the keyword. Otherwise it writes the character's code,
        /// and once the text is used up it pads with spaces (32). Example: the keyword at list
        /// index 2 matching at x gives byte 167.
        /// </summary>
        public static byte[] ChangeTokens(string Txt, int Len)
        {
            // x indexes the text and y the output; a token advances x by the keyword length but y
            // by only one.
            int x = 0;
            int y = 0;
            byte[] bPlus3Bytes = new byte[Len];
            while (y < Len)
            {
                byte bValue = 0;
                if (x < Txt.Length)
                {
                    for (int f = 0; f < ZXspectrumForm.Basic48Code165.Length; f++)
                    {
                        string t = ZXspectrumForm.Basic48Code165[f];
                        // While x is below Len - 1, a keyword matches only when followed by a
                        // space, and that space is consumed with it.
                        if (x < Len - 1) { t += " ";}
                        // IndexOf searching from x returns x only when the keyword starts exactly
                        // there; a match further on is ignored.
                        if (Txt.IndexOf(t, x) == x)
                        {
                            bValue = (byte)(f + 165);
                            x += t.Length;
                            break;
                        }
                    }
                }
                else { bValue = 32; }
                // Zero means no keyword matched, so the character itself is copied; the cast to
                // byte keeps only its low 8 bits.
                if (bValue == 0)
                {
                    bValue = (byte)Txt[x];
                    x++;
                }
                bPlus3Bytes[y++] = bValue;
            }

            return bPlus3Bytes;
        }

        /// <summary>
        /// Vrací dibassembly celé instrukce. 
        /// </summary>
        public static Disassembly Decode(int Address, bool ShowDEFB, bool AsHEX)
        {
            // Stores AsHEX in the shared HEX field before decoding, so the choice persists after
            // the call.
            HEX = AsHEX;
            return Decode(Address, ShowDEFB);
        }
        /// <summary>
        /// Vrací dibassembly celé instrukce. 
        /// </summary>
        public static Disassembly Decode(int Address, bool ShowDEFB)
        {
            // kt selects the opcode table: 0 plain, 1 CB, 2 DD, 3 DD CB, 4 ED, 5 FD, 6 FD CB.
            // Delka counts the instruction's bytes, and PC walks them masked to 16 bits, so reads
            // wrap from FFFF to 0.
            int kt = 0;
            int PC = Address;
            int Delka = 1;
            int value = Z80.peekB_Fast(PC);
            Disassembly Disass = new Disassembly();
            Disass.AdresaInstrukce = Address;
            if (showUsedLabels) Disass.Navesti = LnxCompiler.NavestiVvyhledatJmeno(Address, false, true, -1, -1);

            // Test na DEFB, DEFW a DEFM - pokud jsou nalezeny, vrací se dokončená disassemble
            int sri = TypePeekRamInfo(PC);
            // With ShowDEFB, the type code TypePeekRamInfo gives for this address overrides
            // decoding: 128 and 130 give a one-byte DEFB, 131 a one-character DEFB string, and 129
            // a two-byte DEFW. Each returns at once with the next address set.
            if (ShowDEFB)
            {
                switch (sri)
                {
                    case 128:
                    case 130:
                        {
                            string Navesti = LabelUsedIn(PC);
                            PC++;
                            // Addresses wrap at 16 bits, so a DEFB at FFFF gives a next address of
                            // 0.
                            PC &= 0xFFFF;
                            AllInstr += HexNehex2(value);
                            Disass.Instrukce = "DEFB " + HexNehex2(value);
                            Disass.AdresaNasledujiciInstrukce = PC;
                            Disass.InstrukceDisassebled = Disass.Instrukce;
                            return Disass;
                        }
                    case 131:
                        {
                            PC++;
                            PC &= 0xFFFF;
                            AllInstr += HexNehex2(value);

                            char CharDefm;
                            // Byte 127 is shown as ©; any other value goes straight through
                            // Convert.ToChar.
                            if (value == 127) CharDefm = '©'; else CharDefm = Convert.ToChar(value);
                            Disass.Instrukce = "DEFB \"" + CharDefm + "\"";
                            Disass.AdresaNasledujiciInstrukce = PC;
                            Disass.InstrukceDisassebled = Disass.Instrukce;
                            return Disass;
                        }
                    case 129:
                        {
                            string Navesti = LabelUsedIn(PC);
                            PC++;
                            PC &= 0xFFFF;
                            int value2 = Z80.peekB_Fast(PC);
                            PC++;
                            PC &= 0xFFFF;
                            AllInstr += HexNehex2(value) + " " + HexNehex2(value2);
                            // The word is little-endian: bytes 34 and 12 (hex) give 1234h. A label
                            // that LabelUsedIn finds for this address replaces the number.
                            if (Navesti == "")
                            {
                                Disass.Instrukce = "DEFW " + HexNehex2(value + (256 * value2));
                            }
                            else
                                Disass.Instrukce = "DEFW " + Navesti;
                            Disass.AdresaNasledujiciInstrukce = PC;
                            Disass.InstrukceDisassebled = Disass.Instrukce;
                            return Disass;
                        }

                }

            }
          
            // From here the opcode path starts a fresh byte dump, replacing anything left from an
            // earlier call.
            AllInstr = HexNehex2(value) + " ";
            // When a second DD or FD follows this FD, the first FD decodes alone as a one-byte
            // nop. The next address then points at the second prefix, so that prefix is decoded on
            // the next call.
            if (value == 0xFD)
            {
                kt = 5;
                PC++;
                PC &= 0xFFFF;
                value = Z80.peekB_Fast(PC);
                if (value == 0xDD || value == 0xFD)
                {
                    Disass.Instrukce = "nop";
                    Disass.AdresaNasledujiciInstrukce = PC;
                    Disass.InstrukceDisassebled = Disass.Instrukce;
                    return Disass;
                }
                AllInstr += HexNehex2(value) + " ";
                Delka++;
                // In FD CB the byte read next is the displacement, not the opcode; the opcode
                // follows it.
                if (value == 0xCB)
                {
                    kt = 6;
                    PC++;
                    PC &= 0xFFFF;
                    value = Z80.peekB_Fast(PC);
                    AllInstr += HexNehex2(value) + " ";
                    Delka++;
                }
            }
            // After the FD path, value holds the following byte. The kt tests keep a byte read
            // after a prefix (CB ED = SET 5,L, or a DD CB/FD CB displacement) from being taken as
            // a prefix.
            if (value == 0xDD && kt == 0)
            {
                // Same handling as the FD path, using tables 2 and 3.
                kt = 2;
                PC++;
                PC &= 0xFFFF;
                value = Z80.peekB_Fast(PC);
                if (value == 0xDD || value == 0xFD)
                {
                    Disass.Instrukce = "nop";
                    Disass.AdresaNasledujiciInstrukce = PC;
                    Disass.InstrukceDisassebled = Disass.Instrukce;
                    return Disass;
                }
                AllInstr += HexNehex2(value) + " ";
                Delka++;
                if (value == 0xCB)
                {
                    kt = 3;
                    PC++;
                    PC &= 0xFFFF;
                    value = Z80.peekB_Fast(PC);
                    AllInstr += HexNehex2(value) + " ";
                    Delka++;
                }
            }
            if (value == 0xCB && kt == 0)
            {
                kt = 1;
                PC++;
                PC &= 0xFFFF;
                value = Z80.peekB_Fast(PC);
                AllInstr += HexNehex2(value) + " ";
                Delka++;
            }
            // An ED after a lone DD or FD switches to table 4, replacing kt 2 or 5. After a CB
            // prefix the byte is already an opcode or displacement and is left alone.
            if (value == 0xED && kt != 1 && kt != 3 && kt != 6)
            {
                kt = 4;
                PC++;
                PC &= 0xFFFF;
                value = Z80.peekB_Fast(PC);
                AllInstr += HexNehex2(value) + " ";
                Delka++;
            }
            // The search key is the unpadded hex code followed by a tab: 0x05 gives "5\t" and 0xC3
            // gives "C3\t".
            string sValueHEX = value.ToString("X");
            int value2sms = -1;
            // For DD CB and FD CB the byte just read is the displacement; it is kept in value2sms
            // and the real opcode is read from the next address.
            if (kt == 3 || kt == 6)
            {
                value2sms = value;
                PC++;
                PC &= 0xFFFF;
                value = Z80.peekB_Fast(PC);
                sValueHEX = value.ToString("X");
            }
            int q = LordeNo.InstructionTable.SeznamInstrukci[kt].IndexOf(sValueHEX + "\t");  // vyhledaní operačního kodu v tabulce
            if (q >= 0)
            {
                q += 2;                                                 // nastavení ukazatele na disassemble instrukce

                // The text runs from q to the next carriage return; any tab it carries is removed
                // at the end of the method.
                int f = LordeNo.InstructionTable.SeznamInstrukci[kt].IndexOf("\r", q);
                Disass.Instrukce = LordeNo.InstructionTable.SeznamInstrukci[kt].Substring(q, f - q);
                Disass.InstrukceDisassebled = Disass.Instrukce;
                // The RST test expects one leading character before RST. In hex mode the restart
                // target is rebuilt from bits 3 to 5 of the opcode, e.g. FF & 38h gives RST 38,
                // and the h suffix goes only into InstrukceDisassebled.
                if (HEX && Disass.Instrukce.IndexOf("RST") == 1)
                {
                    Disass.Instrukce = "\tRST " + (value & 0x38).ToString("X2");
                    Disass.InstrukceDisassebled = Disass.Instrukce + "h";
                }
            }

            // Steps past the opcode, so PC now points at the first operand byte.
            PC++;
            PC &= 0xFFFF;
            // Every lowercase d in the text is treated as the displacement placeholder and
            // replaced.
            if (Disass.Instrukce.IndexOf("d") != -1)                                  // $dd $cb operace
            {
                // In DD CB and FD CB the displacement was read before the opcode. Only the opcode
                // byte is added to the dump here, and PC is not moved.
                if (kt == 3 || kt == 6)                 
                {
                    AllInstr += HexNehex2(value) + " ";
                    // The signed byte is shown as a magnitude with the sign in the text: 0xFE
                    // becomes 2, and every + in the text is turned into -.
                    if (value2sms > 127)
                    {
                        value2sms = 256 - value2sms;
                        Disass.Instrukce = Disass.Instrukce.Replace("+", "-");
                    }
                    Disass.Instrukce = Disass.Instrukce.Replace("d", HexNehex2(value2sms));
                    Disass.InstrukceDisassebled = Disass.Instrukce;
                    Delka++;
                }
                else
                {
                    // Other forms carry the displacement right after the opcode, so it is read
                    // here and PC advances past it.
                    int r = Z80.peekB_Fast(PC);
                    AllInstr += HexNehex2(r) + " ";
                    PC++;
                    PC &= 0xFFFF;
                    if (r > 127)
                    {
                        r = 256 - r;
                        Disass.Instrukce = Disass.Instrukce.Replace("+", "-");
                    }
                    Disass.Instrukce = Disass.Instrukce.Replace("d", HexNehex2(r));
                    Disass.InstrukceDisassebled = Disass.Instrukce;
                    Delka++;
                }
            }
            // Set once a 16-bit operand is filled, so that a lowercase n inside the inserted label
            // is not taken for an 8-bit placeholder.
            bool NNnakonec = false;
            if (Disass.Instrukce.IndexOf("nn") != -1)
            {
                // Little-endian operand, low byte first and high byte shifted left by 8: bytes 00
                // 40 give 4000h (16384).
                int r = Z80.peekB_Fast(PC);
                AllInstr += HexNehex2(r) + " ";
                PC++;
                PC &= 0xFFFF;
                int pamet = Z80.peekB_Fast(PC);
                r += pamet << 8;
                AllInstr += HexNehex2(pamet) + " ";
                PC++;
                PC &= 0xFFFF;
                string Label = "";

                // A label recorded as used at this instruction is preferred. When
                // NavestiHodnotuVvyhledat returns 9000000 for it, the label is looked up by
                // operand value instead, and an empty result falls back to four-digit formatting.
                if (showUsedLabels && RAMinfo != null)
                {
                    Label = LabelUsedIn(Address);    // nalezeno navěští s odkazem zde
                    if (Label == null) Label = "";
                    if (NavestiHodnotuVvyhledat(Label) == 9000000) Label = NavestiVvyhledatJmeno(r, false, false, -1, -1);


                }

                if (Label == "") Label = HexNehex4(r);

                // Instrukce shows the label, while InstrukceDisassebled always gets the decimal
                // value and JumpToAddress keeps the target.
                Disass.Instrukce = Disass.Instrukce.Replace("nn", Label);
                Disass.InstrukceDisassebled = Disass.InstrukceDisassebled.Replace("nn", r.ToString());
                Disass.JumpToAddress = r;
                NNnakonec = true;
                Delka += 2;
            }
            if (Disass.Instrukce.IndexOf("n") != -1 && !NNnakonec)
            {
                int r = Z80.peekB_Fast(PC);
                AllInstr += HexNehex2(r) + " ";
                PC++;
                PC &= 0xFFFF;
                string Label = "";
                // Unlike the 16-bit case, this lookup is not gated by showUsedLabels. When the
                // lookup returns 9000000, it falls back to the byte itself rather than a name
                // lookup.
                if (RAMinfo != null)
                {
                    Label = LabelUsedIn(Address);    // nalezeno navěští s odkazem zde
                    if (Label == null) Label = "";
                    if (NavestiHodnotuVvyhledat(Label) == 9000000) Label = HexNehex2(r);
                }

                if (Label == "") Label = HexNehex2(r);
                // Replace changes every lowercase n in the text.
                Disass.Instrukce = Disass.Instrukce.Replace("n", Label);
                Disass.InstrukceDisassebled = Disass.InstrukceDisassebled.Replace("n", r.ToString());
                NNnakonec = true;
                Delka++;
            }
            if (Disass.Instrukce.IndexOf("PC+e") != -1)
            {
                int r = Z80.peekB_Fast(PC);
                AllInstr += HexNehex2(r) + " ";
                PC++;
                PC &= 0xFFFF;
                // Sign-extends the offset relative to the address after it: a JR at 8000h with
                // offset FE gives 8002h + 254 - 256 = 8000h.
                int AddressJump = PC + r - ((r & 0x80) << 1);
                // A backward jump below zero wraps: PC 2 with offset 80h gives 2 + 128 - 256 =
                // -126, stored as 65410.
                if (AddressJump < 0) AddressJump += 65536;
                string Label = LnxCompiler.NavestiVvyhledatJmeno(AddressJump, false, false, -1, -1);
                if (Label == "") Label = HexNehex4(AddressJump);
                Disass.Instrukce = Disass.Instrukce.Replace("PC+e", Label);
                Disass.InstrukceDisassebled = Disass.InstrukceDisassebled.Replace("PC+e", AddressJump.ToString());
                Disass.JumpToAddress = AddressJump;
                Delka++;
            }
            
            // Marks the bytes just decoded: the first with 0 and each of the other Delka - 1 bytes
            // with 255, wrapping at FFFF. Address is reused as the cursor, so nothing after this
            // may rely on its starting value.
            int r2 = (Delka - 1);

            InstructionTable[Address] = 0;
            for (; r2 > 0; r2--)
            {
                Address++;
                Address &= 0xFFFF;
                InstructionTable[Address] = 255;
            }
            // Tabs from the table text and from the rebuilt RST string are stripped from both
            // forms.
            Disass.InstrukceDisassebled = Disass.InstrukceDisassebled.Replace("\t", "");
            Disass.Instrukce = Disass.Instrukce.Replace("\t", "");
            // PC now sits one past the last byte consumed, which callers can pass as the start of
            // the next decode.
            Disass.AdresaNasledujiciInstrukce = PC;
            return Disass;
        }



        /// <summary>
        /// Same decoder as Decode, but it reads through GS_Z80.peekb_debug and writes GS_AllInstr.
        /// It always looks up the address label, has no DEFB or DEFW handling, sets HEX from AsHEX
        /// and marks the same shared InstructionTable field.
        /// </summary>
        public static Disassembly GS_Decode(int Address, bool AsHEX)
        {
            HEX = AsHEX;
            int kt = 0;
            int PC = Address;
            int Delka = 1;
            int value = GS_Z80.peekb_debug(PC);
            Disassembly Disass = new Disassembly();
            Disass.AdresaInstrukce = Address;
            Disass.Navesti = LnxCompiler.NavestiVvyhledatJmeno(Address, false, true, -1, -1);


            GS_AllInstr = HexNehex2(value) + " ";
            if (value == 0xFD)
            {
                kt = 5;
                PC++;
                PC &= 0xFFFF;
                value = GS_Z80.peekb_debug(PC);
                if (value == 0xDD || value == 0xFD)
                {
                    Disass.Instrukce = "nop";
                    Disass.AdresaNasledujiciInstrukce = PC;
                    Disass.InstrukceDisassebled = Disass.Instrukce;
                    return Disass;
                }
                GS_AllInstr += HexNehex2(value) + " ";
                Delka++;
                if (value == 0xCB)
                {
                    kt = 6;
                    PC++;
                    PC &= 0xFFFF;
                    value = GS_Z80.peekb_debug(PC);
                    GS_AllInstr += HexNehex2(value) + " ";
                    Delka++;
                }
            }
            if (value == 0xDD && kt == 0)
            {
                kt = 2;
                PC++;
                PC &= 0xFFFF;
                value = GS_Z80.peekb_debug(PC);
                if (value == 0xDD || value == 0xFD)
                {
                    Disass.Instrukce = "nop";
                    Disass.AdresaNasledujiciInstrukce = PC;
                    Disass.InstrukceDisassebled = Disass.Instrukce;
                    return Disass;
                }
                GS_AllInstr += HexNehex2(value) + " ";
                Delka++;
                if (value == 0xCB)
                {
                    kt = 3;
                    PC++;
                    PC &= 0xFFFF;
                    value = GS_Z80.peekb_debug(PC);
                    GS_AllInstr += HexNehex2(value) + " ";
                    Delka++;
                }
            }
            if (value == 0xCB && kt == 0)
            {
                kt = 1;
                PC++;
                PC &= 0xFFFF;
                value = GS_Z80.peekb_debug(PC);
                GS_AllInstr += HexNehex2(value) + " ";
                Delka++;
            }
            if (value == 0xED && kt != 1 && kt != 3 && kt != 6)
            {
                kt = 4;
                PC++;
                PC &= 0xFFFF;
                value = GS_Z80.peekb_debug(PC);
                GS_AllInstr += HexNehex2(value) + " ";
                Delka++;
            }
            string sValueHEX = value.ToString("X");
            int value2sms = -1;
            if (kt == 3 || kt == 6)
            {
                value2sms = value;
                PC++;
                PC &= 0xFFFF;
                value = GS_Z80.peekb_debug(PC);
                sValueHEX = value.ToString("X");
            }
            int q = LordeNo.InstructionTable.SeznamInstrukci[kt].IndexOf(sValueHEX + "\t");  // vyhledaní operačního kodu v tabulce
            if (q >= 0)
            {
                q += 2;                                                 // nastavení ukazatele na disassemble instrukce

                int f = LordeNo.InstructionTable.SeznamInstrukci[kt].IndexOf("\r", q);
                Disass.Instrukce = LordeNo.InstructionTable.SeznamInstrukci[kt].Substring(q, f - q);
                Disass.InstrukceDisassebled = Disass.Instrukce;
                if (HEX && Disass.Instrukce.IndexOf("RST") == 1)
                {
                    Disass.Instrukce = "\tRST " + (value & 0x38).ToString("X2");
                    Disass.InstrukceDisassebled = Disass.Instrukce + "h";
                }
            }

            PC++;
            PC &= 0xFFFF;
            // Placeholder filling from here matches Decode step for step, with the same sign,
            // byte-order and label rules.
            if (Disass.Instrukce.IndexOf("d") != -1)                                  // $dd $cb operace
            {
                if (kt == 3 || kt == 6)
                {
                    GS_AllInstr += HexNehex2(value) + " ";
                    if (value2sms > 127)
                    {
                        value2sms = 256 - value2sms;
                        Disass.Instrukce = Disass.Instrukce.Replace("+", "-");
                    }
                    Disass.Instrukce = Disass.Instrukce.Replace("d", HexNehex2(value2sms));
                    Disass.InstrukceDisassebled = Disass.Instrukce;
                    Delka++;
                }
                else
                {
                    int r = GS_Z80.peekb_debug(PC);
                    GS_AllInstr += HexNehex2(r) + " ";
                    PC++;
                    PC &= 0xFFFF;
                    if (r > 127)
                    {
                        r = 256 - r;
                        Disass.Instrukce = Disass.Instrukce.Replace("+", "-");
                    }
                    Disass.Instrukce = Disass.Instrukce.Replace("d", HexNehex2(r));
                    Disass.InstrukceDisassebled = Disass.Instrukce;
                    Delka++;
                }
            }
            bool NNnakonec = false;
            if (Disass.Instrukce.IndexOf("nn") != -1)
            {
                int r = GS_Z80.peekb_debug(PC);
                GS_AllInstr += HexNehex2(r) + " ";
                PC++;
                PC &= 0xFFFF;
                int pamet = GS_Z80.peekb_debug(PC);
                r += pamet << 8;
                GS_AllInstr += HexNehex2(pamet) + " ";
                PC++;
                PC &= 0xFFFF;
                string Label = "";
                // Here the label search is not gated by showUsedLabels.
                if (RAMinfo != null)
                {
                    Label = LabelUsedIn(Address);    // nalezeno navěští s odkazem zde
                    if (Label == null) Label = "";
                    if (NavestiHodnotuVvyhledat(Label) == 9000000) Label = NavestiVvyhledatJmeno(r, false, false, -1, -1);
                }

                if (Label == "") Label = HexNehex4(r);

                Disass.Instrukce = Disass.Instrukce.Replace("nn", Label);
                Disass.InstrukceDisassebled = Disass.InstrukceDisassebled.Replace("nn", r.ToString());
                Disass.JumpToAddress = r;
                NNnakonec = true;
                Delka += 2;
            }
            if (Disass.Instrukce.IndexOf("n") != -1 && !NNnakonec)
            {
                int r = GS_Z80.peekb_debug(PC);
                GS_AllInstr += HexNehex2(r) + " ";
                PC++;
                PC &= 0xFFFF;
                string Label = "";
                if (RAMinfo != null)
                {
                    Label = LabelUsedIn(Address);    // nalezeno navěští s odkazem zde
                    if (Label == null) Label = "";
                    if (NavestiHodnotuVvyhledat(Label) == 9000000) Label = HexNehex2(r);
                }

                if (Label == "") Label = HexNehex2(r);

                Disass.Instrukce = Disass.Instrukce.Replace("n", Label);
                Disass.InstrukceDisassebled = Disass.InstrukceDisassebled.Replace("n", r.ToString());
                NNnakonec = true;
                Delka++;
            }
            if (Disass.Instrukce.IndexOf("PC+e") != -1)
            {
                int r = GS_Z80.peekb_debug(PC);
                GS_AllInstr += HexNehex2(r) + " ";
                PC++;
                PC &= 0xFFFF;
                int AddressJump = PC + r - ((r & 0x80) << 1);
                if (AddressJump < 0) AddressJump += 65536;
                string Label = LnxCompiler.NavestiVvyhledatJmeno(AddressJump, false, false, -1, -1);
                if (Label == "") Label = HexNehex4(AddressJump);
                Disass.Instrukce = Disass.Instrukce.Replace("PC+e", Label);
                Disass.InstrukceDisassebled = Disass.InstrukceDisassebled.Replace("PC+e", AddressJump.ToString());
                Disass.JumpToAddress = AddressJump;

                Delka++;
            }
            
            // Bytes are marked in the same array Decode uses, so decoding either memory overwrites
            // the marks left by the other.
            int r2 = (Delka - 1);

            InstructionTable[Address] = 0;
            for (; r2 > 0; r2--)
            {
                Address++;
                Address &= 0xFFFF;
                InstructionTable[Address] = 255;
            }
            Disass.InstrukceDisassebled = Disass.InstrukceDisassebled.Replace("\t","");
            Disass.Instrukce = Disass.Instrukce.Replace("\t","");
            Disass.AdresaNasledujiciInstrukce = PC;
            return Disass;
        }

        /// <summary>
        /// Unpadded hex or decimal according to HEX: 255 gives FF or 255.
        /// </summary>
        public static string HexNehex(int Numero)
        {
            if (HEX) return Numero.ToString("X");
            else return Numero.ToString();
        }
        /// <summary>
        /// Hex output gets an h suffix, decimal none: 16 gives 10h or 16.
        /// </summary>
        public static string HexNehexH(int Numero)
        {
            if (HEX) return Numero.ToString("X") + "h";
            else return Numero.ToString();
        }

        /// <summary>
        /// Five characters for 16-bit values: hex as a space plus four digits (" 00FF"), decimal
        /// right-aligned in a space-padded field ("  255").
        /// </summary>
        public static string HexNehexSpc(int Numero)
        {
            if (HEX) return " " + Numero.ToString("X4");
            else return StringExtensions.Right("    " + Numero.ToString(), 5);
        }
        /// <summary>
        /// Four hex digits with leading zeros, e.g. 0010; decimal is unpadded.
        /// </summary>
        public static string HexNehex4(int Numero)
        {
            if (HEX) return Numero.ToString("X4");
            else return Numero.ToString();
        }
        /// <summary>
        /// Two hex digits, e.g. 0A, or plain decimal; used for single bytes throughout the byte
        /// dumps.
        /// </summary>
        public static string HexNehex2(int Numero)
        {
            if (HEX) return Numero.ToString("X2");
            else return Numero.ToString();
        }
    }
}
