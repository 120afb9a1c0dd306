/*
 * Each test writes a throwaway project to a temp folder, assembles it through LnxCompiler as the
 * editor would, then checks the emulated RAM, the label values, the error list or the drawn
 * picture. Project writes the files, StartModel rebuilds the machine, and Assemble runs the
 * compiler and waits for it. Compiler settings, Z80 memory and ULA state are static and shared, so
 * each test sets what it relies on before CompilerStart. The instruction table has to be loaded
 * before a compile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LordeNo.Tests
{
    public class AssemblerTests
    {
        internal static string Project(params string[] nameText)
        {
            // A GUID keeps each project folder separate, and the trailing separator lets a file
            // name be appended with a plain +.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            // The arguments come in pairs of file name and text; each text has its "\n" turned
            // into "\r\n" before it is written.
            for (int i = 0; i < nameText.Length; i += 2)
                File.WriteAllText(dir + nameText[i], nameText[i + 1].Replace("\n", "\r\n"));
            return dir;
        }

        internal static void Start48K() => StartModel(ULA.ModelSpectrum48);

        /// <summary>Chooses a model as the main window does on load; a CPU thread another test started is held paused.</summary>
        internal static void StartModel(int Model)
        {
            // Pausing both before Init and after Reset holds the CPU thread while the machine is
            // rebuilt and keeps it held after.
            MachineTests.Pause();
            ULA.Init();
            XNA.InitTables();
            ULA.ChangeHW(Model, false);
            ULA.Reset();
            MachineTests.Pause();
        }

        // Assembles the project as the editor's Build does, on a 48K (or the given) machine; with
        // build false it only checks it, as the editor's AutoCheck does.
        internal static void Assemble(string dir, int Model = ULA.ModelSpectrum48, bool build = true)
        {
            InstructionTable.LoadInstruction();
            StartModel(Model);
            Z80.StartWithReset = true;
            LnxCompiler.ProjectPath = dir;
            LnxCompiler.EditedModule = "";
            LnxCompiler.AutoOutput2file = false;
            LnxCompiler.Build = build;
            // CompilerStart returns before the compile ends, so the loop polls every 10 ms until
            // Progress clears and ErrorsListReady is set; it has no timeout.
            LnxCompiler.CompilerStart();
            while (LnxCompiler.Progress || !LnxCompiler.ErrorsListReady) Thread.Sleep(10);
        }

        /// <summary>
        /// Reads memory as the CPU sees it: a &gt;&gt; 14 picks the 16 KB slot through RamMap and a
        /// &amp; 0x3FFF is the offset; 0x8015 is slot 2, offset 0x15.
        /// </summary>
        static byte[] Ram(int adr, int len) =>
            Enumerable.Range(adr, len).Select(a => Z80.RAM[a & 0x3FFF, Z80.RamMap[a >> 14]]).ToArray();

        /// <summary>
        /// MAXV-5 is 0, so the #else branch assembles INC A; ldpair b,c,MAXV expands to ld b,5 and
        /// ld c,6.
        /// </summary>
        const string Main =
            "\torg 32768\n" +
            "MAXV\tequ 5\n" +
            "#macro ldpair r1,r2,v\n" +
            "\tld r1,v\n" +
            "\tld r2,v+1 ; second\n" +
            "#endm\n" +
            "start:\tld ix,table\n" +
            "\tldpair b,c,MAXV\n" +
            "#if MAXV-5\n" +
            "\tnop\n" +
            "#else\n" +
            "\tinc a\n" +
            "#endif\n" +
            "\tld a,(ix+2)\n" +
            "\tjr fwd\n" +
            "\tjp start\n" +
            "fwd\tcall sub\n" +
            "\tret\n" +
            "table:\tdb 1,2,3\n" +
            "\tdw 0x1234\n" +
            "\tds 2\n" +
            "\tinclude \"lib.asm\"\n";

        [Fact]
        public void TwoModuleProjectAssemblesIntoMemoryAndDisassemblesBack()
        {
            Assemble(Project("main.asm", Main, "lib.asm", "sub:\tld (ix-1),a\n\tret\n"));

            Assert.DoesNotContain(LnxCompiler.Chyby, e => e.Priority == 0);
            // Traced: ld ix,table takes 4 bytes, ld b and ld c 2 each, inc a 1, ld a,(ix+2) 3, so
            // jr fwd sits at 0x800C; 18 03 jumps from 0x800E to fwd at 0x8011, and table follows
            // ret at 0x8015.
            Assert.Equal(new byte[] {
                0xDD, 0x21, 0x15, 0x80, 0x06, 5, 0x0E, 6, 0x3C, 0xDD, 0x7E, 2, 0x18, 3, 0xC3, 0x00, 0x80,
                0xCD, 0x1C, 0x80, 0xC9, 1, 2, 3, 0x34, 0x12 }, Ram(0x8000, 26));
            // table's 3 + 2 + 2 bytes end at 0x801C, where the included sub starts; its
            // displacement -1 is stored as 0xFF.
            Assert.Equal(new byte[] { 0xDD, 0x77, 0xFF, 0xC9 }, Ram(0x801C, 4));
            // The equ MAXV is looked up as "maxv" and gives 5.
            Assert.Equal(new[] { 0x8000, 0x8011, 0x8015, 0x801C, 5 },
                new[] { "start", "fwd", "table", "sub", "maxv" }.Select(LnxCompiler.NavestiHodnotuVvyhledat));

            var text = new List<string>();
            // Walks from start to table, each step jumping to the next instruction's address;
            // operands print in decimal, so 32789 is 0x8015.
            for (int a = 0x8000; a < 0x8015;)
            {
                Disassembly d = EmuLib.Decode(a, true, false);
                text.Add(d.InstrukceDisassebled.Trim());
                a = d.AdresaNasledujiciInstrukce;
            }
            Assert.Equal(new[] { "LD IX,32789", "LD B,5", "LD C,6", "INC A", "LD A,(IX+2)", "JR 32785", "JP 32768", "CALL 32796", "RET" }, text);
        }

        [Fact]
        public void UnusedBlocksAreLeftOutAndMacroLabelsStayApart()
        {
            Assemble(Project("main.asm",
                "\torg 32768\n#macro wait n\n\tld b,n\n.w:\tdjnz .w\n#endm\n" +
                "main:\tcall used\n\twait 3\n\twait 4\n\tret\n" +
                "{\nunused:\tld a,1\n\tret\n}\n" +
                "used #ifused\n\tld a,2\n\tret\n#endif\n"));

            Assert.DoesNotContain(LnxCompiler.Chyby, e => e.Priority == 0);
            // Both wait expansions give 10 FE, a djnz to itself, so each .w stays local to its
            // expansion; call used is CD 0C 80 because 3 + 4 + 4 + 1 bytes come before it, and the
            // braced block adds nothing.
            Assert.Equal(new byte[] { 0xCD, 0x0C, 0x80, 6, 3, 0x10, 0xFE, 6, 4, 0x10, 0xFE, 0xC9, 0x3E, 2, 0xC9 }, Ram(0x8000, 15));
            // The label inside the left-out block has no value.
            Assert.Equal(LnxCompiler.ERR_BezHodnoty, LnxCompiler.NavestiHodnotuVvyhledat("unused"));
        }

        [Fact]
        public void ImagesBecomeScreenAndBitplaneData()
        {
            string dir = Project("main.asm", "\torg 32768\n\tinclude \"pic.png\"\n#bpl img.png p1\n#bpl pal\n");
            using (var pic = new Bitmap(8, 8))
            using (var img = new Bitmap(8, 1))
            {
                // The top row is white, the other seven black; in img only pixels 3 and 5 are
                // blue.
                for (int i = 0; i < 64; i++) pic.SetPixel(i & 7, i >> 3, i < 8 ? Color.White : Color.Black);
                for (int i = 0; i < 8; i++) img.SetPixel(i, 0, i == 3 || i == 5 ? Color.Blue : Color.Red);
                pic.Save(dir + "pic.png", ImageFormat.Png);
                img.Save(dir + "img.png", ImageFormat.Png);
            }
            // The image list is static, so it starts empty here.
            LnxCompiler.ImagesBINdata = new List<ImageConvertor_def>();
            Assemble(dir);

            Assert.DoesNotContain(LnxCompiler.Chyby, e => e.Priority == 0);
            // Eight bitmap bytes and attribute 0x47 come from pic.png; 0x14 is 00010100, the bits
            // of pixels 3 and 5; then the palette, red 255,0,0 and blue 0,0,255.
            Assert.Equal(new byte[] { 0xFF, 0, 0, 0, 0, 0, 0, 0, 0x47, 0x14, 255, 0, 0, 0, 0, 255 }, Ram(0x8000, 16));
        }

        // Each colour is a palette colour or its left neighbour with one byte changed to a multiple of 4, so HAM8 can show it exactly.
        static readonly int[] HamImage = {
            0xFFFFFF, 0xFFFF00, 0xFF8000, 0x048000, 0x0480C8, 0x000000, 0x0000FC, 0x0050FC,
            0x000000, 0x000064, 0x000464, 0x080464, 0xFFFFFF, 0xFFFFFF, 0xFCFFFF, 0xFC00FF };

        [Fact]
        public void Ham8ChunkyBytesShowTheImageInTheChunkyHamMode()
        {
            // The 16 chunky bytes land at 0x8000 and the 6-byte palette right after, at 0x8010.
            string dir = Project("main.asm", "\torg 32768\n#bpl lp base.pal\n#bpl img.png ham8 ch\n#bpl palbgr\n",
                "base.pal", "JASC-PAL\n0100\n2\n255 255 255\n0 0 0\n");
            using (var img = new Bitmap(8, 2))
            {
                for (int i = 0; i < 16; i++) img.SetPixel(i & 7, i >> 3, Color.FromArgb(255, Color.FromArgb(HamImage[i])));
                img.Save(dir + "img.png", ImageFormat.Png);
            }
            Assemble(dir.TrimEnd(Path.DirectorySeparatorChar) + "\\");      // as the editor's project path
            Assert.DoesNotContain(LnxCompiler.Chyby, e => e.Priority == 0);
            byte[] data = Ram(0x8000, 16), pal = Ram(0x8010, 6);

            // The Element shows it: HGFX on to set HAM8 (register 0x0D) and the palette, then chunky mode 9.
            StartModel(ULA.ModelElement);
            ULA.WritePort(0x3B, 0x01, 0x7C); ULA.WritePort(0x3B, 4, 0x7D);
            Z80.pokeb(0x5B0D, 2);
            for (int i = 0; i < 6; i++) Z80.pokeb(0x5C00 + i, pal[i]);
            ULA.WritePort(0x3B, 0x01, 0x7C); ULA.WritePort(0x3B, 9, 0x7D);
            // Mode 9 rows are 360 bytes in HGFXVideoPAL and 720 pixels in colorDataPALtemp, hence
            // the two strides.
            for (int i = 0; i < 16; i++) ULA.HGFXVideoPAL[(i >> 3) * 360 + (i & 7)] = data[i];
            ULA.VideoSyncReset();
            // Runs 320 lines of 228 T-states each from a fresh frame start, so the two rows are
            // drawn.
            for (int t = 0; t < 320; t++) ULA.Ula_Beam_Sync(228);

            // At least one byte has a top bit set, so the picture is not made of low palette
            // indexes only.
            Assert.Contains(data, b => b >= 0x40);
            // The palette goes in register order (B, G, R); frame pixels are 0xBBGGRR, drawn as 0xRRGGBB by the main window.
            Assert.Equal(HamImage, Enumerable.Range(0, 16).Select(i => XNA.colorDataPALtemp[(i >> 3) * 720 + (i & 7)])
                .Select(v => (int)((v & 0xFF) << 16 | v & 0xFF00 | v >> 16 & 0xFF)));
        }

        // A CALL, JP and LD of labels defined further on check clean without a build; a label may
        // begin with "_".
        [Fact]
        public void ForwardReferencesCheckCleanWithoutBuild()
        {
            // later is at 0x800A after call, jp and ld hl (3 bytes each) and ret; data at 0x800B
            // holds one byte, so _end is 0x800C.
            Assemble(Project("main.asm", "\torg 32768\n\tcall later\n\tjp later\n\tld hl,data\n\tret\nlater:\tret\ndata:\tdb 1\n_end:\tdw _end\n"), build: false);

            Assert.DoesNotContain(LnxCompiler.Chyby, e => e.Priority == 0);
            // InfoText_1 is shown as the failure message.
            Assert.True(LnxCompiler.ProgramCompiledOK, LnxCompiler.InfoText_1);
            Assert.Equal(0x800A, LnxCompiler.NavestiHodnotuVvyhledat("later"));
            Assert.Equal(0x800C, LnxCompiler.NavestiHodnotuVvyhledat("_end"));
        }

        // A watch has no address before the first org: it is a warning, and the compile goes on.
        [Fact]
        public void WatchBeforeTheFirstOrgIsAWarning()
        {
            Assemble(Project("main.asm", "#watch cnt\n\torg 32768\ncnt:\tnop\n"));

            Assert.Contains(LnxCompiler.Chyby, e => e.Line == 1 && e.Description.Contains("ORG missing"));
            Assert.True(LnxCompiler.ProgramCompiledOK);
        }

        // Past "#element_rampage p0+" an incbin or a bitplane image runs on through the next pages
        // of area 0; a check without a build gives the label after it the address a build writes.
        [Theory]
        [InlineData("\tincbin \"big.bin\"\n", 0x1000)]
        [InlineData("\tinclude \"big.bin\"\n", 0x1000)]
        [InlineData("#bpl img.png p1\n", 0)]
        public void BigIncbinRunsOnThroughTheNextPagesOfArea0(string data, int after)
        {
            // The label keeps the address within its 8 KB page: 0x1800 + 0x1800 = 0x3000 gives
            // 0x1000, and a 128 x 128 one-plane image of 0x800 bytes ends at 0x2000, giving 0.
            string dir = Project("main.asm", "#element_rampage p0+ 20\n\torg 0x1800\n" + data + "after:\tnop\n");
            File.WriteAllBytes(dir + "big.bin", new byte[0x1800]);
            // The blank image is saved in every case; only the bitplane row reads it.
            using (var img = new Bitmap(128, 128)) img.Save(dir + "img.png", ImageFormat.Png);
            Assemble(dir, ULA.ModelElement, false);

            Assert.DoesNotContain(LnxCompiler.Chyby, e => e.Priority == 0);
            Assert.Equal(after, LnxCompiler.NavestiHodnotuVvyhledat("after"));
        }

        [Theory]
        [InlineData(2, "unknown instruction", "\tnop\n\tfoo a,b\n")]
        [InlineData(3, "Read Only", "\tnop\n\torg 100\n\tnop\n")]
        [InlineData(2, "already defined", "x:\tnop\nX:\tnop\n")]
        public void ErrorsAreReportedWithTheirModuleAndLine(int line, string text, string lib)
        {
            Assemble(Project("main.asm", "\torg 32768\n\tinclude \"lib.asm\"\n", "lib.asm", lib));

            // Exactly one error may have priority 0, and it must point into lib.asm, not main.asm.
            ErrorDef e = Assert.Single(LnxCompiler.Chyby, x => x.Priority == 0);
            Assert.Equal(("lib.asm", line), (e.Module, e.Line));
            Assert.Contains(text, e.Description);
            Assert.False(LnxCompiler.ProgramCompiledOK);
        }

        [Fact]
        public void ExtMemCodeIsStartedFromItsZoneWithItsGidInHL()
        {
            // Built by hand rather than through Assemble so RunInBasic can be set; the breakpoints
            // are cleared so the started program is not stopped.
            InstructionTable.LoadInstruction();
            StartModel(ULA.ModelElement);
            Z80.BreakPoints = Array.Empty<BreakPointDef>();
            LnxCompiler.ProjectPath = Project("main.asm",
                "#extmem Reset\n#extmem Allocate OTHER 3\n#extmem MEM1 2 \"Test\"\n#extmem Start Z3A0 2 MEM1\n" +
                "#element_rampage p6 MEM1\n\torg 0xC000\nstart:\tjr start\n\tent start\n");
            LnxCompiler.EditedModule = "";
            LnxCompiler.RunInBasic = 2;     // as SW_Start
            LnxCompiler.Build = true;
            LnxCompiler.CompilerStart();
            while (LnxCompiler.Progress || !LnxCompiler.ErrorsListReady) Thread.Sleep(10);
            // The start leaves the CPU thread running; it is paused before the state is read.
            MachineTests.Pause();

            Assert.DoesNotContain(LnxCompiler.Chyby, e => e.Priority == 0);
            // MEM1's value 3 also gives its code's offset, 3 * 8192, in eSRAM, where jr start is
            // 18 FE.
            Assert.Equal(3, LnxCompiler.NavestiHodnotuVvyhledat("MEM1"));
            Assert.Equal(new byte[] { 0x18, 0xFE }, Element.eSRAM.Skip(3 * 8192).Take(2).ToArray());
            // 0xE000 maps to the next page, 4 * 8192, as MEM1 spans two pages.
            Assert.Equal(4 * 8192, Element.GetAbsAdr(0xE000, out _));
            Assert.Equal((16, 0xC000), (Z80.HL(), (int)Z80.PC));    // GID of the second entry
            // jr start jumps back by 2 onto itself, so one step leaves PC at 0xC000.
            Z80.StepTimed();                // the CPU runs the loop from the zone
            Assert.Equal(0xC000, (int)Z80.PC);
        }
    }
}
