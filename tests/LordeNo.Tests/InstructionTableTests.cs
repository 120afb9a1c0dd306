/*
 * Round-trips every entry of the seven opcode tables: it builds a byte sequence for each entry,
 * pokes all of them from 0x8000, decodes each one with EmuLib, and requires each decode to end
 * exactly where the next sequence begins. The decoded texts are then assembled as a project, and
 * memory must hold the same bytes, except that a text marked "*" must assemble to the first
 * encoding of that text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace LordeNo.Tests
{
    public class InstructionTableTests
    {
        [Fact]
        public void EveryTableEntryDecodesAndAssemblesBack()
        {
            // Each entry of the seven tables is written with displacement 0xED (-19), byte 0x12 and
            // word 0x1234, decoded by EmuLib, and the decoded texts are assembled again as main.asm.
            InstructionTable.LoadInstruction();
            AssemblerTests.Start48K();
            // The table index t chooses the prefix bytes: none, CB, DD, DD CB, ED, FD, FD CB.
            byte[][] prefix = { new byte[0], new byte[] { 0xCB }, new byte[] { 0xDD }, new byte[] { 0xDD, 0xCB }, new byte[] { 0xED }, new byte[] { 0xFD }, new byte[] { 0xFD, 0xCB } };
            var codes = new List<byte[]>();
            for (int t = 0; t < 7; t++)
                foreach (string line in InstructionTable.SeznamInstrukci[t].Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    byte op = Convert.ToByte(line.Substring(0, 2), 16);
                    string p = line.Substring(3);
                    // In the DD CB and FD CB tables the displacement comes before the opcode, so
                    // 0xED is added first and the opcode after it.
                    var c = new List<byte>(prefix[t]) { t == 3 || t == 6 ? (byte)0xED : op };
                    if (t == 3 || t == 6) c.Add(op); else if (p.Contains("+d")) c.Add(0xED);
                    if (p.Contains("nn")) c.AddRange(new byte[] { 0x34, 0x12 });
                    else if (p.Contains("n") || p.Contains("PC+e")) c.Add(0x12);
                    codes.Add(c.ToArray());
                }
            byte[] all = codes.SelectMany(c => c).ToArray();
            for (int i = 0; i < all.Length; i++) Z80.pokeb(0x8000 + i, all[i]);
            var texts = new List<string>();
            int adr = 0x8000;
            foreach (byte[] c in codes)
            {
                Disassembly d = EmuLib.Decode(adr, false, false);
                // adr is advanced by the built length before it is compared, so a decode that is
                // too short or too long fails at that entry.
                Assert.Equal(adr += c.Length, d.AdresaNasledujiciInstrukce);
                texts.Add(d.InstrukceDisassebled.Trim());
            }
            // A "*" entry is a second encoding of a text whose first encoding the assembler picks.
            var first = texts.Zip(codes, (s, c) => new { s, c }).Where(x => !x.s.EndsWith("*")).ToDictionary(x => x.s, x => x.c);
            byte[] expected = texts.SelectMany((s, i) => s.EndsWith("*") ? first[s.TrimEnd('*')] : codes[i]).ToArray();

            string[] lines = new[] { "org 32768" }.Concat(texts.Select(s => s.TrimEnd('*'))).Select(s => "\t" + s).ToArray();
            AssemblerTests.Assemble(AssemblerTests.Project("main.asm", string.Join("\n", lines) + "\n"));

            Assert.Empty(LnxCompiler.Chyby.Where(e => e.Priority == 0).Select(e => lines[e.Line - 1] + ": " + e.Description));
            Assert.Equal(expected, Enumerable.Range(0x8000, expected.Length).Select(a => Z80.peekB_Fast(a)));
        }
    }
}
