using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace LordeNo.Tests
{
    [Collection("Emulated machine")]
    public class InstructionTableTests
    {
        [Fact]
        public void EveryTableEntryDecodesAndAssemblesBack()
        {
            // Each entry of the seven tables is written with displacement 0xED (-19), byte 0x12 and
            // word 0x1234, decoded by EmuLib, and the decoded text is assembled again in one pass.
            InstructionTable.LoadInstruction();
            ULA.SelectedModel = ULA.ModelSpectrum48; ULA.RAMpagesTotal = 4;
            Z80.RAM = new MemArray(0x4000, 4); Z80.RamMap = new[] { 0, 1, 2, 3 };
            byte[][] prefix = { new byte[0], new byte[] { 0xCB }, new byte[] { 0xDD }, new byte[] { 0xDD, 0xCB }, new byte[] { 0xED }, new byte[] { 0xFD }, new byte[] { 0xFD, 0xCB } };
            var codes = new List<byte[]>();
            for (int t = 0; t < 7; t++)
                foreach (string line in InstructionTable.SeznamInstrukci[t].Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    byte op = Convert.ToByte(line.Substring(0, 2), 16);
                    string p = line.Substring(3);
                    var c = new List<byte>(prefix[t]) { t == 3 || t == 6 ? (byte)0xED : op };
                    if (t == 3 || t == 6) c.Add(op); else if (p.Contains("+d")) c.Add(0xED);
                    if (p.Contains("nn")) c.AddRange(new byte[] { 0x34, 0x12 });
                    else if (p.Contains("n") || p.Contains("PC+e")) c.Add(0x12);
                    codes.Add(c.ToArray());
                }
            byte[] all = codes.SelectMany(c => c).ToArray();
            for (int i = 0; i < all.Length; i++) Z80.RAM[i, 2] = all[i];
            var texts = new List<string>();
            int adr = 0x8000;
            foreach (byte[] c in codes)
            {
                Disassembly d = EmuLib.Decode(adr, false, false);
                Assert.Equal(adr += c.Length, d.AdresaNasledujiciInstrukce);
                texts.Add(d.InstrukceDisassebled);
            }
            // A "*" entry is a second encoding of a text whose first encoding the assembler picks.
            var first = texts.Zip(codes, (s, c) => new { s, c }).Where(x => !x.s.EndsWith("*")).ToDictionary(x => x.s, x => x.c);
            byte[] expected = texts.SelectMany((s, i) => s.EndsWith("*") ? first[s.TrimEnd('*')] : codes[i]).ToArray();

            Type lc = typeof(LnxCompiler);
            Action<string, object> set = (f, v) => lc.GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);
            LnxCompiler.RamInfo_Clear();
            set("AsmForModel", ULA.ModelSpectrum48); set("WriteCode", true); set("CompileTime", new System.Diagnostics.Stopwatch());
            set("ExportASM_path", new string[10].Select(x => "").ToArray()); set("ExportASM_text", new string[10].Select(x => "").ToArray());
            LnxCompiler.Chyby = new ErrorDef[0]; LnxCompiler.StopCompiler = false;
            LnxCompiler.AsmCode = new[] { "org 32768" }.Concat(texts.Select(s => s.TrimEnd('*')))
                .Select((s, i) => new CodeLineDef { Text = s, Module = "main.asm", Line = i + 1, IfUsed = true }).ToArray();
            for (int i = 0; i < all.Length; i++) Z80.RAM[i, 2] = 0;
            lc.GetMethod("PassN", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.Empty(LnxCompiler.Chyby.Select(e => LnxCompiler.AsmCode[e.Line - 1].Text + ": " + e.Description));
            Assert.Equal(expected, Enumerable.Range(0, expected.Length).Select(i => Z80.RAM[i, 2]));
        }
    }
}
