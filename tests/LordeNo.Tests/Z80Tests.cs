using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace LordeNo.Tests
{
    /// <summary>A 48K machine with the CPU thread the main window starts; shared by the Z80 and profiler tests.</summary>
    internal static class Machine
    {
        private static Thread Cpu;

        public static void Start48K()
        {
            AssemblerTests.Start48K();
            Z80.BreakPoints = Array.Empty<BreakPointDef>();
            Z80.Tstates = 0;
        }

        public static void Load(int adr, params byte[] code)
        {
            for (int i = 0; i < code.Length; i++) Z80.pokeb(adr + i, code[i]);
            Z80.PC = (ushort)adr;
        }

        /// <summary>Runs the code at 0x8000 instruction by instruction until PC leaves it; returns the T-states.</summary>
        public static int Run(params byte[] code)
        {
            Load(0x8000, code);
            int t = 0;
            while (Z80.PC >= 0x8000 && Z80.PC < 0x8000 + code.Length) t += Z80.Step();
            return t;
        }

        /// <summary>Lets the CPU thread run until a breakpoint pauses it at bpAdr.</summary>
        public static void RunToBreakpoint(int bpAdr)
        {
            Z80.Z80debugEnable = true;
            Z80.AddBreakpoint(new BreakPointDef { ByCompiler = true, RegisterId = Z80.RegisterType.PC, ValueRangeFrom = bpAdr, ValueRangeTo = bpAdr, BreakPointType = 1, RamPage = Z80.RamMap[bpAdr >> 14] });
            if (Cpu == null) { Cpu = new Thread(Z80.Run) { IsBackground = true }; ULA.CPUrun = Cpu; Cpu.Start(); }
            Z80.CPU_pause = false;
            Wait(() => Z80.CPU_pause && Z80.CPU_is_paused);
        }

        private static void Wait(Func<bool> cond)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!cond() && sw.ElapsedMilliseconds < 3000) Thread.Sleep(1);
        }
    }

    public class Z80Tests
    {
        public Z80Tests() { Machine.Start48K(); }

        private static void AssertAF(int a, int f) { Assert.Equal(a, Z80.A); Assert.Equal(f, Z80.ReadF()); }

        [Fact]
        public void AddAdcSubSbcCpDaaSetFlags()
        {
            Machine.Run(0x3E, 0x7F, 0xC6, 0x01);             // LD A,7Fh : ADD A,1
            AssertAF(0x80, 0x94);                            // S H V
            Machine.Run(0x3E, 0xFF, 0xC6, 0x01);
            AssertAF(0x00, 0x51);                            // Z H C
            Machine.Run(0x37, 0x3E, 0x0F, 0xCE, 0x00);       // SCF : LD A,0Fh : ADC A,0
            AssertAF(0x10, 0x10);
            Machine.Run(0x3E, 0x80, 0xD6, 0x01);             // SUB 1
            AssertAF(0x7F, 0x3E);                            // Y H X V N
            Machine.Run(0x37, 0x3E, 0x00, 0xDE, 0x00);       // SCF : SBC A,0
            AssertAF(0xFF, 0xBB);
            Machine.Run(0x3E, 0x10, 0xFE, 0x28);             // CP 28h: X/Y from the operand, A kept
            AssertAF(0x10, 0xBB);
            Machine.Run(0x3E, 0x15, 0xC6, 0x27, 0x27);       // 15h + 27h, DAA
            AssertAF(0x42, 0x14);
            Machine.Run(0x3E, 0x42, 0xD6, 0x15, 0x27);       // 42h - 15h, DAA
            AssertAF(0x27, 0x26);
            Machine.Run(0x21, 0x00, 0x80, 0x11, 0x01, 0x00, 0x37, 0xED, 0x52);   // SBC HL,DE with carry
            Assert.Equal(0x7FFE, Z80.HL());
            Assert.Equal(0x3E, Z80.ReadF());                 // V: 8000h - 2 overflows
        }

        [Fact]
        public void RotationsAndShifts()
        {
            Machine.Run(0x3E, 0x81, 0x07);                   // RLCA
            Assert.Equal(0x03, Z80.A); Assert.Equal(1, Z80.ReadF() & 1);
            Machine.Run(0x3E, 0x01, 0xB7, 0x1F);             // OR A : RRA
            Assert.Equal(0x00, Z80.A); Assert.Equal(1, Z80.ReadF() & 1);
            Machine.Run(0x06, 0x81, 0xCB, 0x28);             // SRA B
            Assert.Equal(0xC0, Z80.B); Assert.Equal(0x85, Z80.ReadF());
            Machine.Run(0x3E, 0x80, 0xCB, 0x37);             // SLL A (undocumented)
            Assert.Equal(0x01, Z80.A); Assert.Equal(0x01, Z80.ReadF());
            Machine.Run(0x21, 0x00, 0x90, 0x36, 0x34, 0x3E, 0x12, 0xED, 0x6F);   // RLD
            Assert.Equal(0x13, Z80.A); Assert.Equal(0x42, Z80.peekB_Fast(0x9000));
        }

        [Fact]
        public void BlockMovesAndCompares()
        {
            for (int i = 0; i < 5; i++) Z80.pokeb(0x9000 + i, 0x11 * (i + 1));
            int t = Machine.Run(0x21, 0x00, 0x90, 0x11, 0x00, 0xA0, 0x01, 0x04, 0x00, 0xED, 0xB0);   // LDIR 4 bytes
            Assert.Equal(10 * 3 + 3 * 21 + 16, t);
            Assert.Equal(0x44, Z80.peekB_Fast(0xA003));
            Assert.Equal(0x9004, Z80.HL()); Assert.Equal(0xA004, Z80.DE()); Assert.Equal(0, Z80.BC());
            Assert.Equal(0, Z80.ReadF() & 0x04);
            Machine.Run(0x21, 0x00, 0x90, 0x01, 0x05, 0x00, 0x3E, 0x33, 0xED, 0xB1);   // CPIR for 33h
            Assert.Equal(0x9003, Z80.HL()); Assert.Equal(2, Z80.BC());
            Assert.Equal(0x46, Z80.ReadF() & 0xC6);          // Z, P/V (BC not 0), N
        }

        [Fact]
        public void IndexedAddressingAndDdcb()
        {
            int t = Machine.Run(0xDD, 0x21, 0x00, 0x90, 0xDD, 0x36, 0x05, 0x42);   // LD IX,9000h : LD (IX+5),42h
            Assert.Equal(14 + 19, t);
            Assert.Equal(0x42, Z80.peekB_Fast(0x9005));
            t = Machine.Run(0xDD, 0xCB, 0x05, 0xC0);         // SET 0,(IX+5),B
            Assert.Equal(23, t);
            Assert.Equal(0x43, Z80.peekB_Fast(0x9005)); Assert.Equal(0x43, Z80.B);
            Machine.Run(0xFD, 0x21, 0x10, 0x90, 0xFD, 0x35, 0xF5);   // DEC (IY-11)
            Assert.Equal(0x42, Z80.peekB_Fast(0x9005));
            Machine.Run(0xDD, 0x26, 0x12, 0xDD, 0x7C, 0xDD, 0x66, 0x05);   // LD IXH,12h : LD A,IXH : LD H,(IX+5)
            Assert.Equal(0x1200, Z80._IX); Assert.Equal(0x12, Z80.A);
            Assert.Equal(Z80.peekB_Fast(0x1205), Z80.H);     // (IX+d) forms use the real H
        }

        [Fact]
        public void InAndOutGoThroughUla()
        {
            ULA.Keyb_7F = 0xFE;                              // SPACE held
            Machine.Run(0x3E, 0x02, 0xD3, 0xFE, 0x3E, 0x7F, 0xDB, 0xFE);   // OUT (FEh),2 : LD A,7Fh : IN A,(FEh)
            ULA.Keyb_7F = 0xFF;
            Assert.Equal(2, ULA.BorderColor);
            Assert.Equal(0xBE, Z80.A & 0xBF);                  // bit 6 is the tape input
        }

        [Fact]
        public void HaltWaitsForIm1Interrupt()
        {
            Machine.Load(0x8000, 0xED, 0x56, 0xFB, 0x76);     // IM 1 : EI : HALT
            Z80.SP = 0xC000;
            Z80.Step(); Z80.Step();
            Z80.Irq(0xFF);
            Z80.Step();                                      // EI delays the request past HALT
            Assert.Equal(0x8004, Z80.PC);
            Z80.IRQ_Pending = false;
            byte r = Z80._R;
            Assert.Equal(4, Z80.Step());                     // halted: NOP cycles, R counts
            Assert.Equal(0x8004, Z80.PC);
            Assert.Equal((r + 1) & 0x7F, Z80._R & 0x7F);
            Z80.Irq(0xFF);
            Assert.Equal(13, Z80.Step());
            Assert.Equal(0x38, Z80.PC);
            Assert.Equal(0x8004, Z80.peekW_Fast(Z80.SP));
            Assert.False(Z80.IFF1_ei);
        }

        // Build & Start without reset puts the new program's entry into PC while the CPU sits on
        // an earlier program's DI : HALT; the new program must run, not stay halted.
        [Fact]
        public void BuildAndStartLeavesTheHaltOfAnEarlierProgram()
        {
            InstructionTable.LoadInstruction();
            Machine.Run(0xF3, 0x76);                         // DI : HALT
            LnxCompiler.ProjectPath = AssemblerTests.Project("main.asm", "\torg 32768\nstart:\tld a,5Ah\n\tjr $\n\tent start\n");
            LnxCompiler.EditedModule = "";
            LnxCompiler.AutoOutput2file = false;
            Z80.StartWithReset = false;
            Z80.CPU_pause = true;                            // as SW_Start without reset
            LnxCompiler.RunInBasic = 2;
            LnxCompiler.Build = true;
            LnxCompiler.CompilerStart();
            while (LnxCompiler.Progress || !LnxCompiler.ErrorsListReady) Thread.Sleep(10);
            MachineTests.Pause();
            Z80.Step(); Z80.Step();
            Assert.Equal((0x5A, 0x8002), (Z80.A, (int)Z80.PC));
        }

        [Fact]
        public void Im2TakesVectorFromTable()
        {
            Z80.pokeb(0x90FF, 0x00); Z80.pokeb(0x9100, 0xA0);
            Machine.Run(0x3E, 0x90, 0xED, 0x47, 0xED, 0x5E, 0xFB, 0x00);   // LD I,A : IM 2 : EI : NOP
            Z80.Irq(0xFF);
            Assert.Equal(19, Z80.Step());
            Assert.Equal(0xA000, Z80.PC);
        }

        [Fact]
        public void CpuThreadTakesUlaFrameInterruptAndStopsAtBreakpoint()
        {
            Z80.pokeb(0x90FF, 0x00); Z80.pokeb(0x9100, 0xA0);
            Machine.Load(0xA000, 0xFB, 0xED, 0x4D);          // handler: EI : RETI
            Machine.Load(0x8000, 0x31, 0x00, 0xC0, 0x3E, 0x90, 0xED, 0x47, 0xED, 0x5E, 0xFB, 0x76, 0x18, 0xFD);   // IM 2, EI, HALT loop
            Machine.RunToBreakpoint(0xA000);
            Assert.Equal(0xA000, Z80.PC);
            Assert.InRange(Z80.VideoTacts, 40, 72 + 23);     // ULA interrupt window of the frame
            Assert.True(Z80.Tstates > 0);
        }
    
        [Fact]
        public void DivIdeConmemAndMapramAutomapOverlayTheRom()
        {
            DivIDE.Enable = true;
            try
            {
                DivIDE.Reset(true);
                Machine.Run(0x3E, 0x82, 0xD3, 0xE3);          // OUT (E3h),82h: CONMEM, bank 2
                Z80.pokeb(0x2000, 0x5A);
                Assert.Equal(0x5A, DivIDE.RAM[2, 0]);
                Assert.Equal(0xFF, Z80.peekB_Fast(0x0000));   // blank DivIDE ROM
                Machine.Run(0x3E, 0x43, 0xD3, 0xE3);          // MAPRAM, bank 3, CONMEM off: not paged
                Assert.Equal(0x00, Z80.peekB_Fast(0x2000));
                DivIDE.RAM[3, 0x39] = 0xC9;
                Machine.Run(0x31, 0x00, 0xC0, 0xFF);          // LD SP,C000h : RST 38h
                Assert.Equal(0x00, Z80.peekB_Fast(0x0039));   // the fetch at 0x38 pages in only after itself
                Z80.Step();
                Assert.Equal(0xC9, Z80.peekB_Fast(0x0039));   // bank 3 over the ROM
                Z80.pokeb(0x2000, 0x77);                      // MAPRAM bank 3 is read-only
                Assert.NotEqual(0x77, DivIDE.RAM[3, 0]);
                Z80.PC = 0x1FF8;
                Z80.Step();                                   // exit point pages out
                Assert.Equal(0x00, Z80.peekB_Fast(0x0039));
            }
            finally { DivIDE.Enable = false; DivIDE.Reset(true); }
        }
}
}
