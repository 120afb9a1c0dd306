using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace LordeNo
{
    /// <summary>
    /// The Z80 CPU of the emulated machine: registers, instruction set, memory and I/O routing,
    /// interrupts, the timed run loop (thread ULA.CPUrun, Run) and the debugger.
    /// </summary>
    public static class Z80
    {
        public enum RegisterType { PC, AF, BC, DE, HL, SP, IX, IY, A, F, B, C, D, E, H, L, I, R }

        // Registers
        public static byte A, B, C, D, E, H, L, I, _R;
        public static byte A1, B1, C1, D1, E1, F1, H1, L1;
        private static byte F;
        public static int SP, _IX, _IY, IM;
        private static ushort pc;
        /// <summary>Program counter; a new PC (Build &amp; Start, Skip, a loaded program) leaves the HALT state.</summary>
        public static ushort PC { get => pc; set { pc = value; Halted = false; } }
        public static bool IFF1_ei, IRQ_Pending;
        private static bool IFF2, Halted, EiDelay, NmiPending;
        private static int IrqBus = 0xFF, WZ;

        // Memory
        public static MemArray RAM = new MemArray(0x4000, 4);
        public static int[] RamMap = { 0, 1, 2, 3 };
        public static byte[][] VRAM = { new byte[0x4000], new byte[0x4000] };
        public static bool ROM_Read_Only = true;

        // Memory monitors (MemMonitor 1 = Element, 2 = MB03) and the LED matrix of CPU activity (1 KB per LED)
        public static int MemMonitor = 0;
        public static bool MemMonitorShowData, RamCheckDT, M1, RecordChanged;
        public static byte[] RamCheck = new byte[196608];
        public static long BandWidthRamRT, BandWidthRamWT;
        public static int[] LED_Matrix_Map = new int[64];

        // Timing
        public static long CycleAll, Tstates;
        public static double TactRealTime;
        public static int VideoTacts;
        public static int Hz_multiplierX = 1;
        public static bool MegaTurbo;
        public static int TapeSimulatorTicksToCall = 1000000;
        public static int HGFX_FastMode;
        private static int TapeTacts, sDmaTacts;
        private static bool HgfxClearing;
        /// <summary>Bus T-states the fast DMA holds the CPU for each byte it moves.</summary>
        private const int FdmaByteT = 4;

        // Run control
        public static bool CPU_pause, CPU_is_paused, Stop, StartWithReset;
        public static bool FollowPC_Change_ASME, FollowPC_Change_DBG, Z80debugEnable, EsxCheck;
        private static int DebugMode;           // 0 none, 1 step, 2 run to StepAdr, 3 step out
        private static int StepAdr, StepSP;

        // Debugger
        public static BreakPointDef[] BreakPoints = Array.Empty<BreakPointDef>();
        private static readonly List<string> WatchNames = new List<string>();

        private const int FS = 0x80, FZ = 0x40, FY = 0x20, FH = 0x10, FX = 0x08, FP = 0x04, FN = 0x02, FC = 0x01;
        private static readonly byte[] SZ = new byte[256], SZP = new byte[256];

        static Z80()
        {
            for (int i = 0; i < 256; i++)
            {
                SZ[i] = (byte)((i & (FS | FY | FX)) | (i == 0 ? FZ : 0));
                int p = i; p ^= p >> 4; p ^= p >> 2; p ^= p >> 1;
                SZP[i] = (byte)(SZ[i] | ((p & 1) == 0 ? FP : 0));
            }
        }

        #region Register pairs
        public static int AF() => (A << 8) | F;
        public static int BC() => (B << 8) | C;
        public static int DE() => (D << 8) | E;
        public static int HL() => (H << 8) | L;
        public static void HL(int v) { H = (byte)(v >> 8); L = (byte)v; }
        public static byte ReadF() => F;
        private static void BC(int v) { B = (byte)(v >> 8); C = (byte)v; }
        private static void DE(int v) { D = (byte)(v >> 8); E = (byte)v; }
        #endregion

        #region Memory
        private static bool IsElement => ULA.SelectedModel == ULA.ModelElement;

        /// <summary>The devices mapped over RAM, in bus order; true when one of them answers adr (m1: opcode fetch).</summary>
        private static bool DeviceRead(int adr, bool m1, out byte v)
        {
            if (adr < 0x4000 && MB03.Enable && MB03.ReadMemory(adr, m1, out v)) return true;
            if (adr < 0x4000 && DivIDE.Enable && DivIDE.ReadMem(adr, out v)) return true;
            v = 0;
            return IsElement && Element.ReadMem(adr, out v);
        }

        /// <summary>CPU bus read: the devices mapped over RAM come first.</summary>
        private static byte Rd(int adr)
        {
            adr &= 0xFFFF;
            byte v;
            if (DeviceRead(adr, M1, out v)) return v;
            v = RAM[adr & 0x3FFF, RamMap[adr >> 14]];
            if (ULA.HGFX_On) ULA.HGFX_ReadByte(adr, v);
            return v;
        }

        /// <summary>CPU bus write (also used by the Element Copper).</summary>
        public static void pokeb(int adr, int v)
        {
            adr &= 0xFFFF;
            byte b = (byte)v;
            if (adr < 0x4000 && MB03.Enable && MB03.WriteMem(adr, b)) return;
            if (adr < 0x4000 && DivIDE.Enable && DivIDE.WriteMem(adr, b)) return;
            if (IsElement && Element.WriteMem(adr, b)) return;
            if (ULA.FastDMA_PortAdr <= 0xFFFF) ULA.FDMA_WriteByte(adr, b);
            if (ULA.HGFX_On) ULA.HGFX_WriteByte(adr, b);
            if (adr < 0x4000 && ROM_Read_Only) return;
            int page = RamMap[adr >> 14];
            RAM[adr & 0x3FFF, page] = b;
            WriteToVideoram(b, page, adr & 0x3FFF);
        }

        /// <summary>Mirrors a byte written to a RAM page into VRAM when the page is a screen page.</summary>
        public static void WriteToVideoram(byte v, int page, int offset)
        {
            int m = ULA.SelectedModel;
            if (m == ULA.ModelSpectrum128 || m == ULA.ModelDidaktikGama192 || m == ULA.ModelElement)
            {
                if (page == ULA.VR5) VRAM[0][offset] = v;
                else if (page == 7) VRAM[1][offset] = v;
            }
            else if (page == ULA.VideoPage) VRAM[0][offset] = v;
        }

        /// <summary>Copies a 16 KB page of a ROM image straight into a RAM page.</summary>
        public static void DirectRamWrite(byte[,] src, int srcPage, int ramPage)
        {
            for (int i = 0; i < 0x4000; i++) RAM[i, ramPage] = src[srcPage, i];
        }

        /// <summary>Reads the byte the CPU sees at adr without side effects on devices.</summary>
        public static byte peekB_Fast(int adr)
        {
            adr &= 0xFFFF;
            byte v;
            if (DeviceRead(adr, false, out v)) return v;   // what the CPU reads
            return RAM[adr & 0x3FFF, RamMap[adr >> 14]];
        }

        public static int peekW_Fast(int adr) => peekB_Fast(adr) | (peekB_Fast(adr + 1) << 8);

        private static int Rd16(int adr) => Rd(adr) | (Rd(adr + 1) << 8);
        private static void Wr16(int adr, int v) { pokeb(adr, v); pokeb(adr + 1, v >> 8); }
        private static byte Fetch() { byte v = Rd(PC); PC++; return v; }
        private static int Fetch16() { int v = Rd16(PC); PC += 2; return v; }
        private static void Push(int v) { SP = (SP - 1) & 0xFFFF; pokeb(SP, v >> 8); SP = (SP - 1) & 0xFFFF; pokeb(SP, v); }
        private static int Pop() { int v = Rd16(SP); SP = (SP + 2) & 0xFFFF; return v; }

        private static byte FetchOpcode()
        {
            M1 = true;
            byte v = Rd(PC);
            M1 = false;
            if (MB03.Enable) MB03.PC_Trap_M1(PC);
            if (DivIDE.Enable) DivIDE.PC_Trap_M1(PC);
            PC++;
            _R = (byte)((_R & 0x80) | ((_R + 1) & 0x7F));
            return v;
        }
        #endregion

        #region I/O
        private static byte In(int port)
        {
            return (byte)ULA.ReadPort(port & 0xFF, (port >> 8) & 0xFF);
        }

        private static void Out(int port, byte v)
        {
            ULA.WritePort(port & 0xFF, v, (port >> 8) & 0xFF);
        }
        #endregion

        #region Interrupts and reset
        /// <summary>Latches a maskable interrupt request; dataBus is the byte the device puts on the bus.</summary>
        public static void Irq(int dataBus)
        {
            IrqBus = dataBus & 0xFF;
            IRQ_Pending = true;
        }

        /// <summary>NMI from a device (the MB03 board may decline it).</summary>
        public static void Nmi()
        {
            if (MB03.Enable && !MB03.NMI()) return;
            NmiPending = true;
        }

        /// <summary>NMI from the Element interrupt controller (slot 0).</summary>
        public static void EINT_Nmi() => NmiPending = true;

        public static void Reset()
        {
            PC = 0; SP = 0xFFFF; IM = 0; I = 0; _R = 0;
            A = F = 0xFF; B = C = D = E = H = L = 0xFF;
            _IX = _IY = 0xFFFF; WZ = 0;
            IFF1_ei = IFF2 = Halted = EiDelay = NmiPending = IRQ_Pending = false;
            VideoTacts = 0; TapeTacts = 0; sDmaTacts = 0;
            DebugMode = 0;
        }

        /// <summary>Takes a pending NMI or interrupt; returns its T-states or 0.</summary>
        private static int Interrupt()
        {
            if (NmiPending)
            {
                NmiPending = false;
                Halted = false;
                IFF1_ei = false;
                _R = (byte)((_R & 0x80) | ((_R + 1) & 0x7F));
                Push(PC); PC = 0x66; WZ = PC;
                ProfEvent = 1;
                return 11;
            }
            if (!IRQ_Pending || EiDelay) return 0;
            IRQ_Pending = false;
            if (!IFF1_ei) return 0;
            Halted = false;
            IFF1_ei = IFF2 = false;
            _R = (byte)((_R & 0x80) | ((_R + 1) & 0x7F));
            Push(PC);
            int t;
            if (IM == 2) { PC = (ushort)Rd16((I << 8) | IrqBus); t = 19; }
            else { PC = (ushort)(IM == 0 && (IrqBus & 0xC7) == 0xC7 ? IrqBus & 0x38 : 0x38); t = 13; }
            WZ = PC;
            ProfEvent = 1;
            return t;
        }
        #endregion

        #region Execution
        private static int Xy;                  // 0 HL, 1 IX, 2 IY
        private static int ProfEvent;           // 1 call, 2 ret

        private static int GetXY() => Xy == 0 ? HL() : Xy == 1 ? _IX : _IY;
        private static void SetXY(int v) { v &= 0xFFFF; if (Xy == 0) HL(v); else if (Xy == 1) _IX = v; else _IY = v; }

        private static int GetRP(int p) => p == 0 ? BC() : p == 1 ? DE() : p == 2 ? GetXY() : SP;
        private static void SetRP(int p, int v)
        {
            v &= 0xFFFF;
            switch (p) { case 0: BC(v); break; case 1: DE(v); break; case 2: SetXY(v); break; default: SP = v; break; }
        }

        private static int GetRP2(int p) => p == 3 ? AF() : GetRP(p);
        private static void SetRP2(int p, int v)
        {
            if (p == 3) { A = (byte)(v >> 8); F = (byte)v; } else SetRP(p, v);
        }

        /// <summary>8-bit register r (6 = none); with a DD/FD prefix H and L mean the index halves.</summary>
        private static byte GetR(int r)
        {
            switch (r)
            {
                case 0: return B;
                case 1: return C;
                case 2: return D;
                case 3: return E;
                case 4: return Xy == 0 ? H : (byte)(GetXY() >> 8);
                case 5: return Xy == 0 ? L : (byte)GetXY();
                default: return A;
            }
        }

        private static void SetR(int r, byte v)
        {
            switch (r)
            {
                case 0: B = v; break;
                case 1: C = v; break;
                case 2: D = v; break;
                case 3: E = v; break;
                case 4: if (Xy == 0) H = v; else SetXY((GetXY() & 0xFF) | (v << 8)); break;
                case 5: if (Xy == 0) L = v; else SetXY((GetXY() & 0xFF00) | v); break;
                default: A = v; break;
            }
        }

        /// <summary>Address of (HL) or (IX+d)/(IY+d); reads the displacement.</summary>
        private static int MemAdr()
        {
            if (Xy == 0) return HL();
            int a = (GetXY() + (sbyte)Fetch()) & 0xFFFF;
            WZ = a;
            return a;
        }

        private static bool Cond(int y)
        {
            switch (y)
            {
                case 0: return (F & FZ) == 0;
                case 1: return (F & FZ) != 0;
                case 2: return (F & FC) == 0;
                case 3: return (F & FC) != 0;
                case 4: return (F & FP) == 0;
                case 5: return (F & FP) != 0;
                case 6: return (F & FS) == 0;
                default: return (F & FS) != 0;
            }
        }

        private static void Alu(int op, byte v)
        {
            int r;
            switch (op)
            {
                case 0: case 1: // ADD, ADC
                    r = A + v + (op == 1 ? F & FC : 0);
                    F = (byte)(SZ[r & 0xFF] | ((r >> 8) & FC) | ((A ^ v ^ r) & FH) | (((A ^ ~v) & (A ^ r) & 0x80) >> 5));
                    A = (byte)r;
                    break;
                case 2: case 3: case 7: // SUB, SBC, CP
                    r = A - v - (op == 3 ? F & FC : 0);
                    byte f = (byte)(SZ[r & 0xFF] | ((r >> 8) & FC) | FN | ((A ^ v ^ r) & FH) | (((A ^ v) & (A ^ r) & 0x80) >> 5));
                    if (op == 7) F = (byte)((f & ~(FX | FY)) | (v & (FX | FY)));
                    else { F = f; A = (byte)r; }
                    break;
                case 4: A &= v; F = (byte)(SZP[A] | FH); break;
                case 5: A ^= v; F = SZP[A]; break;
                default: A |= v; F = SZP[A]; break;
            }
        }

        private static byte Inc(byte v)
        {
            v++;
            F = (byte)((F & FC) | SZ[v] | (v == 0x80 ? FP : 0) | ((v & 0x0F) == 0 ? FH : 0));
            return v;
        }

        private static byte Dec(byte v)
        {
            v--;
            F = (byte)((F & FC) | SZ[v] | FN | (v == 0x7F ? FP : 0) | ((v & 0x0F) == 0x0F ? FH : 0));
            return v;
        }

        private static int Add16(int a, int b)
        {
            int r = a + b;
            WZ = (a + 1) & 0xFFFF;
            F = (byte)((F & (FS | FZ | FP)) | ((r >> 16) & FC) | ((r >> 8) & (FX | FY)) | (((a ^ b ^ r) >> 8) & FH));
            return r & 0xFFFF;
        }

        private static void Adc16(int b)
        {
            int a = HL(), r = a + b + (F & FC);
            WZ = (a + 1) & 0xFFFF;
            F = (byte)(((r >> 8) & (FS | FX | FY)) | ((r & 0xFFFF) == 0 ? FZ : 0) | ((r >> 16) & FC) | (((a ^ b ^ r) >> 8) & FH) | (((a ^ ~b) & (a ^ r) & 0x8000) >> 13));
            HL(r & 0xFFFF);
        }

        private static void Sbc16(int b)
        {
            int a = HL(), r = a - b - (F & FC);
            WZ = (a + 1) & 0xFFFF;
            F = (byte)(((r >> 8) & (FS | FX | FY)) | ((r & 0xFFFF) == 0 ? FZ : 0) | ((r >> 16) & FC) | FN | (((a ^ b ^ r) >> 8) & FH) | (((a ^ b) & (a ^ r) & 0x8000) >> 13));
            HL(r & 0xFFFF);
        }

        /// <summary>CB-group rotate/shift y of v, setting flags.</summary>
        private static byte Rot(int y, byte v)
        {
            int c, r;
            switch (y)
            {
                case 0: c = v >> 7; r = (v << 1) | c; break;                 // RLC
                case 1: c = v & 1; r = (v >> 1) | (c << 7); break;          // RRC
                case 2: c = v >> 7; r = (v << 1) | (F & FC); break;         // RL
                case 3: c = v & 1; r = (v >> 1) | ((F & FC) << 7); break;   // RR
                case 4: c = v >> 7; r = v << 1; break;                      // SLA
                case 5: c = v & 1; r = (v >> 1) | (v & 0x80); break;       // SRA
                case 6: c = v >> 7; r = (v << 1) | 1; break;                // SLL
                default: c = v & 1; r = v >> 1; break;                      // SRL
            }
            r &= 0xFF;
            F = (byte)(SZP[r] | c);
            return (byte)r;
        }

        private static void Bit(int n, byte v, int xyFrom)
        {
            int b = v & (1 << n);
            F = (byte)((F & FC) | FH | (xyFrom & (FX | FY)) | (b == 0 ? FZ | FP : 0) | (b & FS));
        }

        private static void Daa()
        {
            int a = A, corr = 0, c = F & FC;
            if ((F & FH) != 0 || (a & 0x0F) > 9) corr = 0x06;
            if (c != 0 || a > 0x99) { corr |= 0x60; c = FC; }
            int r = (F & FN) != 0 ? a - corr : a + corr;
            int h = (F & FN) != 0 ? ((F & FH) != 0 && (a & 0x0F) < 6 ? FH : 0) : ((a & 0x0F) > 9 ? FH : 0);
            A = (byte)r;
            F = (byte)(SZP[A] | (F & FN) | h | c);
        }

        /// <summary>Executes one instruction (or one HALT cycle, or an interrupt); returns its T-states.</summary>
        public static int Step()
        {
            ProfEvent = 0;
            int t = Interrupt();
            if (t > 0) return t;
            EiDelay = false;
            if (Halted)
            {
                _R = (byte)((_R & 0x80) | ((_R + 1) & 0x7F));
                return 4;
            }
            Xy = 0;
            t = 0;
            byte op = FetchOpcode();
            while (op == 0xDD || op == 0xFD)
            {
                Xy = op == 0xDD ? 1 : 2;
                t += 4;
                op = FetchOpcode();
            }
            if (op == 0xCB) return t + (Xy == 0 ? ExecCB() : ExecXYCB());
            if (op == 0xED) { Xy = 0; return t + ExecED(); }
            return t + Exec(op);
        }

        private static int Exec(byte op)
        {
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1;
            int a, v;
            switch (x)
            {
                case 0:
                    switch (z)
                    {
                        case 0:
                            switch (y)
                            {
                                case 0: return 4;
                                case 1:
                                    { byte ta = A, tf = F; A = A1; F = F1; A1 = ta; F1 = tf; }
                                    return 4;
                                case 2:
                                    {
                                        sbyte d = (sbyte)Fetch();
                                        B--;
                                        if (B != 0) { PC = (ushort)(PC + d); WZ = PC; return 13; }
                                        return 8;
                                    }
                                case 3:
                                    { sbyte d = (sbyte)Fetch(); PC = (ushort)(PC + d); WZ = PC; return 12; }
                                default:
                                    {
                                        sbyte d = (sbyte)Fetch();
                                        if (Cond(y - 4)) { PC = (ushort)(PC + d); WZ = PC; return 12; }
                                        return 7;
                                    }
                            }
                        case 1:
                            if (q == 0) { SetRP(p, Fetch16()); return 10; }
                            SetXY(Add16(GetXY(), GetRP(p)));
                            return 11;
                        case 2:
                            switch (y)
                            {
                                case 0: pokeb(BC(), A); WZ = ((BC() + 1) & 0xFF) | (A << 8); return 7;
                                case 2: pokeb(DE(), A); WZ = ((DE() + 1) & 0xFF) | (A << 8); return 7;
                                case 4: a = Fetch16(); Wr16(a, GetXY()); WZ = (a + 1) & 0xFFFF; return 16;
                                case 6: a = Fetch16(); pokeb(a, A); WZ = ((a + 1) & 0xFF) | (A << 8); return 13;
                                case 1: A = Rd(BC()); WZ = (BC() + 1) & 0xFFFF; return 7;
                                case 3: A = Rd(DE()); WZ = (DE() + 1) & 0xFFFF; return 7;
                                case 5: a = Fetch16(); SetXY(Rd16(a)); WZ = (a + 1) & 0xFFFF; return 16;
                                default: a = Fetch16(); A = Rd(a); WZ = (a + 1) & 0xFFFF; return 13;
                            }
                        case 3:
                            SetRP(p, GetRP(p) + (q == 0 ? 1 : -1));
                            return 6;
                        case 4:
                        case 5:
                            if (y == 6)
                            {
                                a = MemAdr();
                                pokeb(a, z == 4 ? Inc(Rd(a)) : Dec(Rd(a)));
                                return Xy == 0 ? 11 : 19;
                            }
                            SetR(y, z == 4 ? Inc(GetR(y)) : Dec(GetR(y)));
                            return 4;
                        case 6:
                            if (y == 6)
                            {
                                a = MemAdr();
                                pokeb(a, Fetch());
                                return Xy == 0 ? 10 : 15;
                            }
                            SetR(y, Fetch());
                            return 7;
                        default:
                            switch (y)
                            {
                                case 0: v = A >> 7; A = (byte)((A << 1) | v); F = (byte)((F & (FS | FZ | FP)) | (A & (FX | FY)) | v); break;
                                case 1: v = A & 1; A = (byte)((A >> 1) | (v << 7)); F = (byte)((F & (FS | FZ | FP)) | (A & (FX | FY)) | v); break;
                                case 2: v = A >> 7; A = (byte)((A << 1) | (F & FC)); F = (byte)((F & (FS | FZ | FP)) | (A & (FX | FY)) | v); break;
                                case 3: v = A & 1; A = (byte)((A >> 1) | ((F & FC) << 7)); F = (byte)((F & (FS | FZ | FP)) | (A & (FX | FY)) | v); break;
                                case 4: Daa(); break;
                                case 5: A ^= 0xFF; F = (byte)((F & (FS | FZ | FP | FC)) | FH | FN | (A & (FX | FY))); break;
                                case 6: F = (byte)((F & (FS | FZ | FP)) | FC | (A & (FX | FY))); break;
                                default: F = (byte)((F & (FS | FZ | FP)) | ((F & FC) != 0 ? FH : FC) | (A & (FX | FY))); break;
                            }
                            return 4;
                    }
                case 1:
                    if (op == 0x76) { Halted = true; return 4; }
                    if (y == 6 || z == 6)
                    {
                        a = MemAdr();
                        int xy = Xy; Xy = 0;        // LD H,(IX+d) uses the real H/L
                        if (y == 6) pokeb(a, GetR(z)); else SetR(y, Rd(a));
                        Xy = xy;
                        return xy == 0 ? 7 : 15;
                    }
                    SetR(y, GetR(z));
                    return 4;
                case 2:
                    if (z == 6) { Alu(y, Rd(MemAdr())); return Xy == 0 ? 7 : 15; }
                    Alu(y, GetR(z));
                    return 4;
                default:
                    switch (z)
                    {
                        case 0:
                            if (!Cond(y)) return 5;
                            PC = (ushort)Pop(); WZ = PC; ProfEvent = 2;
                            return 11;
                        case 1:
                            if (q == 0) { SetRP2(p, Pop()); return 10; }
                            switch (p)
                            {
                                case 0: PC = (ushort)Pop(); WZ = PC; ProfEvent = 2; return 10;
                                case 1:
                                    {
                                        byte t1;
                                        t1 = B; B = B1; B1 = t1; t1 = C; C = C1; C1 = t1;
                                        t1 = D; D = D1; D1 = t1; t1 = E; E = E1; E1 = t1;
                                        t1 = H; H = H1; H1 = t1; t1 = L; L = L1; L1 = t1;
                                        return 4;
                                    }
                                case 2: PC = (ushort)GetXY(); return 4;
                                default: SP = GetXY(); return 6;
                            }
                        case 2:
                            a = Fetch16(); WZ = a;
                            if (Cond(y)) PC = (ushort)a;
                            return 10;
                        case 3:
                            switch (y)
                            {
                                case 0: PC = (ushort)Fetch16(); WZ = PC; return 10;
                                case 2: v = Fetch(); Out((A << 8) | v, A); WZ = ((v + 1) & 0xFF) | (A << 8); return 11;
                                case 3: v = Fetch(); a = (A << 8) | v; A = In(a); WZ = (a + 1) & 0xFFFF; return 11;
                                case 4:
                                    v = Rd16(SP); Wr16(SP, GetXY()); SetXY(v); WZ = v;
                                    return 19;
                                case 5:
                                    { byte t1 = D; D = H; H = t1; t1 = E; E = L; L = t1; }
                                    return 4;
                                case 6: IFF1_ei = IFF2 = false; return 4;
                                default: IFF1_ei = IFF2 = true; EiDelay = true; return 4;
                            }
                        case 4:
                            a = Fetch16(); WZ = a;
                            if (!Cond(y)) return 10;
                            Push(PC); PC = (ushort)a; ProfEvent = 1;
                            return 17;
                        case 5:
                            if (q == 0) { Push(GetRP2(p)); return 11; }
                            a = Fetch16(); WZ = a;
                            Push(PC); PC = (ushort)a; ProfEvent = 1;
                            return 17;
                        case 6:
                            Alu(y, Fetch());
                            return 7;
                        default:
                            Push(PC); PC = (ushort)(y * 8); WZ = PC; ProfEvent = 1;
                            return 11;
                    }
            }
        }

        private static int ExecCB()
        {
            byte op = FetchOpcode();
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7;
            if (z == 6)
            {
                int a = HL();
                byte v = Rd(a);
                switch (x)
                {
                    case 0: pokeb(a, Rot(y, v)); return 15;
                    case 1: Bit(y, v, WZ >> 8); return 12;
                    case 2: pokeb(a, v & ~(1 << y)); return 15;
                    default: pokeb(a, v | (1 << y)); return 15;
                }
            }
            byte r = GetR(z);
            switch (x)
            {
                case 0: SetR(z, Rot(y, r)); break;
                case 1: Bit(y, r, r); break;
                case 2: SetR(z, (byte)(r & ~(1 << y))); break;
                default: SetR(z, (byte)(r | (1 << y))); break;
            }
            return 8;
        }

        /// <summary>DDCB/FDCB d op: the result also goes to register z unless z is 6.</summary>
        private static int ExecXYCB()
        {
            int a = (GetXY() + (sbyte)Fetch()) & 0xFFFF;
            WZ = a;
            byte op = Fetch();
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7;
            byte v = Rd(a);
            if (x == 1) { Bit(y, v, a >> 8); return 16; }
            v = x == 0 ? Rot(y, v) : x == 2 ? (byte)(v & ~(1 << y)) : (byte)(v | (1 << y));
            pokeb(a, v);
            if (z != 6) { Xy = 0; SetR(z, v); }
            return 19;
        }

        private static int ExecED()
        {
            byte op = FetchOpcode();
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1;
            int a, v;
            if (x == 1)
            {
                switch (z)
                {
                    case 0:
                        v = In(BC()); WZ = (BC() + 1) & 0xFFFF;
                        F = (byte)((F & FC) | SZP[v]);
                        if (y != 6) SetR(y, (byte)v);
                        return 12;
                    case 1:
                        Out(BC(), y == 6 ? (byte)0 : GetR(y)); WZ = (BC() + 1) & 0xFFFF;
                        return 12;
                    case 2:
                        if (q == 0) Sbc16(GetRP(p)); else Adc16(GetRP(p));
                        return 15;
                    case 3:
                        a = Fetch16(); WZ = (a + 1) & 0xFFFF;
                        if (q == 0) Wr16(a, GetRP(p)); else SetRP(p, Rd16(a));
                        return 20;
                    case 4:
                        v = A; A = 0; Alu(2, (byte)v);
                        return 8;
                    case 5:
                        IFF1_ei = IFF2;
                        PC = (ushort)Pop(); WZ = PC; ProfEvent = 2;
                        return 14;
                    case 6:
                        IM = (y & 3) == 0 || (y & 3) == 1 ? 0 : (y & 3) - 1;
                        return 8;
                    default:
                        switch (y)
                        {
                            case 0: I = A; return 9;
                            case 1: _R = A; return 9;
                            case 2: A = I; F = (byte)((F & FC) | SZ[A] | (IFF2 ? FP : 0)); return 9;
                            case 3: A = _R; F = (byte)((F & FC) | SZ[A] | (IFF2 ? FP : 0)); return 9;
                            case 4:
                                a = HL(); v = Rd(a);
                                pokeb(a, (A << 4) | (v >> 4)); A = (byte)((A & 0xF0) | (v & 0x0F));
                                F = (byte)((F & FC) | SZP[A]); WZ = (a + 1) & 0xFFFF;
                                return 18;
                            case 5:
                                a = HL(); v = Rd(a);
                                pokeb(a, (v << 4) | (A & 0x0F)); A = (byte)((A & 0xF0) | (v >> 4));
                                F = (byte)((F & FC) | SZP[A]); WZ = (a + 1) & 0xFFFF;
                                return 18;
                            default: return 8;
                        }
                }
            }
            if (x == 2 && y >= 4 && z <= 3) return Block(y, z);
            return 8;
        }

        /// <summary>LDI/CPI/INI/OUTI family: y 4 = inc, 5 = dec, 6/7 = repeating; z = kind.</summary>
        private static int Block(int y, int z)
        {
            int dir = (y & 1) == 0 ? 1 : -1;
            bool rep = y >= 6;
            int v, n, hl = HL();
            switch (z)
            {
                case 0: // LDx
                    v = Rd(hl);
                    pokeb(DE(), v);
                    HL(hl + dir & 0xFFFF); DE(DE() + dir & 0xFFFF); BC(BC() - 1 & 0xFFFF);
                    n = v + A;
                    F = (byte)((F & (FS | FZ | FC)) | (BC() != 0 ? FP : 0) | (n & FX) | ((n << 4) & FY));
                    if (rep && BC() != 0) { PC -= 2; WZ = PC + 1; return 21; }
                    return 16;
                case 1: // CPx
                    {
                        v = Rd(hl);
                        int r = (A - v) & 0xFF;
                        int h = (A ^ v ^ r) & FH;
                        HL(hl + dir & 0xFFFF); BC(BC() - 1 & 0xFFFF);
                        WZ = WZ + dir & 0xFFFF;
                        n = r - (h != 0 ? 1 : 0);
                        F = (byte)((F & FC) | (SZ[r] & (FS | FZ)) | h | FN | (BC() != 0 ? FP : 0) | (n & FX) | ((n << 4) & FY));
                        if (rep && BC() != 0 && r != 0) { PC -= 2; WZ = PC + 1; return 21; }
                        return 16;
                    }
                case 2: // INx
                    v = In(BC());
                    WZ = BC() + dir & 0xFFFF;
                    B--;
                    pokeb(hl, v);
                    HL(hl + dir & 0xFFFF);
                    n = v + ((C + dir) & 0xFF);
                    break;
                default: // OUTx
                    v = Rd(hl);
                    B--;
                    WZ = BC() + dir & 0xFFFF;
                    Out(BC(), (byte)v);
                    HL(hl + dir & 0xFFFF);
                    n = v + L;
                    break;
            }
            F = (byte)(SZ[B] | ((v & 0x80) != 0 ? FN : 0) | (n > 0xFF ? FH | FC : 0) | (SZP[(n & 7) ^ B] & FP));
            if (rep && B != 0) { PC -= 2; return 21; }
            return 16;
        }
        #endregion

        #region Timing and run loop
        /// <summary>Advances the machine by T-states already spent by the CPU.</summary>
        internal static void Tick(int t)
        {
            CycleAll += t;
            Tstates += t;
            VideoTacts += t;
            ULA.Ula_Beam_Sync(t);
            TapeTacts += t;
            if (TapeTacts >= TapeSimulatorTicksToCall)
            {
                TapeTacts -= TapeSimulatorTicksToCall;
                if (ULA.TapeState == ULA.TapePlay) ULA.LoadSaveTapeWave();
            }
            sDmaTacts += t;
            while (sDmaTacts >= 80)
            {
                sDmaTacts -= 80;
                int stolen = sDMA.Tact80();
                if (stolen > 0)
                {
                    CycleAll += stolen; VideoTacts += stolen;
                    ULA.Ula_Beam_Sync(stolen);
                    if (Profiler.Enabled) Profiler.AddSpecial(3, stolen);
                }
            }
            if (MB03.Enable) MB03.Copper_tacts(t);
            if (D80.Enable) WD2797.Sync(t);
            if (ULA.HGFX_ResetBuffer_Pos < 153600) HgfxClearing = true;
            if (HgfxClearing) HgfxClear(t << HGFX_FastMode);
        }

        /// <summary>HGFX fast clear (HGFX register 2): clears the planes of HGFX_PlanarMaskTemp in n more pixels of the
        /// buffer the mode draws to (HGFX_FastMode 3 clears 8 pixels a T-state, 0 one).</summary>
        private static void HgfxClear(int n)
        {
            int g = ULA.GraphicsMode, p = ULA.HGFX_ResetBuffer_Pos, bound = ULA.HGFX_FastBufferBound();
            int end = Math.Min(bound, p + n), off = g == 8 ? ULA.HGFX_WriteVideoram * 103680 : 0;
            byte keep = (byte)~ULA.HGFX_PlanarMaskTemp;
            for (; p < end; p++)
            {
                if (g >= 6 && g <= 9) ULA.HGFXVideoPAL[off + p] &= keep;
                else if (g == 5) { ULA.HGFXVideo[0, p] &= keep; ULA.HGFXVideo[1, p] &= keep; }
                else ULA.HGFXVideo[ULA.HGFX_WriteVideoram, p] &= keep;
            }
            ULA.HGFX_ResetBuffer_Pos = p;
            HgfxClearing = p < bound;
        }

        /// <summary>Moves one byte of the fast DMA transfer started by FDMA register 0 (16-bit addresses over the CPU bus,
        /// 24-bit ones in eSRAM; after Copy bytes the address skips Modulo; FillMode keeps the source). The sparse
        /// "float" modes (Prefs bits 3/4) are not modelled.</summary>
        private static void FdmaByte()
        {
            FDMA_def f = ULA.FDMA_reg[ULA.FDMA_LastSada];
            byte v;
            if (!f.FDMA_S_24b) v = Rd(f.FLDIR_S_Adr16T);
            else if (f.FLDIR_S_Adr24T < Element.eSRAM.Length) { v = Element.eSRAM[f.FLDIR_S_Adr24T]; if (MemMonitor == 1) Element.MemMonitorRead(f.FLDIR_S_Adr24T, v, true); }
            else v = 0xFF;
            if (!f.FDMA_D_24b) pokeb(f.FLDIR_D_Adr16T, v);
            else if (f.FLDIR_D_Adr24T < Element.eSRAM.Length) Element.eSRAM[f.FLDIR_D_Adr24T] = v;
            if (!f.FillMode)
            {
                if (f.FDMA_S_24b) f.FLDIR_S_Adr24T = FdmaNext(f.FLDIR_S_Adr24T, ref f.FLDIR_S_CopyT, f.FLDIR_S_Copy, f.FLDIR_S_Modulo, 0xFFFFFF);
                else f.FLDIR_S_Adr16T = FdmaNext(f.FLDIR_S_Adr16T, ref f.FLDIR_S_CopyT, f.FLDIR_S_Copy, f.FLDIR_S_Modulo, 0xFFFF);
            }
            if (f.FDMA_D_24b) f.FLDIR_D_Adr24T = FdmaNext(f.FLDIR_D_Adr24T, ref f.FLDIR_D_CopyT, f.FLDIR_D_Copy, f.FLDIR_D_Modulo, 0xFFFFFF);
            else f.FLDIR_D_Adr16T = FdmaNext(f.FLDIR_D_Adr16T, ref f.FLDIR_D_CopyT, f.FLDIR_D_Copy, f.FLDIR_D_Modulo, 0xFFFF);
            ULA.FLDIR_LengthT--;
        }

        private static int FdmaNext(int adr, ref int copyT, int copy, int modulo, int mask)
        {
            adr++;
            if (copy != 0 && --copyT <= 0) { copyT = copy; adr += modulo; }
            return adr & mask;
        }

        /// <summary>Executes one instruction with all its timing side effects; true when a breakpoint stops the CPU.</summary>
        internal static bool StepTimed()
        {
            if (ULA.FLDIR_LengthT > 0 || DMA.DMA_Busy)
            {
                // The fast DMA, else the Z80-DMA, owns the bus until its length runs out; the CPU waits.
                bool fast = ULA.FLDIR_LengthT > 0;
                int bt = fast ? FdmaByteT : DMA.TransferByte();
                if (fast) FdmaByte();
                if (Profiler.Enabled) Profiler.AddSpecial(fast ? 2 : 1, bt);
                Tick(bt);
                return false;
            }
            int pc = PC;
            bool halt = Halted;
            int t = Step();
            if (Profiler.Enabled) Profiler.Exec(pc, LocOf(pc), t, halt, ProfEvent, SP);
            if (!halt) LED_Matrix_Map[pc >> 10] = 25;
            Tick(t);
            if (Z80debugEnable && DebugCheck()) return true;
            return false;
        }

        /// <summary>T-states of one frame in CPU cycles.</summary>
        private static int FrameTacts() => (ULA.TimingMachine == ULA.ModelSpectrum128 ? 70908 : 69888) * Hz_multiplierX;

        /// <summary>Runs the CPU until the end of the frame, a pause request or a breakpoint.</summary>
        private static void RunFrame()
        {
            int frame = FrameTacts();
            while (VideoTacts < frame)
            {
                if (CPU_pause || Stop) return;
                if (StepTimed()) { Pause(); return; }
            }
            FrameEnd();
        }

        private static void FrameEnd()
        {
            ULA.VideoSyncReset();
            ULA.UlaSync();
            for (int i = 0; i < 64; i++) if (LED_Matrix_Map[i] > 0) LED_Matrix_Map[i]--;
            TactRealTime = Tstates / (double)ULA.Get_Hz();
        }

        /// <summary>The CPU thread (ULA.CPUrun): 50 frames a second, unthrottled under MegaTurbo.</summary>
        public static void Run()
        {
            Stopwatch sw = Stopwatch.StartNew();
            double next = 0;
            while (true)
            {
                if (CPU_pause || Stop)
                {
                    if (!CPU_is_paused) { TactRealTime = Tstates / (double)ULA.Get_Hz(); CPU_is_paused = true; }
                    if (DebugMode == 1) DoSingleStep();
                    else Thread.Sleep(5);
                    next = sw.Elapsed.TotalMilliseconds;
                    continue;
                }
                CPU_is_paused = false;
                RunFrame();
                if (MegaTurbo) { next = sw.Elapsed.TotalMilliseconds; continue; }
                next += 20.0;
                double now = sw.Elapsed.TotalMilliseconds;
                if (next - now > 1) Thread.Sleep((int)(next - now));
                else if (now - next > 200) next = now;
            }
        }

        private static void DoSingleStep()
        {
            DebugMode = 0;
            if (VideoTacts >= FrameTacts()) FrameEnd();
            StepTimed();
            Pause();
        }

        private static void Pause()
        {
            CPU_pause = true;
            TactRealTime = Tstates / (double)ULA.Get_Hz();
            FollowPC_Change_ASME = true;
            FollowPC_Change_DBG = true;
        }
        #endregion

        #region Debugger
        public static void Debug_RUN() { DebugMode = 0; CPU_pause = false; }
        public static void Debug_STOP() { DebugMode = 0; Pause(); }
        public static void Debug_STEP() { if (CPU_is_paused) DebugMode = 1; }

        /// <summary>Steps over CALL, RST, DJNZ and repeating block instructions by running to the next instruction.</summary>
        public static void Debug_STEP_OVER()
        {
            if (!CPU_is_paused) return;
            int op = peekB_Fast(PC), len = 0;
            if (op == 0xCD || (op & 0xC7) == 0xC4) len = 3;
            else if ((op & 0xC7) == 0xC7 || op == 0x10) len = (op == 0x10) ? 2 : 1;
            else if (op == 0xED && (peekB_Fast(PC + 1) & 0xF4) == 0xB0) len = 2;
            if (len == 0) { DebugMode = 1; return; }
            StepAdr = (PC + len) & 0xFFFF;
            DebugMode = 2;
            CPU_pause = false;
        }

        /// <summary>Runs until the current routine returns (a RET that lifts SP above its level).</summary>
        public static void Debug_STEP_OUT()
        {
            if (!CPU_is_paused) return;
            StepSP = SP;
            DebugMode = 3;
            CPU_pause = false;
        }

        private static bool DebugCheck()
        {
            switch (DebugMode)
            {
                case 2: if (PC == StepAdr) { DebugMode = 0; return true; } break;
                case 3: if (ProfEvent == 2 && SP > StepSP) { DebugMode = 0; return true; } break;
            }
            return BreakPoints.Length > 0 && BPcheck();
        }

        /// <summary>True when a PC breakpoint sits on the current PC in the memory now mapped there.</summary>
        public static bool BPcheck()
        {
            foreach (BreakPointDef b in BreakPoints)
            {
                if (b.BreakPointType != 1 || PC < b.ValueRangeFrom || PC > b.ValueRangeTo) continue;
                int page;
                switch (b.Device)
                {
                    case 1: page = MB03.GetAbsRamPage(PC); break;
                    case 2: page = Element.GetAbsAdr(PC, out _) >> 13; break;
                    default: page = RamMap[PC >> 14]; break;
                }
                if (page == b.RamPage) return true;
            }
            return false;
        }

        public static void AddBreakpoint(BreakPointDef bp)
        {
            lock (BreakPoints)
            {
                BreakPointDef[] n = new BreakPointDef[BreakPoints.Length + 1];
                Array.Copy(BreakPoints, n, BreakPoints.Length);
                n[BreakPoints.Length] = bp;
                BreakPoints = n;
            }
        }

        /// <summary>Removes one PC breakpoint at adr on device; false when there was none.</summary>
        public static bool DeleteBreakpointByAdress(int adr, int device)
        {
            lock (BreakPoints)
            {
                int i = Array.FindIndex(BreakPoints, b => b.BreakPointType == 1 && b.ValueRangeFrom == adr && b.Device == device);
                if (i < 0) return false;
                List<BreakPointDef> l = new List<BreakPointDef>(BreakPoints);
                l.RemoveAt(i);
                BreakPoints = l.ToArray();
                return true;
            }
        }

        public static int BreakpointExistByName(string name)
        {
            lock (BreakPoints)
            {
                for (int i = 0; i < BreakPoints.Length; i++)
                    if (BreakPoints[i].Name == name || (BreakPoints[i].BreakPointType >= 6 && BreakPoints[i].WatchID < WatchNames.Count && WatchNames[BreakPoints[i].WatchID] == name))
                        return i;
            }
            return -1;
        }

        /// <summary>Drops the entries the assembler made (editor breakpoints keep theirs via the next build).</summary>
        public static void DeleteCompilersBreakpoint()
        {
            lock (BreakPoints)
                BreakPoints = Array.FindAll(BreakPoints, b => !b.ByCompiler);
        }

        public static int WatchData_Add(string name)
        {
            lock (WatchNames)
            {
                WatchNames.Add(name);
                return WatchNames.Count - 1;
            }
        }

        public static void WatchData_Clear()
        {
            lock (WatchNames) WatchNames.Clear();
        }
        #endregion

        /// <summary>The profiler location code of the memory behind a CPU address (as the assembler writes it).</summary>
        private static int LocOf(int pc)
        {
            int m = ULA.SelectedModel;
            if (pc < 0x4000)
            {
                if (pc >= 0x2000 && DivIDE.Enable && DivIDE.Paged) return Profiler.LocCode(7, DivIDE.Bank);
                if (MB03.Enable && ULA.gZxi0Device == 0)
                {
                    int pg = MB03.GetAbsRamPage(pc);
                    if (pg >= 0) return Profiler.LocCode(4, pg);
                }
                if (m == ULA.ModelElement)
                {
                    int abs = Element.GetAbsAdr(pc, out bool rom);
                    if (abs >= 0) return rom ? Profiler.LocCode(6, abs >> 14) : Profiler.LocCode(5, abs >> 13);
                }
                if (m == 1 || m == 2 || m == 8 || m == 128) return Profiler.LocCode(2, 0);
            }
            else if (m == 1) return Profiler.LocCode(1, 0);
            else if (m == 2 || m == 8 || m == 128) return Profiler.LocCode(3, RamMap[pc >> 14]);
            return Profiler.LocCode(8, RamMap[pc >> 14]);
        }
    }
}
