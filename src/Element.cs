using System;
using System.IO;

namespace LordeNo
{
    /// <summary>
    /// The Element's internal device ("device 1" of the g-port 0x00): its memory (eSRAM in 8 KB
    /// pages, the flash eROM in 16 KB pages per ROM set), the e-ports of its setup, and the bus
    /// windows of its units (LCU2, EINT, sDMA, Sprites, Copper).
    ///
    /// Paging works like MB03's paged layout, but per 16 KB zone of the CPU space: port 0x73 selects
    /// the zone, and that zone's port 0x53 (memory nibble 2 = eSRAM, 6 = flash, bits 0/1 = write
    /// enable of the lower/upper 8 KB) and Area0 (0x07/0x27) / Area1 (0x47/0x67) page numbers are
    /// written. A zone is paged while memory mode (g-port 0x10) is on and its nibble is non-zero;
    /// otherwise the lowest 16 KB shows flash page FlashArea (7FFD bit 4 picks 0/1 in 128K modes)
    /// and the rest is the ZX RAM of Z80.RamMap.
    /// Port 0x3B: masks 0x7C/0x7D g-port select/data (shared g-ports go through MB03's handler),
    /// 0x78/0x79 e-port select/data, 0xFC/0xFD PS/2 select/data.
    /// </summary>
    public static class Element
    {
        private const int PageSize = 8192;
        private const int RomSets = 2, RomPages = 8;
        private const int Mem_eSRAM = 2, Mem_Flash = 6;
        /// <summary>g-ports of the units: EINT mode (bit 0 start, bit 7 write lock) and window base.</summary>
        private const int gEINT_Mode = 0x7E, gEINT_Base = 0x7F;
        private const int gLCU2_Ctrl = 0x60, gLCU2_Base = 0x61;

        /// <summary>e-ports: [0] machine mode (0 = 48K, 1 = 128K clock, 6/7 = extended 7FFD, 9 = MHB paging),
        /// [2] bit 2 Covox, [0x2E] bit 0 DMA, [0x38] bit 0 memory extension to 3 MB.</summary>
        public static byte[] eZXI_Ports = new byte[256];
        public static byte[] eSRAM = new byte[0];
        public static byte[,,] eROM = new byte[RomSets, RomPages, 16384];
        public static int ROM_Sada = 0;
        public static int FlashArea = 0;
        public static bool Div_MAPRAM = false;
        public static byte Div_ControlRegister = 0;
        /// <summary>16 MB option (2432 pages); without it 128 pages, or 384 with e-port 0x38 bit 0.</summary>
        public static bool Mem16MB = true;
        public static int ElementMaxPages_protected = 2432;
        public static DateTime buildDateTime = File.GetLastWriteTime(typeof(Element).Assembly.Location);

        private static bool SetupDone = false;
        private static int Zone = 0;
        private static readonly int[] Area0 = new int[4], Area1 = new int[4];
        private static readonly byte[] h53 = new byte[4];
        private static int ePortSelect = 0, uPortSelect = 0;
        private static readonly byte[] FRAM = new byte[8192];
        private static readonly byte[] LCU2 = new byte[64];

        public static bool Reset(bool Cold)
        {
            if (Cold || !SetupDone)
            {
                if (!SetupDone)
                {
                    eZXI_Ports[0] = 1;
                    SetupDone = true;
                }
                ElementMaxPages_protected = Mem16MB ? 2432 : ((eZXI_Ports[0x38] & 1) != 0 ? 384 : 128);
                try
                {
                    if (eSRAM.Length != ElementMaxPages_protected * PageSize)
                        eSRAM = new byte[ElementMaxPages_protected * PageSize];
                }
                catch (OutOfMemoryException)
                {
                    eSRAM = new byte[0];
                    XNA.Info("Out of Memory. Element disabled.");
                    return false;
                }
                Div_MAPRAM = false;
            }
            Zone = 0;
            Array.Clear(Area0, 0, 4);
            Array.Clear(Area1, 0, 4);
            Array.Clear(h53, 0, 4);
            FlashArea = 0;
            Div_ControlRegister = 0;
            ePortSelect = uPortSelect = 0;
            Array.Clear(LCU2, 0, LCU2.Length);
            ULA.gZxi0Device = ULA.SelDevElement;
            ULA.gZXI_Ports[0x10] = 0;
            ULA.gZXI_Ports[gLCU2_Ctrl] = 0;
            ULA.gZXI_Ports[gEINT_Mode] = 0;
            Copper.Reset();
            Sprites.Reset();
            EINT.Reset();
            MB03.Copper_Reset();
            return true;
        }

        /// <summary>Counts resets in the little-endian word at FRAM 8180, as MB03 does.</summary>
        public static void ResetCounterFram()
        {
            uint c = BitConverter.ToUInt32(FRAM, 8180) + 1;
            Array.Copy(BitConverter.GetBytes(c), 0, FRAM, 8180, 4);
        }

        /// <summary>
        /// Loads the flash sets from Content\Roms\Element\elementN.rom (N = set, 8 pages of 16 KB
        /// each), and puts flash pages 0 and 1 of the current set into RAM pages 8 and 9, where
        /// ChangeHW maps the ROM.
        /// </summary>
        public static void LoadROMs()
        {
            for (int s = 0; s < RomSets; s++)
            {
                string f = ZXspectrumForm.AppPath + "Content\\Roms\\Element\\element" + s + ".rom";
                if (!File.Exists(f)) continue;
                byte[] d = File.ReadAllBytes(f);
                for (int i = 0; i < d.Length && i < RomPages * 16384; i++)
                    eROM[s, i >> 14, i & 0x3FFF] = d[i];
            }
            for (int p = 0; p < 2; p++)
                for (int i = 0; i < 16384; i++)
                    Z80.RAM[i, 8 + p] = eROM[ROM_Sada, p, i];
        }

        public static void Memory_dispose()
        {
            eSRAM = new byte[0];
        }

        public static byte ReadESRAM(int Adr)
        {
            return eSRAM[Adr];
        }

        public static void WriteESRAM(int Adr, byte Value)
        {
            eSRAM[Adr] = Value;
        }

        /// <summary>Marks a read of eSRAM in the memory monitor (MemMonitor 1), as MB03 marks its own; Dma = read by a DMA
        /// unit, which runs outside an opcode fetch (Z80.M1 off), so it gets no M1 mark.</summary>
        public static void MemMonitorRead(int Adr, byte Value, bool Dma)
        {
            MB03.MemMonitorRead(Adr, Value, 1);
        }

        /// <summary>Memory nibble of the zone holding Adr, 0 when the zone is not paged.</summary>
        private static int ZoneMemory(int Adr)
        {
            if (ULA.gZxi0Device != ULA.SelDevElement || ULA.gZXI_Ports[0x10] == 0) return 0;
            return h53[Adr >> 14] >> 4;
        }

        /// <summary>8 KB page shown at Adr by its zone (Area0 for the lower half, Area1 for the upper).</summary>
        private static int ZonePage(int Adr)
        {
            return (Adr & 0x2000) == 0 ? Area0[Adr >> 14] : Area1[Adr >> 14];
        }

        /// <summary>
        /// Where Adr lies in the Element's memory: an eSRAM offset, or with isRom a flash offset
        /// (page * 16384 + address) within the current set; -1 when ZX RAM answers there.
        /// </summary>
        public static int GetAbsAdr(int Adr, out bool isRom)
        {
            isRom = false;
            Adr &= 0xFFFF;
            switch (ZoneMemory(Adr))
            {
                case 0:
                    break;
                case Mem_eSRAM:
                    int a = ZonePage(Adr) * PageSize + (Adr & 0x1FFF);
                    return a < eSRAM.Length ? a : -1;
                case Mem_Flash:
                    isRom = true;
                    a = ZonePage(Adr) * PageSize + (Adr & 0x1FFF);
                    return a < RomPages * 16384 ? a : -1;
                default:
                    return -1;
            }
            if (Adr < 0x4000)
            {
                isRom = true;
                return (FlashArea & 7) * 16384 + Adr;
            }
            return -1;
        }

        private static bool InLCU2(int Adr)
        {
            return (ULA.gZXI_Ports[gLCU2_Ctrl] & 1) != 0 && (Adr >> 8) == ULA.gZXI_Ports[gLCU2_Base];
        }

        private static bool InEINT(int Adr)
        {
            return EINT.Enabled && Adr >= EINT.Base && Adr < EINT.Base + EINT.Regs.Length;
        }

        /// <summary>CPU read of the Element's windows and memory; false = ZX RAM (Z80.RamMap) answers.</summary>
        public static bool ReadMem(int Adr, out byte Value)
        {
            Adr &= 0xFFFF;
            if (InLCU2(Adr)) { Value = LCU2[Adr & 0x3F]; return true; }
            if (InEINT(Adr)) { Value = EINT.Regs[Adr - EINT.Base]; return true; }
            if (Sprites.Read(Adr, out Value)) return true;
            if (Copper.Read(Adr, out Value)) return true;
            Value = 0xFF;
            bool isRom;
            int a = GetAbsAdr(Adr, out isRom);
            if (a < 0) return ZoneMemory(Adr) != 0;
            if (isRom)
                Value = eROM[ROM_Sada, a >> 14, a & 0x3FFF];
            else
            {
                Value = eSRAM[a];
                if (Z80.MemMonitor == 1) MemMonitorRead(a, Value, false);
            }
            return true;
        }

        /// <summary>
        /// CPU write to the Element's windows and memory; false = the byte goes to ZX RAM. Writes to
        /// the screen pages are also copied into the sprite pattern memory (Sprites.ScreenCopy).
        /// </summary>
        public static bool WriteMem(int Adr, byte Value)
        {
            Adr &= 0xFFFF;
            if (InLCU2(Adr))
            {
                if ((ULA.gZXI_Ports[gLCU2_Ctrl] & 0x80) == 0 && (Adr & 0xFF) < LCU2.Length) LCU2_Write(Adr & 0x3F, Value);
                return true;
            }
            if (InEINT(Adr))
            {
                if (EINT.WriteEnabled) EINT.WriteReg(Adr - EINT.Base, Value);
                return true;
            }
            if (sDMA.Enable && Adr >= sDMA.REG_Adr && Adr < sDMA.REG_Adr + 128)
            {
                sDMA.WriteMem(Adr - sDMA.REG_Adr, Value);
                return true;
            }
            if (Sprites.Write(Adr, Value)) return true;
            if (Copper.Write(Adr, Value)) return true;
            int mem = ZoneMemory(Adr);
            if (mem != 0)
            {
                bool enabled = (h53[Adr >> 14] & ((Adr & 0x2000) == 0 ? 1 : 2)) != 0;
                int a = ZonePage(Adr) * PageSize + (Adr & 0x1FFF);
                if (mem == Mem_eSRAM && enabled && a < eSRAM.Length)
                {
                    eSRAM[a] = Value;
                    if (Z80.MemMonitor == 1) MB03.MemMonitorWrite(a, Value, 1);
                }
                return true;
            }
            if (Adr < 0x4000)
            {
                if (!Z80.ROM_Read_Only) eROM[ROM_Sada, FlashArea & 7, Adr] = Value;
                return true;
            }
            int page = Z80.RamMap[Adr >> 14];
            if (page == 5) Sprites.ScreenCopy(0, Adr & 0x3FFF, Value);
            else if (page == 7) Sprites.ScreenCopy(1, Adr & 0x3FFF, Value);
            return false;
        }

        public static void WritePort(int Mask, int Port, int Value)
        {
            Value &= 0xFF;
            switch (Port)
            {
                case 0x3B:
                    switch (Mask)
                    {
                        case 0x7C:
                            MB03.WritePort(Mask, Port, Value);
                            return;
                        case 0x7D:
                            MB03.WritePort(Mask, Port, Value);
                            gPortWrite(MB03.ZXI_gPortSelect, Value);
                            return;
                        case 0x78: ePortSelect = Value; return;
                        case 0x79: eZXI_Ports[ePortSelect] = (byte)Value; return;
                        case 0xFC: uPortSelect = Value; return;
                    }
                    return;
                case 0x73: Zone = Value & 3; return;
                case 0x53: h53[Zone] = (byte)Value; return;
                case 0x07: Area0[Zone] = (Area0[Zone] & 0xFF00) | Value; return;
                case 0x27: Area0[Zone] = (Area0[Zone] & 0xFF) | (Value << 8); return;
                case 0x47: Area1[Zone] = (Area1[Zone] & 0xFF00) | Value; return;
                case 0x67: Area1[Zone] = (Area1[Zone] & 0xFF) | (Value << 8); return;
                case 0xE3:
                    // DivMMC control, as on MB03: bit 6 sets MAPRAM to the inverse of bit 7.
                    if ((Value & 0x40) != 0) Div_MAPRAM = (Value & 0x80) == 0;
                    Div_ControlRegister = (byte)Value;
                    return;
            }
        }

        /// <summary>The Element's own g-ports, after MB03's handler stored the value and served the shared ones.</summary>
        private static void gPortWrite(int Select, int Value)
        {
            switch (Select)
            {
                case 0x70: case 0x71: case 0x72: case 0x73: case 0x74:
                    Sprites.WritePort(Select, Value);
                    break;
                case 0x78: case 0x79: case 0x7A:
                    Copper.WritePort(Select, Value);
                    break;
                case gEINT_Mode:
                    EINT.SetMode(Value);
                    break;
                case gEINT_Base:
                    EINT.SetBase(Value);
                    break;
            }
        }

        public static int ReadPort(int Mask, int Port)
        {
            switch (Port)
            {
                case 0x73: return Zone;
                case 0x53: return h53[Zone];
                case 0x07: return Area0[Zone] & 0xFF;
                case 0x27: return (Area0[Zone] >> 8) & 0xFF;
                case 0x47: return Area1[Zone] & 0xFF;
                case 0x67: return (Area1[Zone] >> 8) & 0xFF;
                case 0x3B:
                    switch (Mask)
                    {
                        case 0x7C: return MB03.ZXI_gPortSelect;
                        case 0x7D:
                            switch (MB03.ZXI_gPortSelect)
                            {
                                case 0x00: case 0x01: case 0x08: case 0x10: case 0x1C: case 0x1D:
                                case 0x20: case 0x21: case 0x22: case 0x23: case 0x2F: case 0x40: case 0x41:
                                    return MB03.ReadPort(Mask, Port);
                                case 0x11: return ElementMaxPages_protected & 0xFF;
                                case 0x12: return ElementMaxPages_protected >> 8;
                            }
                            return ULA.gZXI_Ports[MB03.ZXI_gPortSelect];
                        case 0x78: return ePortSelect;
                        case 0x79: return eZXI_Ports[ePortSelect];
                        case 0xFC: return uPortSelect;
                        case 0xFD:
                            switch (uPortSelect)
                            {
                                case 0x04: return PS2Fifo.Pop();
                                case 0x05: return PS2Fifo.Length;
                                case 0x06: return PS2Fifo.Peek();
                            }
                            return 0xFF;
                    }
                    break;
            }
            return -1;
        }

        // LCU2: A 0x00, B 0x04, C 0x08, D 0x0C (32 bit), M = A*B+C 0x10 (64 bit), Q = M/D 0x18,
        // R = M%D 0x1C (together Z, 64 bit), CPL Z = ~Z 0x28, SUB = A-B 0x30. All little-endian;
        // a write recomputes what depends on it (a zero divisor keeps Q and R).
        private static ulong LCU2_Get(int Off, int Len)
        {
            ulong v = 0;
            for (int i = Len - 1; i >= 0; i--) v = (v << 8) | LCU2[Off + i];
            return v;
        }

        private static void LCU2_Put(int Off, int Len, ulong v)
        {
            for (int i = 0; i < Len; i++, v >>= 8) LCU2[Off + i] = (byte)v;
        }

        private static void LCU2_Write(int Off, byte Value)
        {
            LCU2[Off] = Value;
            if (Off < 0x0C) LCU2_Put(0x10, 8, LCU2_Get(0x00, 4) * LCU2_Get(0x04, 4) + LCU2_Get(0x08, 4));
            if (Off < 0x18)
            {
                ulong d = LCU2_Get(0x0C, 4), m = LCU2_Get(0x10, 8);
                if (d != 0)
                {
                    LCU2_Put(0x18, 4, m / d);
                    LCU2_Put(0x1C, 4, m % d);
                }
            }
            LCU2_Put(0x28, 8, ~LCU2_Get(0x18, 8));
            LCU2_Put(0x30, 4, LCU2_Get(0x00, 4) - LCU2_Get(0x04, 4));
        }

        public static long LCU2_MonGet(int Off, int Len)
        {
            return (long)LCU2_Get(Off, Len);
        }

        public static void LCU2_MonSet(int Off, int Len, long Value)
        {
            for (int i = 0; i < Len; i++, Value >>= 8) LCU2_Write(Off + i, (byte)Value);
        }
    }
}
