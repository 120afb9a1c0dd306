/*
 * Emulates a paged memory and I/O expansion for the emulated Z80 machine. It maps SRAM, ROM pages,
 * FRAM, an HGFX video buffer or a small arithmetic area (LCU) into the CPU window 0-16383, and it
 * answers configuration, clock, UART, IDE and stack ports. Reset allocates the buffers, restores
 * FRAM, SRAM and clock SRAM from mem.dump, loads the ROM images and copies the persisted
 * configuration bytes into mZXI_Ports. Memory_dispose writes the same dump back and drops the
 * buffers, so Reset must run again before memory access. ReadMemory, ReadMemoryNoTrap, ReadMem and
 * WriteMem choose a layout from Machine, h53_Memory, Area0/Area1, Div_ControlRegister and Trapped,
 * which WritePort, Reset, NMI and the PC trap methods change; a false or -1 result leaves the
 * access to the caller. All state lives in static fields shared with ULA, Z80 and IDE.
 */
namespace LordeNo
{
   public class MB03
    {
        /// <summary>
        /// Memory sizes counted in 8 KB pages: 128 × 8192 bytes is 1 MB, 2048 × 8192 is 16 MB and
        /// 65536 × 8192 is 512 MB.
        /// </summary>
        public const int RAMe_1MB = 128;
        public const int RAMe_3MB = 384;
        public const int RAM_2MB = 256;
        public const int RAM_8MB = 1024;
        public const int RAM_16MB = 2048;
        public const int RAM_512MB = 65536;

        /// <summary>
        /// LoadSettings sets this from the result of Reset, and Memory_dispose and a failed Reset
        /// clear it. NMI and ButtonExtra check it before acting.
        /// </summary>
        public static bool Enable = false;
        /// <summary>
        /// Size of SRAM in 8 KB pages: 2048 pages give 16,777,216 bytes. Reset copies it into
        /// MemoryTotalPages, which bounds the SRAM page checks.
        /// </summary>
        private static int MemorySize = 2048;
        /// <summary>
        /// Page count reported for the internal device. Port 0x3b mask 0x7D, selects 0x11 and 0x12,
        /// read it back as 0x80 and 1 (384 = 0x180), and Reset derives eSRAM_mask from it.
        /// </summary>
        public static int ElementMemSize = 384;

        /// <summary>
        /// Six bytes returned in reverse order by port 0x3b masks 0x71 to 0x76 while
        /// ZXI_mPortSelect is 0xFF: mask 0x71 returns element 5 and mask 0x76 returns element 0.
        /// </summary>
        private static byte[] CoreTxt = new byte[] { 25, 6, 11, 0, 0, 0 };

        /// <summary>
        /// 256-byte stack behind port 0x2b. A push stores at LIFO_SP and then increments it; a pop
        /// decrements first. LIFO_SP is a byte, so it wraps: the 257th push overwrites slot 0, and
        /// a pop on an empty stack reads slot 255.
        /// </summary>
        private static byte[] LIFO = new byte[256];
        private static byte LIFO_SP = 0;

        /// <summary>
        /// Saved as the last 256 bytes of mem.dump. It is reached through port 0x3b mask 0x77:
        /// ZXI_mPortSelect 0x14 sets DS3234_Adr, and 0x15 writes or reads the byte at that address.
        /// </summary>
        private static byte[] DS3234SRAM = new byte[256];//rtc SRAM
        private static int DS3234_Adr = 0;

        private enum Device { MB03, Element }

        /// <summary>
        /// Number of 8 KB pages in ROM (36 slots × 16384 bytes = 72 × 8192). Flash mode 6 reads
        /// 0xff for Area values at or above it, and ROM_name is sized by it.
        /// </summary>
        private static int MaxRom = 72;
        /// <summary>
        /// Reset copies this from MemorySize. ReadMem, WriteMem and GetAbsAdr treat pages at or
        /// above it as unmapped: reads give 0xff, writes are dropped, and GetAbsAdr returns -1.
        /// </summary>
        public static int MemoryTotalPages;

        /// <summary>
        /// Flat SRAM. Machine 1 uses bytes 0-524287 as 32 pages of 16 KB, machines 2 and 3 use 8 KB
        /// pages from offset 524288, and the area modes index it as page × 8192. Only the first 8
        /// MB goes into the dump.
        /// </summary>
        public static byte[] SRAM;
        /// <summary>
        /// Reset sets this to ElementMemSize × 8192 − 1, which is 3,145,727 for 384 pages.
        /// </summary>
        public static int eSRAM_mask; //Esxdos SRAM mask

        /// <summary>
        /// Set true at the end of a successful Reset, and set false by Memory_dispose and by a
        /// failed Reset.
        /// </summary>
        public static bool MemoryReady = false;
        public static bool FastRead = false;
        /// <summary>
        /// Selects the paging scheme used by ReadMem, WriteMem and WritePort: 1 uses port 23
        /// paging, 2 and 3 use port 0xe3, and 4, 5 and 0xff use Area0/Area1. Reset sets 255, and
        /// port 0x3b mask 0x71 with ZXI_mPortSelect 0 overwrites it.
        /// </summary>
        public static int Machine = 255;

        /// <summary>
        /// Alternate ROM choice, -1 for none, set to (value &amp; 0x0f) − 1 through select 0x10.
        /// When no other mapping answers, ReadMem serves 16 KB slot 16 + Crom + CromPage for Crom
        /// 0-7, slot 16 + CromPage for Crom 8, and slot 20 + CromPage above that.
        /// </summary>
        public static int Crom = -1;
        /// <summary>
        /// Two-bit offset from 0 to 3, built from port 0xfd writes while Crom is 8 or more. Reset
        /// clears it.
        /// </summary>
        private static int CromPage = 0;

        /// <summary>
        /// PC_Trap and PC_Trap_M1 set this, and PC_Trap_M1 and Reset clear it. While it is set,
        /// machines 2 and 3 map DivRAM even without bit 7 of Div_ControlRegister, and NMI refuses a
        /// further NMI.
        /// </summary>
        public static bool Trapped = false;
        /// <summary>
        /// Port 0xe3 writes with bit 6 set change this: it is set when bit 7 is clear and cleared
        /// when bit 7 is set. A cold Reset clears it. While it is set, the lower 8 KB reads DivRAM
        /// page 3 instead of ROM.
        /// </summary>
        public static bool Div_MAPRAM = false;
        /// <summary>
        /// Port 0xe3 value. Bit 7 maps DivRAM in for machines 2 and 3, and bits 0-5 pick the 8 KB
        /// DivRAM page for the upper half.
        /// </summary>
        public static byte Div_ControlRegister = 0;
        /// <summary>
        /// Last port 23 value for machine 1: bits 0-4 select the page, bit 5 enables writes, bit 6
        /// selects SRAM and bit 7 selects ROM. NMI sets it to 0x40.
        /// </summary>
        private static int MB02_23_Port=0;


        /// <summary>
        /// Value 1 routes port 0x3b masks 0x13 and 0x14 to SerialCom, and 2 routes them to esp8266
        /// when it is enabled. Any other value ignores writes, and reads return -1.
        /// </summary>
        public static int UART_mode = 1;
        /// <summary>
        /// Page numbers for the lower half (0-8191) and upper half (8192-16383) of the window, each
        /// written one byte at a time. Ports 0x07 and 0x27 set the low and high byte of Area0; 0x47
        /// and 0x67 do the same for Area1. Writing 0x05 to 0x07 and 0x01 to 0x27 gives Area0 =
        /// 0x0105 = 261.
        /// </summary>
        public static int Area0 = 0;
        public static int Area1 = 0;

        /// <summary>
        /// Bits of h53_register. Without bit 0, writes to the lower half are dropped; without bit
        /// 1, writes to the upper half are dropped.
        /// </summary>
        private const byte h53_EnableWriteArea0=1;
        private const byte h53_EnableWriteArea1=2;
        /// <summary>
        /// Written and read through port 0x53. Reset loads 0b01100000: mode 6 (flash) with both
        /// write enables off.
        /// </summary>
        public static byte h53_register = 0;
        /// <summary>
        /// High nibble of h53_register, the window mode: 2 SRAM, 6 flash, 8 video, 9 SRAM plus
        /// video, 10 LCU plus SRAM, 12 SRAM plus LCU, 14 SRAM plus FRAM. In area mode, other values
        /// make ReadMem return false. The setter keeps the low nibble, so writing 0x23 to port 0x53
        /// gives mode 2 with both write enables.
        /// </summary>
        private static int h53_Memory
        {
            get
            {
                return (h53_register & 0xf0) >> 4;
            }
            set
            {
                h53_register &= 0x0f;
                h53_register |= (byte)(value << 4);

            }

        }

        /// <summary>
        /// 8 KB area saved in the dump. Bytes 1-63 hold the persisted configuration that Reset
        /// copies into mZXI_Ports. Little-endian counters sit at 8172 (dump loads and NMIcounter),
        /// 8176 (ButtonExtra presses), 8180 (resets), 8184 (accepted NMIs) and 8188 (active
        /// minutes). Mode 14 maps it to 8192-16383.
        /// </summary>
        public static byte[] FRAM;
        /// <summary>
        /// 36 slots of 16 KB, filled from files in Content\Roms\MB03\. Slot 1 is the ROM page for
        /// machine 1. Slot 2 holds the lower-half ROM for machine 2 (first 8 KB) and machine 3
        /// (second 8 KB). Slots 16 onward are the Crom choices.
        /// </summary>
        private static byte[] ROM;
        private static string[] ROM_name;
        /// <summary>
        /// Its whole minutes are added to FRAM 8188 by Memory_dispose and by a read of port 0x3b
        /// mask 0x76 under select 0xFF; that read also restarts it.
        /// </summary>
        private static System.Diagnostics.Stopwatch OnTime = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Each memory-monitor cell covers 2^8 = 256 bytes. With 3 bytes per cell and the limit of
        /// 196608, 65536 cells cover 16 MB.
        /// </summary>
        public static int MemoryMonitorDivider = 8;
        /// <summary>
        /// Register index set by port 0x3b mask 0x70. Mask 0x71 stores into mZXI_Ports at this
        /// index, masks 0x27 and 0x77 use it to pick clock fields, and reads fall back to
        /// mZXI_Ports at this index.
        /// </summary>
        public static int ZXI_mPortSelect=0;
        public static int ZXI_ePortSelect = 0;
        /// <summary>
        /// Index used by port 0x3b mask 0x7d to reach ULA.gZXI_Ports, set through mask 0x7c.
        /// </summary>
        public static int ZXI_gPortSelect=0;
        /// <summary>
        /// Keyboard register index used by mask 0xfd, set through mask 0xfc.
        /// </summary>
        public static int ZXI_uPortSelect=0;
        /// <summary>
        /// Board configuration bytes. Index 0 mirrors Machine, bit 2 of index 1 enables SAA writes,
        /// index 2 selects the IDE port map, index 4 the LED matrix mode, bit 0 of index 6 the MMC
        /// ports, bit 0 of index 8 the LIFO, index 11 GigaScreen, indexes 12 and 13 the video
        /// flags, and bit 0 of index 200 the copper.
        /// </summary>
        public static byte[] mZXI_Ports= new byte[256];

        /// <summary>
        /// Eight LED matrix rows shown in matrix mode 3. LCU addresses 8176-8183 write them, and
        /// Reset loads a fixed pattern.
        /// </summary>
        public static byte[] LED_matrixSRAM = new byte[8];


//LCU
       private static byte[] LCU=new byte[8192];
       /// <summary>
       /// LCU is an 8 KB byte area whose first 33 bytes form a multiply/divide unit. It holds
       /// little-endian 32-bit A at 0-3, B at 4-7, addend C at 8-11 and divisor at 12-15, the
       /// 64-bit result A × B + C at 16-23, the quotient at 24-27, the remainder at 28-31, and a
       /// clear register at 32. LCU_uM and LCU_uQ mark the product and the quotient as stale, so
       /// LCU_read recomputes them on the next read.
       /// </summary>
       private static bool LCU_uM = true;//using Pos0-12 to multiply
       private static bool LCU_uQ = true;//using Pos12-24 to quotient
       private static bool LCU_sM = true;//using Pos0-12to multiply
       private static bool LCU_sQ = true;//using Pos12-24to quotient

       private static ulong LCU_val_M=0;
       private static ulong LCU_val_Q = 0;
       private static ulong LCU_val_R = 0;
       private static ulong LCU_Sval_M = 0;
       private static ulong LCU_Sval_Q = 0;
       private static ulong LCU_Sval_R = 0;
//End LCU

       private static int Copper_Pos = 2048;
       /// <summary>
       /// Palette slot that copper opcodes 0x2000 and 0x3000 change; opcode 0x1000 sets it.
       /// </summary>
       public static int ColorIndexHGFX = 0;



        /// <summary>
        /// Baseline configuration, used when no valid dump exists or loading throws; all other FRAM
        /// bytes are left as they are. Reset copies these into mZXI_Ports, so index 2 = 3 enables
        /// both IDE port maps, 4 = 3 starts the LED matrix in Char Mode, 6 and 8 = 1 enable the MMC
        /// ports and the LIFO, and 11 = 3 sets GigaScreen.
        /// </summary>
        public static void FRAM_Default()
        {
           
            FRAM[1] = 255;
            FRAM[2] = 3;
            FRAM[3] = 1;
            FRAM[4] = 3;
            FRAM[6] = 1;
            FRAM[7] = 1;
            FRAM[8] = 1; //LifoMode
            FRAM[9] = 1; ;
            FRAM[11] = 3; //GigaScreen
           
        }
        
        /// <summary>
        /// Brings the board to its start state and returns false if anything throws. SRAM and FRAM
        /// are created only when null, so a repeated reset keeps their contents, while ROMs are
        /// reloaded every time. Cold only decides whether Div_MAPRAM is cleared.
        /// </summary>
        public static bool Reset(bool Cold)
        {
            try
            {
                if (SRAM == null)
                {
                    // 2048 pages × 8192 bytes = 16 MB.
                    SRAM = new byte[MemorySize * 8192];
                    eSRAM_mask = ElementMemSize * 8192 - 1;
                   
                }

                    if (FRAM == null)
                    {
                     OnTime = new System.Diagnostics.Stopwatch();
                    OnTime.Restart();

                     FRAM = new byte[8192];

                     try
                     {
                     // The dump layout matches what Memory_dispose writes: 8192 FRAM bytes,
                     // 8,388,608 SRAM bytes (pages 0-1023) and 256 clock SRAM bytes, 8,397,056
                     // bytes in all. A file of any other length is deleted and FRAM_Default is
                     // used.
                     if (System.IO.File.Exists(ZXspectrumForm.AppDataPath + "MB03\\mem.dump"))
                        {
                            uint FRAM_Version;
                            byte[] buffer = System.IO.File.ReadAllBytes(ZXspectrumForm.AppDataPath + "MB03\\mem.dump");
                        if (buffer.Length == 8397056)
                        {
                            // With MemorySize 2048, (2048/2 + 1) × 8192 = 8,396,800. So of these
                            // two layouts, only the second, with 256 extra bytes, equals the
                            // length already checked.
                            if (buffer.Length == (MemorySize / 2 + 1) * 8192)
                            {
                                for (int i = 0; i < 8192; i++) FRAM[i] = buffer[i];
                                for (int i = 8192; i < buffer.Length; i++) SRAM[i - 8192] = buffer[i];

                            }
                            else if (buffer.Length == 256 + (MemorySize / 2 + 1) * 8192)
                            {

                                int c = 0;
                                for (int i = 0; i < 8192; i++) FRAM[i] = buffer[c++];
                                for (int i = 0; i < 8192 * 1024; i++) SRAM[i] = buffer[c++];
                                for (int i = 0; i < 256; i++) DS3234SRAM[i] = buffer[c++];
                            }

                        }
                        else { System.IO.File.Delete(ZXspectrumForm.AppDataPath + "MB03\\mem.dump"); FRAM_Default(); }

                            // Counts each load of an existing dump, including one where a
                            // wrong-sized file was just deleted.
                            FRAM_Version = ReadFRAM_int(8172);
                            FRAM_Version++;
                            WriteFRAM_int(8172, FRAM_Version);
                         buffer = null;
                        }
                        else
                        {
                            FRAM_Default();
                        }
                     }catch { FRAM_Default(); }

                    }

                

                // Index 11 is copied here, before the loop below, so the GigaScreen value can be
                // passed on to ULA.
                mZXI_Ports[11] = FRAM[11];
                ULA.GigaScreen = mZXI_Ports[11];
                MemoryTotalPages = MemorySize;

                // A file's name sets its place in ROM. The name must be at least three characters
                // long, and its Right(3), lowercased, must be rom or bin. Left(2) is parsed as the
                // 16 KB slot number n, and 0 is used when parsing fails. A third character of b or
                // B moves the file to the slot's upper 8 KB, so 17b.rom lands at 17 × 16384 + 8192
                // = 286,720. A missing folder throws into the catch below.
                System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(ZXspectrumForm.AppPath+"Content\\Roms\\MB03\\");
                System.IO.FileInfo[] f = d.GetFiles();
                ROM = new byte[16384 * 36];
                ROM_name = new string[MaxRom];

                foreach (System.IO.FileInfo fi in f)
                {
                    if (fi.Name.Length < 3) continue;
                    if (fi.Name.Right(3).ToLower() != "rom" && fi.Name.Right(3).ToLower() != "bin") continue;
                    string b = fi.Name.Substring(2, 1);

                    int n;
                    int.TryParse(fi.Name.Left(2), out n);

                    byte[] ROMf = new byte[fi.Length];
                    ROMf = System.IO.File.ReadAllBytes(fi.FullName);
                    int save = n * 16384;
                    // Slots 36 and above fall outside the 36 × 16384-byte array and are skipped.
                    if (save >= ROM.Length)
                    {
                        continue;
                    }

                    ROM_name[n] = fi.Name;

                    if (b.ToLower() == "b")
                    {
                        save += 8192;
                    }

                    // The copy is not limited to one slot. A longer file continues into the
                    // following slots, and one that runs past the end of ROM throws into the catch
                    // below.
                    for (int i = 0; i < ROMf.Length; i++)
                    {
                        ROM[save + i] = ROMf[i];
                    }
                }

                // Machine restarts at 255 on every reset, because the loop below copies only
                // indexes 1-63 from FRAM. Video, HGFX, copper and keyboard registers are cleared
                // before the persisted bytes are applied.
                mZXI_Ports[0] = 255;
               Machine = mZXI_Ports[0];
               mZXI_Ports[200] = 0;
               ULA.gZXI_Ports[1] = 0;
               ULA.gZXI_Ports[2] = 0;
               ULA.HGFX_RGB_palette = false;
               ULA.gZXI_Ports[3] = 0;
                ULA.gZXI_Ports[0x10] = 0;
                ULA.gZXI_Ports[0x48] = 0;
                ULA.gZXI_Ports[0x49] = 0;
                for (int i = 1; i < 64; i++ )
                {
                    mZXI_Ports[i] = FRAM[i];
                }

                // Uses the same bit meanings that writes to selects 0x0c and 0x0d apply.
                ULA.TimexVideoEnable = (mZXI_Ports[12] & 0x01) == 1;
                ULA.UlaPlusPaletteEnable = (mZXI_Ports[13] & 1) != 0;
                ULA.ULAplusVideoReg = (mZXI_Ports[13] & 2) != 0;
                ULA.MB03VideoSLAM = (mZXI_Ports[13] & 4) != 0;


                // Mode 6 with Area0 0 and Area1 1 shows ROM bytes 0-16383 (slot 0) in the window.
                // WriteMem has no mode 6 case, so it returns false for writes there.
                Area0 = 0;
                Area1 = 1;
                h53_register = 0b01100000;
                h53_Memory = h53_register >> 4;
                Div_ControlRegister = 0;
                if (Cold) Div_MAPRAM = false;
                Trapped = false;
                // FRAM 8180 counts resets.
                uint FRAM_ResetCounter = ReadFRAM_int(8180);
                FRAM_ResetCounter++;
                WriteFRAM_int(8180, FRAM_ResetCounter);
                if (ULA.SelectedModel != ULA.ModelElement) InsertDefaultDisks();
                MemoryReady = true;
                CromPage = 0;

                LIFO_SP = 0;
                IDE.Reset();

                LED_matrixSRAM[0] = 0;
                LED_matrixSRAM[1] = 146;
                LED_matrixSRAM[2] = 144;
                LED_matrixSRAM[3] = 246;
                LED_matrixSRAM[4] = 146;
                LED_matrixSRAM[5] = 146;
                LED_matrixSRAM[6] = 151;
                LED_matrixSRAM[7] = 0;
                ULA.KeyLayerEnable = false;
                // Device 0 is the external board, whose reads ReadMemory serves. The Element model
                // starts with device 1.
                ULA.gZxi0Device = ULA.SelectedModel == ULA.ModelElement ? (byte)1 : (byte)0;
                ULA.gZXI_Ports[2] &= 0xfe;
                // 5 is the value that port select 0x02 produces when bit 0 is clear.
                ULA.VR5 = 5;
                ULA.gZXI_Ports[0x80] = 0;
                ULA.uKeyStat = 0;
                ULA.uScanCode = 0;

                // With bit 16 set, port 0x7D select 0x40 reads 0. Writing select 0x40 with bit 0
                // set clears the bit.
                ULA.FastDMA_PortAdr = 0x10000;

                ZXspectrumForm.ExtKeyUsed = false;
                ULA.HGFX_Reset();
                return true;
            }

            catch
            {
                // Any exception above, such as a failed allocation or a missing ROM folder, leaves
                // the board disabled with its buffers dropped.
                XNA.Info("Out of Memory. MB03 disabled.");
                SRAM = null;
                FRAM = null;
                Enable = false;
                ROM = null;
                MemoryReady = false;
                return false;
            }
        }

        /// <summary>
        /// Increments the same FRAM 8172 counter that Reset increments on a dump load. Unlike the
        /// other members, it must be called on an instance.
        /// </summary>
        public void NMIcounter()
        {
            uint NMI_Counter = ReadFRAM_int(8172);
            NMI_Counter++;
            WriteFRAM_int(8172, NMI_Counter);
        }

        /// <summary>
        /// Reads little-endian: bytes 05 01 00 00 at Adr give 0x105 = 261. The highest address
        /// used, 8188, reads bytes 8188-8191, the last four in FRAM.
        /// </summary>
        private static uint ReadFRAM_int(int Adr)
        {
            return (uint)(FRAM[Adr++] + (FRAM[Adr++] << 8) + (FRAM[Adr++] << 16) + (FRAM[Adr++] << 24));
        }
        /// <summary>
        /// Stores the low byte first, the inverse of ReadFRAM_int.
        /// </summary>
        private static void WriteFRAM_int(int Adr, uint value)
        {
            FRAM[Adr++] = (byte)(value & 0xff);
            value = value >> 8;
            FRAM[Adr++] = (byte)(value & 0xff);
            value = value >> 8;
            FRAM[Adr++] = (byte)(value & 0xff);
            value = value >> 8;
            FRAM[Adr] = (byte)(value & 0xff);
        }

        /// <summary>
        /// Builds the status text, which is empty unless the effective machine is above 0. Machine
        /// 1 reports the port 23 page and flags, area mode reports the h53 layout, and machines 2
        /// and 3 go on to the DivRAM state. Any other machine gets only the header. Unlike ReadMem,
        /// the area override here does not check gZxi0Device.
        /// </summary>
        public static string DebugMessage
        {
            get
            {
                int CurrMachine = Machine;
                if ((ULA.gZXI_Ports[0x10] != 0) && (h53_Memory != 0)) CurrMachine = 0xff;
                if (CurrMachine > 0)
                {
                    string s = "\nMB03 Machine " + Machine;
                    switch (Machine)
                    {
                        case 1: s += " (BSDos)"; break;
                        case 2: s += " (EsxDos MMC)"; break;
                        case 3: s += " (EsxDos IDE)"; break;
                    }
                    s += "\nMemMode: " + ULA.gZXI_Ports[0x10] + ", Device: ";
                    if (ULA.gZxi0Device == 0) s += "0 External (MB03)"; else s += "1 Internal (Element)";
                    switch (CurrMachine)
                    {
                        case 1:
                            {
                                s += "\nPage: " + (MB02_23_Port & 0x1f);
                                s += "\n";
                                if ((MB02_23_Port & 0x80) != 0) s += "Eprom (Not Implemented) ";
                                if ((MB02_23_Port & 0x40) != 0) s += "SRAM ";
                                if ((MB02_23_Port & 0x20) != 0) s += "write enable ";
                                return s;
                            }
                        case 2:
                        case 3:
                            break;
                        case 0xff:

                            // Describes the window layout for each h53 mode, following the cases
                            // in ReadMem.
                            switch (h53_Memory)
                            {
                                case 0: s += "\nZX ROM"; break;
                                case 2: s += "\nArea0: " + Area0 + " (" + (Area0 & 0xff) + "), Area1: " + Area1 + " (" + (Area1 & 0xff) + ")"; break;
                                case 6: s += "\nFlash, Area0: " + Area0 + ", Area1: " + Area1; break;
                                case 4: s += "\nNot implemented"; break;
                                case 8: s += "\nHGFX Chunky 0-16383"; break;
                                case 9: s += "\nArea0: " + Area0 + " (" + (Area0 & 0xff) + "), Area1: HGFX"; break;
                                case 10: s += "\nArea0: LCU, Area1: " + (Area1) + " (" + (Area1 & 0xff) + ")"; break;
                                case 12: s += "\nArea0: " + Area0 + " (" + (Area0 & 0xff) + "), Area1: LCU"; break;
                                case 14:
                                   s += "\nA0: " + Area0 + ", FRAM"; break;


                            }

                            return s;

                        default:
                            return s;

                    }


                    // Only machines 2 and 3 reach this point.
                    s += "\n";
                    if (Div_MAPRAM)
                    {
                        s += "(MAPRAM)";
                        if (((Div_ControlRegister & 0x80) != 0) || Trapped)
                        {
                            s += ", DivRAM Page: " + (Div_ControlRegister & 0x3f);

                        }
                    }
                    else
                    {
                        if (((Div_ControlRegister & 0x80) != 0) || Trapped)
                        {
                            s += "DivRAM Page: " + (Div_ControlRegister & 0x3f);
                        }
                    }

                    if ((Div_ControlRegister & 0x80) != 0) s += ", Conmem";
                    if (Trapped) s += ", Trapped";
                    return s;
                }
                else
                {
                    return "";
                }
            }

        }


        /// <summary>
        /// Saves and frees everything. The whole minutes of OnTime go into FRAM 8188, so 179,999 ms
        /// adds 2. FRAM, SRAM pages 0-1023 and the clock SRAM are then written as the
        /// 8,397,056-byte mem.dump that Reset reads back. Nulling the buffers makes the next Reset
        /// allocate and load them again.
        /// </summary>
        public static void Memory_dispose()
        {

            MemoryReady = false;
            OnTime.Stop();
            if (FRAM != null)
            {
                uint FRAM_ActiveTime = ReadFRAM_int(8188);
                FRAM_ActiveTime += (uint)(OnTime.ElapsedMilliseconds / 60000);
                WriteFRAM_int(8188, FRAM_ActiveTime);
                int c = 0;
                byte[] buffer = new byte[8397056];
                for (int i = 0; i < 8192; i++) buffer[c++] = FRAM[i];
                for (int i = 0; i < 8192 * 1024; i++) buffer[c++] = SRAM[i];
                for (int i = 0; i < 256; i++) buffer[c++] = DS3234SRAM[i];
                if (!System.IO.Directory.Exists(ZXspectrumForm.AppDataPath + "MB03")) System.IO.Directory.CreateDirectory(ZXspectrumForm.AppDataPath + "MB03");
                System.IO.File.WriteAllBytes(ZXspectrumForm.AppDataPath + "MB03\\mem.dump", buffer);
            }
            Enable = false;
            SRAM = null;
            FRAM = null;
            ROM = null;
        }
        /// <summary>
        /// Returns false without changing anything when Enable is true and Machine is 0xff, or when
        /// machine 2 or 3 is already trapped. Otherwise machine 1 maps SRAM page 0 read-only,
        /// because 0x40 sets the SRAM bit but not write enable. FRAM 8184 then counts the NMI and
        /// the method returns true.
        /// </summary>
        public static bool NMI()
        {

            if (Enable && Machine == 0xff) return false;

            //update Nmi counter in MB03
           
            switch (Machine)
            {
               
                case 1:
                    MB02_23_Port = 0x40; //activate SRAM
                    break;

                case 2:
                case 3: if (Trapped) return false; break;

            }

            uint NMI_Counter = ReadFRAM_int(8184);
            NMI_Counter++;
            WriteFRAM_int(8184, NMI_Counter);
            return true;
        }

        /// <summary>
        /// HW_Enable runs first and Enable is tested afterwards. So Reset(true) and the disk
        /// insertion happen only if Enable is true after that call, and Enable then takes the
        /// result of Reset.
        /// </summary>
        public static void LoadSettings()
        {
            if (LordeNo.Properties.Settings.Default.MB03)
            {
                ULA.HW_Enable(10003);
                if (Enable==true)
                {
                    Enable = Reset(true);
                    InsertDefaultDisks();

                }
             }
            else
            {
                Enable = false;
            }
        }

        private static void InsertDefaultDisks()
        {
            // A card that does not go in is reported (IDE.ErrorMessage) and dropped from the settings, so it is not
            // retried at every start and reset.
            var S = LordeNo.Properties.Settings.Default;
            if (S.MB03_CF != "" && !IDE.InsertHDD(S.MB03_CF, true)) S.MB03_CF = "";
            if (S.MB03_SD_Master != "" && !IDE.InsertSD(S.MB03_SD_Master, true)) S.MB03_SD_Master = "";
            if (S.MB03_SD_Slave != "" && !IDE.InsertSD(S.MB03_SD_Slave, false)) S.MB03_SD_Slave = "";
        }

        /// <summary>
        /// Resolves a read of window address Adr (0-16383). It returns true with Value when the
        /// board supplies the byte, including 0xff for pages beyond MemoryTotalPages or MaxRom. It
        /// returns false when the caller's memory should answer, which is always the case while ROM
        /// is null, before Reset or after Memory_dispose.
        /// </summary>
        private static bool ReadMem(int h53_M, int Adr, out byte Value)
        {
            Value = 0xff;
            if (ROM == null) return false;
            int CurrMachine = Machine;
            // Area paging replaces Machine when the external device is active, the ULA memory mode
            // gZXI_Ports[0x10] is nonzero and a window mode is set.
            if ((ULA.gZxi0Device == 0) && (ULA.gZXI_Ports[0x10] != 0) && (h53_Memory != 0)) CurrMachine = 0xff;
            switch (CurrMachine)
            {
             case 1:
                if ((MB02_23_Port & 0x40) != 0)
                {
                    // Bits 0-4 pick one of 32 SRAM pages of 16 KB, so port value 0x45 reads SRAM 5
                    // × 16384 + Adr = 81920 + Adr. The SRAM bit takes priority over the ROM bit.
                    int i = ((MB02_23_Port & 0x1f) * 16384);
                    Value = SRAM[i + Adr];
                    if (Z80.MemMonitor == 2) MemMonitorRead(i + Adr, Value);
                        return true;

                }
              if ((MB02_23_Port & 0x80) != 0)
                {
                    Value = ROM[16384 + Adr];
                    return true; ;
                }
                 break;
                case 2:
                case 3:
                    // Machines 2 and 3 map only while bit 7 of Div_ControlRegister is set or
                    // Trapped is true; otherwise the Crom check at the end decides.
                    if (((Div_ControlRegister & 0x80) != 0x80) && (!Trapped)) break;
                    if (Adr < 8192)
                    {

                        // With MAPRAM, the lower half shows DivRAM page 3 (3 × 8192 = 24576);
                        // DivRAM starts at SRAM offset 524288.
                        if (Div_MAPRAM)
                        {
                            Adr += 24576;
                            Value = SRAM[Adr + 524288];
                            if (Z80.MemMonitor == 2) MemMonitorRead(Adr + 524288, Value);
                        }
                        else
                        {int dRomOff = 32768;
                            // Without MAPRAM, the lower half reads ROM slot 2: machine 2 reads its
                            // first 8 KB (offset 32768) and machine 3 its second (offset 40960).
                            if (Machine == 3) dRomOff = dRomOff + 8192;
                            Value = ROM[dRomOff + Adr];
                        }
                        return true;

                    }
                    else
                    {
                        // The upper half shows DivRAM page Div_ControlRegister & 0x3f. With 0x82,
                        // Adr 0x2010 reads SRAM 524288 + 2 × 8192 + 0x10 = 540688.
                        Adr -= 8192;
                        Adr += 8192 * (Div_ControlRegister & 0x3f);
                        Value = SRAM[Adr + 524288];
                        if (Z80.MemMonitor == 2) MemMonitorRead(Adr + 524288, Value);
                        return true;
                    }

                

                case 4:
                case 5:
                case 0xff:

                    // Memory mode 2 shifts the SRAM pages by 128 (1 MB). Flash mode 6 uses the
                    // unshifted Area values.
                    int wArea0 = Area0;
                    int wArea1 = Area1;
                  if (ULA.gZXI_Ports[16] == 2)
                    {
                       wArea0 += 128;
                       wArea1 += 128;
                   }

                    switch (h53_Memory)
                    {
                        // Pages out of range read 0xff. The upper half subtracts its own 8192
                        // base, so Area1 = 5 with Adr 0x2010 reads SRAM 5 × 8192 + 0x10 = 40976.
                        case 2: //SRAM
                            if (Adr < 8192)
                            {
                                if (wArea0 >= MemoryTotalPages) return true;
                                Adr += wArea0 * 8192;
                            }
                            else
                            {
                                if (wArea1 >= MemoryTotalPages) return true;
                                Adr += (wArea1 * 8192) - 8192;
                            }

                            Value = SRAM[Adr];
                            if (Z80.MemMonitor == 2) MemMonitorRead(Adr, Value);
                            return true;

                        // Area values count 8 KB ROM pages, so Area0 = 3 reads ROM 24576 + Adr.
                        // Pages 72 and up read 0xff.
                        case 6://Flash
                            if (Adr < 8192)
                            {
                                if (Area0 >= MaxRom) return true;
                                Adr += Area0 * 8192;
                            }
                            else
                            {
                                if (Area1 >= MaxRom) return true;
                                Adr += (Area1 * 8192) - 8192;
                            }

                            Value = ROM[Adr];
                            return true;

                        
                        // The whole window maps to the HGFX video buffer: 640 bytes per line and
                        // 240 lines, 153600 bytes. ReadOffsetY shifts the line; AdvPos00 adds 24
                        // to the line and 64 to the column.
                        case 8:

                            int HGFX_MemAdr = Adr;
                            ULA.HGFX_MT_byteRead= 0.097f;
                            if (ULA.GraphicsMode ==5)
                            {
                                HGFX_MemAdr >>= 8;
                                HGFX_MemAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                                int PlaneP=HGFX_MemAdr&1;
                                HGFX_MemAdr >>= 1;

                                HGFX_MemAdr += 12;
                                HGFX_MemAdr *= 640;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                HGFX_MemAdr += (Adr & 0xff) << 1;
                                if (HGFX_MemAdr >= 216 * 640) return true;
                                if (HGFX_MemAdr < 240 * 640 - 1)
                                {
                                    Value = (byte)(((ULA.HGFXVideo[PlaneP, HGFX_MemAdr] & 0x0f) << 4) | (ULA.HGFXVideo[PlaneP, HGFX_MemAdr + 1] & 0x0f));
                                  
                                }
                                return true;
                            }

                            // Hi-res uses 512 CPU bytes per line, one video byte per CPU byte.
                            if (ULA.HGFX_HiRes)
                            {
                                HGFX_MemAdr >>= 9;
                                HGFX_MemAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                                HGFX_MemAdr *= 640;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                HGFX_MemAdr += (Adr & 0x1ff);
                            }
                            else
                            {
                                // Otherwise there are 256 CPU bytes per line, and each CPU byte
                                // reads the first of two video bytes, so Adr 0x0305 reads index 3
                                // × 640 + 10 = 1930.
                                HGFX_MemAdr >>= 8;
                                HGFX_MemAdr += ULA.HGFX_ReadOffsetY;
                               
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                                HGFX_MemAdr *= 640;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                HGFX_MemAdr += (Adr & 0xff) << 1;
                            }
                            if (HGFX_MemAdr < 153600) Value = ULA.HGFXVideo[ULA.HGFX_SourceVideoram, HGFX_MemAdr];
                            return true;

                        // Mode 9 maps SRAM page wArea0 in the lower half, as in mode 2, and the
                        // video buffer in the upper half using the mode 8 mapping on Adr − 8192.
                        // The column can still come from Adr because 8192 is a multiple of 512.
                        case 9:
                           
                            if (Adr < 8192)
                            {
                                if (wArea0 >= MemoryTotalPages) return true;
                                Adr += wArea0 * 8192;
                                Value = SRAM[Adr];
                                if (Z80.MemMonitor == 2) MemMonitorRead(Adr, Value);
                                return true;
                            }

                            ULA.HGFX_MT_byteRead = 0.097f;
                            HGFX_MemAdr = Adr - 8192;
                            if (ULA.GraphicsMode == 5)
                            {
                                HGFX_MemAdr >>= 8;
                                HGFX_MemAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                                int PlaneP = HGFX_MemAdr & 1;
                                HGFX_MemAdr >>= 1;

                                HGFX_MemAdr += 12;
                                HGFX_MemAdr *= 640;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                HGFX_MemAdr += (Adr & 0xff) << 1;
                                if (HGFX_MemAdr >= 216*640) return true;
                                if (HGFX_MemAdr < 240 * 640 - 1)
                                {
                                    Value = (byte)(((ULA.HGFXVideo[PlaneP, HGFX_MemAdr] & 0x0f) << 4) | (ULA.HGFXVideo[PlaneP, HGFX_MemAdr + 1] & 0x0f));
                                  
                                }
                                return true;
                            }
                            if (ULA.HGFX_HiRes)
                            {
                                HGFX_MemAdr >>= 9;
                                HGFX_MemAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                                HGFX_MemAdr *= 640;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                HGFX_MemAdr += (Adr & 0x1ff);
                            }
                            else
                            {
                                HGFX_MemAdr >>= 8;
                                HGFX_MemAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                                HGFX_MemAdr *= 640;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                HGFX_MemAdr += (Adr & 0xff) << 1;
                            }
                            if (HGFX_MemAdr < 153600) Value = ULA.HGFXVideo[ULA.HGFX_SourceVideoram, HGFX_MemAdr];
                            return true;

                        // Mode 10 puts the LCU in the lower half, so a read there can trigger its
                        // pending arithmetic, and SRAM page wArea1 in the upper half.
                        case 10://LCU
                            if (Adr < 8192)
                            {
                                Value = LCU_read(Adr);

                            }
                            else
                            {
                              if (wArea1 >= MemoryTotalPages) return true;
                              Adr += (wArea1 * 8192) - 8192;

                              Value = SRAM[Adr];
                                if (Z80.MemMonitor == 2) MemMonitorRead(Adr, Value);
                            }
                            return true;

                        // Mode 12 is the reverse of mode 10: SRAM in the lower half and the LCU in
                        // the upper half, at Adr & 0x1fff.
                        case 12:
                            if (Adr < 8192)
                            {
                                if (wArea0 >= MemoryTotalPages) return true;
                                Adr += wArea0 * 8192;
                                Value = SRAM[Adr];
                                if (Z80.MemMonitor == 2) MemMonitorRead(Adr, Value);
                            }
                            else
                            {
                                Value = LCU_read((Adr & 0x1fff));
                            }
                            return true;

                        // Mode 14 reads FRAM directly in the upper half, so the configuration
                        // bytes and counters appear at 8192 plus their offset.
                        case 14://FRAM
                              if (Adr < 8192)
                            {
                                if (wArea0 >= MemoryTotalPages) return true;
                                Adr += wArea0 * 8192;
                                Value = SRAM[Adr];
                                if (Z80.MemMonitor == 2) MemMonitorRead(Adr, Value);
                                return true;
                            }
                              else
                              {
                                  Value = FRAM[Adr - 8192];
                                  return true;
                              }
                            
                    }
                    return false;


            }

            // Reached only when the switch above breaks out: machine 1 with neither bit set,
            // machine 2 or 3 unmapped, or a Machine value with no case. Offsets 262144 and 327680
            // are ROM slots 16 and 20.
            if (Crom >= 0)
            {
                if (Crom < 8)
                {
                    Value = ROM[Adr + 262144 + ((Crom + CromPage) * 16384)];
                }
                else
                if (Crom == 8)
                {
                    Value = ROM[Adr + 262144 + ((CromPage) * 16384)];
                }
                else
                {
                    Value = ROM[Adr + 327680 + ((CromPage) * 16384)];
                }
              
                return true;
                
            }
            return false;
        }



        /// <summary>Marks a read in the memory monitor Monitor (2 = MB03, 1 = Element) while that monitor is shown.</summary>
        internal static void MemMonitorRead(int Adr, byte Value, int Monitor = 2)
        {

        

            // Marks the cell for SRAM offset Adr. Byte Pos+1 flags a read, Pos+2 flags an opcode
            // fetch (Z80.M1), and Pos keeps the value while RamCheckDT is set. Offset 0x12345
            // falls in cell 0x123, Pos 873. Offsets of 16 MB and above are ignored.
            if (Z80.MemMonitor == Monitor)
            {
                int Pos = (Adr >> MemoryMonitorDivider) * 3;
                if (Pos >= 196608) return;
                if (Z80.MemMonitorShowData)
                {
                    Z80.RamCheck[Pos+1] = 0xfe;
                    if (Z80.M1) Z80.RamCheck[Pos + 2] = 0xfe;
                }
                if (Z80.RamCheckDT) Z80.RamCheck[Pos] = Value;
                Z80.BandWidthRamRT++;
            }
        }
        internal static void MemMonitorWrite(int Adr, byte Value, int Monitor = 2)
        {
            // Uses the same cell math as MemMonitorRead. A write flags byte Pos+2, the same byte
            // an opcode fetch flags.
            if (Z80.MemMonitor == Monitor)
            {
                int Pos = (Adr >> MemoryMonitorDivider) * 3;
                if (Pos >= 196608) return;
                if (Z80.MemMonitorShowData)
                {
                    Z80.RamCheck[Pos + 2] = 0xfe;
                }
                if (Z80.RamCheckDT) Z80.RamCheck[Pos] = Value;
                Z80.BandWidthRamWT++;
            }
        }

        /// <summary>
        /// Returns LCU[ADR] after bringing the arithmetic up to date; a read at any ADR triggers
        /// the recompute. For example, A = 1000, B = 3 and C = 7 give 3007 in bytes 16-23. With
        /// divisor 10, the same read also finds quotient 300 at 24-27 and remainder 7 at 28-31.
        /// </summary>
        private static byte LCU_read(int ADR)
        {
            try
            {
                if (LCU_uM)
                {
                    LCU_uM = false;
                    LCU_val_M = LCU[3];
                    LCU_val_M <<= 8;
                    LCU_val_M |= LCU[2];
                    LCU_val_M <<= 8;
                    LCU_val_M |= LCU[1];
                    LCU_val_M <<= 8;
                    LCU_val_M |= LCU[0];
                    ulong v2 = LCU[7];
                    v2 <<= 8;
                    v2 |= LCU[6];
                    v2 <<= 8;
                    v2 |= LCU[5];
                    v2 <<= 8;
                    v2 |= LCU[4];
                    // Both factors are below 2^32, so A × B + C is at most 2^64 − 2^32 and fits in
                    // the ulong.
                    LCU_val_M *= v2;
                    v2 = LCU[11];
                    v2 <<= 8;
                    v2 |= LCU[10];
                    v2 <<= 8;
                    v2 |= LCU[9];
                    v2 <<= 8;
                    v2 |= LCU[8];
                    LCU_val_M += v2;
                    for (int i = 16; i < 24; i++)
                    {
                        LCU[i] = (byte)(LCU_val_M & 0xff);
                        LCU_val_M >>= 8;
                    }
                }
                // The dividend is whatever bytes 16-23 hold now, so a value written there directly
                // is divided as well. The eight shifts push out what LCU_val_M held before.
                if (LCU_uQ)
                {
                    LCU_uQ = false;
                    for (int i = 23; i >= 16; i--)
                    {
                        LCU_val_M <<= 8;
                        LCU_val_M |= LCU[i];
                    }
                    ulong v2 = LCU[15];
                    v2 <<= 8;
                    v2 |= LCU[14];
                    v2 <<= 8;
                    v2 |= LCU[13];
                    v2 <<= 8;
                    v2 |= LCU[12];
                    // The stale flag is already cleared at this point. So a zero divisor leaves
                    // bytes 24-31 unchanged until a new write marks the quotient stale again. Only
                    // the low 32 bits of the quotient are stored.
                    if (v2 != 0)
                    {
                        LCU_val_Q = LCU_val_M / v2;
                        LCU_val_R = LCU_val_M % v2;
                        for (int i = 24; i < 28; i++)
                        {
                            LCU[i] = (byte)(LCU_val_Q & 0xff);
                            LCU_val_Q >>= 8;
                        }
                        for (int i = 28; i < 32; i++)
                        {
                            LCU[i] = (byte)(LCU_val_R & 0xff);
                            LCU_val_R >>= 8;
                        }
                    }
                }
               
            }
            catch
            { }
            return LCU[ADR];




        }

        /// <summary>
        /// Returns row Line (0-7) of the LED matrix, chosen by mZXI_Ports[4]. Mode 3 gives the
        /// stored pattern, 4 selected register values, 5 and 6 the memory map, and any other mode
        /// 0.
        /// </summary>
        public static byte LCU_XNA_Read(int Line)
        {
            //Matrix Emulation
            int MSB, z;
            byte Value, mask;
            byte lcu = mZXI_Ports[4];
            switch (lcu)
            {
                case 1:
                case 2: return 0;
                case 3:
                    return LED_matrixSRAM[Line];
                case 4:
                    {
                        // Row 0 shows the last 7FFD value and row 7 a one-hot RAMpage (page 0
                        // gives 0x80, page 7 gives 0x01), but only when SelectedModel is 2. Rows 2
                        // and 3 show Div_ControlRegister and the port 23 value.
                        switch (Line)
                        {
                            case 0: if (ULA.SelectedModel == 2) return (byte)ULA.Last7FFD; else return 0; 
                            case 2: return Div_ControlRegister;
                            case 3: return (byte)MB02_23_Port;
                            case 7: if (ULA.SelectedModel == 2) return (byte)(0x80 >> (ULA.RAMpage & 0x07)); else return 0;
                            default: return 0;
                        }
                    }
                case 5:
                case 6:
                    {
                        MSB = (7 - Line) * 8;
                        mask = 0x80;
                        Value = 0;
                        for (z = 0; z < 8; z++)
                        {
                            if (Z80.LED_Matrix_Map[MSB + z] > 0) Value |= mask;
                            mask >>= 1;
                        }
                        return Value;
                    }
            }

            return 0;
        }

        /// <summary>
        /// Steps the LED matrix mode through 0-6, wrapping from 6 back to 0, shows its name, and
        /// counts presses in FRAM 8176. It does nothing while the board is disabled.
        /// </summary>
        public static void ButtonExtra()
        {
          
            if (!Enable) return;
            mZXI_Ports[4]++;
            if (mZXI_Ports[4] > 6) mZXI_Ports[4] = 0;
            string s1 = "LED Matrix: ";
            switch (mZXI_Ports[4])
            {
                case 0: s1 += "None"; break;
                case 1: s1 += "Left/Right global (not implemented)"; break;
                case 2: s1 += "GeneralSound (Not implemented)"; break;
                case 3: s1 += "Char Mode"; break;
                case 4: s1 += "Memory ports"; break;
                case 5: s1 += "Memory CPU map"; break;
                case 6: s1 += "Memory CPU /M1 only map"; break;
            }
            XNA.Info(s1);
            uint mConfig_Interrupts = ReadFRAM_int(8176);
            mConfig_Interrupts++;
            WriteFRAM_int(8176, mConfig_Interrupts);

        }

        /// <summary>
        /// Stores Value at ADR in the LCU, except that addresses 8176-8183 go to LED_matrixSRAM
        /// rows 0-7 and are not stored. Copper_tacts reads its program from the LCU starting at
        /// 2048, so these writes also load copper code.
        /// </summary>
        private static void LCU_Write(int ADR, byte Value)
        {

           
            
                if ((ADR >= 8176) && (ADR < (8184)))
                {
                    LED_matrixSRAM[ADR & 0x07] = Value;
                    return;
                }
                else
                {
                    LCU[ADR] = Value;
                    if (ADR < 33)
                    {

                        // The value written to 32 is kept. Then bytes 0-15 are zeroed and both
                        // results are marked stale.
                        if (ADR == 32) //Reset Mult/Div
                        {
                            LCU_uM = LCU_uQ = true;
                            for (int i = 0; i < 16; i++)
                                LCU[i] = 0;
                            return;
                        }

                        if (ADR >= 0)
                        {
                            // Writing to 0-11 forces the product, and with it the division, to
                            // be recomputed on the next read; writing to 12-23 forces the
                            // division. Writes at 24 and above only store the byte.
                            if (ADR < 12)
                            {
                                LCU_uM = LCU_uQ = true;
                            }
                            else
                                if (ADR < 24)
                                {
                                    LCU_uQ = true;
                                }

                        }
                        return;
                    }

                }
            
        }


        /// <summary>
        /// Handles a CPU write. It returns true when the board takes the write, including writes it
        /// drops for a missing write enable or an out-of-range page. It returns false when the
        /// caller's memory should take the write, which is always the case above 16383.
        /// </summary>
        public static bool WriteMem(int Adr, byte Value)
        {
            //----Write Memory-------

            int CurrMachine = Machine ;
            if ((ULA.gZxi0Device == 0) && (ULA.gZXI_Ports[0x10] != 0) && (h53_Memory != 0)) CurrMachine = 0xff;

            if (Adr > 16383) return false;
            switch (CurrMachine)
            {
                case 0: return false;
                case 1:
                      if ((MB02_23_Port & 0x40) != 0)
                    {
                        int i = ((MB02_23_Port & 0x1f) * 16384);
                        // Without bit 5 the SRAM page is read-only, but the write still counts as
                        // handled. With the ROM bit (0x80) instead, writes change the loaded ROM
                        // slot 1, which Memory_dispose does not save.
                        if ((MB02_23_Port & 0x20) != 0)
                        {
                            SRAM[i + Adr] = Value;
                             if (Z80.MemMonitor == 2) MemMonitorWrite(i + Adr, Value);
                        }
                        return true;

                    }

                    if ((MB02_23_Port & 0x80) != 0)
                    {
                        ROM[16384 + Adr] = Value;
                        return true; ;
                    }
                    break;
                case 2: //DivMMC V2
                case 3: //DivMMC Original
                    // While DivRAM is mapped, writes to the lower half are dropped, and writes to
                    // the upper half go to DivRAM page Div_ControlRegister & 0x3f, as in ReadMem.
                    if (((Div_ControlRegister & 0x80) == 0x80) || (Trapped))
                    {
                        if (Adr < 8192) return true;
                        Adr -= 8192;
                        Adr += 8192 * (Div_ControlRegister & 0x3f);
                        SRAM[Adr + 524288] = Value;
                        if (Z80.MemMonitor == 2) MemMonitorWrite(Adr + 524288, Value);
                        return true;
                    }
                    else
                    {
                        if (Div_MAPRAM)
                        {
                            if (Trapped)
                            {
                                if (Adr < 8192) return true;
                                Adr -= 8192;
                                Adr += 8192 * (Div_ControlRegister & 0x3f);
                                if (Div_ControlRegister != 3)
                                {
                                    SRAM[Adr + 524288] = Value;
                                    if (Z80.MemMonitor == 2) MemMonitorWrite(Adr + 524288, Value);
                                }
                                return true;
                            }
                        }
                    }
                    break;


                case 4:
                case 5:
                case 0xff:

                    // Applies the same 128-page shift as ReadMem. Modes without a case here, such
                    // as flash mode 6, break out and return false.
                    int wArea0 = Area0;
                    int wArea1 = Area1;
                    if (ULA.gZXI_Ports[16] == 2)
                    {
                        wArea0 += 128;
                        wArea1 += 128;
                    }
                    switch (h53_Memory)
                    {
                        case 2: //SRAM
                            // Each half needs its write-enable bit in h53_register as well as an
                            // in-range page.
                            if (Adr < 8192)
                            {
                                if ((wArea0 >= MemoryTotalPages) || ((h53_register & h53_EnableWriteArea0) == 0)) return true;
                                Adr += wArea0 * 8192;
                            }
                            else
                            {
                                if ((wArea1 >= MemoryTotalPages) || ((h53_register & h53_EnableWriteArea1) == 0)) return true;
                                Adr += (wArea1 * 8192) - 8192;
                            }

                            SRAM[Adr] = Value;
                            if (Z80.MemMonitor == 2) MemMonitorWrite(Adr, Value);
                            return true;

                        case 8:

                            // Mirrors the mode 8 read mapping, but uses HGFX_OffsetY and
                            // ULA.HGFX_WriteVideoram. Only the bits in HGFX_PlanarMask change:
                            // mask 0x0f keeps the old high nibble and takes the low nibble from
                            // Value.
                            int HGFX_MemAdr = Adr;
                            ULA.HGFX_MT_byteWrite = 0.097f;
                            // Mode 5 splits Value: the high nibble goes to the first video byte
                            // and the low nibble to the second, each filtered by the planar mask.
                            if (ULA.GraphicsMode == 5)
                            {
                                HGFX_MemAdr >>= 8;
                                HGFX_MemAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                               int PlaneP= HGFX_MemAdr & 1;
                                HGFX_MemAdr >>= 1;

                                HGFX_MemAdr += 12;
                                HGFX_MemAdr *= 640;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                HGFX_MemAdr += (Adr & 0xff) << 1;
                                if (HGFX_MemAdr >= 216 * 640) return true;
                                if (HGFX_MemAdr < 240 * 640 - 1)
                                {
                                    ULA.HGFXVideo[PlaneP, HGFX_MemAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 0xff);
                                    ULA.HGFXVideo[PlaneP, HGFX_MemAdr] |= (byte)(((Value >> 4) & ULA.HGFX_PlanarMask));

                                    ULA.HGFXVideo[PlaneP, HGFX_MemAdr + 1] &= (byte)((ULA.HGFX_PlanarMask ^ 0xff));
                                    ULA.HGFXVideo[PlaneP, HGFX_MemAdr + 1] |= (byte)(((Value & 0xf) & ULA.HGFX_PlanarMask));
                                    
                                }
                                return true;
                            }
                            if (ULA.HGFX_HiRes)
                            {
                                HGFX_MemAdr >>= 9;
                                HGFX_MemAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                                HGFX_MemAdr *= 640;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                HGFX_MemAdr += (Adr & 0x1ff);
                                if (HGFX_MemAdr < 153600)
                                {
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 0xff);
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }
                            else
                            {
                                // Outside hi-res, the same masked Value goes into both video bytes
                                // of the pair.
                                HGFX_MemAdr >>= 8;
                                HGFX_MemAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                                HGFX_MemAdr *= 640;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                HGFX_MemAdr += (Adr & 0xff) << 1;
                                if (HGFX_MemAdr >= 216 * 640) return true;
                                if (HGFX_MemAdr < 240 * 640 - 1)
                                {
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 0xff);
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr] |= (byte)((Value) & ULA.HGFX_PlanarMask);

                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr + 1] &= (byte)((ULA.HGFX_PlanarMask ^ 0xff));
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr + 1] |= (byte)(((Value) & ULA.HGFX_PlanarMask));
                                }
                            }

                            return true;

                        // Mode 9 writes SRAM in the lower half, subject to the Area0 write enable,
                        // and the video buffer in the upper half at Adr − 8192, as in mode 8.
                        case 9:
                              if (Adr < 8192)
                            {
                                if ((wArea0 >= MemoryTotalPages) || ((h53_register & h53_EnableWriteArea0) == 0)) return true;
                                Adr += (wArea0*8192);
                                SRAM[Adr] = Value;
                                if (Z80.MemMonitor == 2) MemMonitorWrite(Adr, Value);
                                return true;
                            }
                               HGFX_MemAdr = Adr-8192;
                               ULA.HGFX_MT_byteWrite = 0.097f;
                            if (ULA.GraphicsMode ==5)
                            {
                                HGFX_MemAdr >>= 8;
                                HGFX_MemAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                                int PlaneP= HGFX_MemAdr & 1;
                                HGFX_MemAdr >>= 1;

                                HGFX_MemAdr += 12;
                                HGFX_MemAdr *= 640;
                                if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                HGFX_MemAdr += (Adr & 0xff) << 1;
                                if (HGFX_MemAdr >= 216 * 640) return true;
                                if (HGFX_MemAdr < 240 * 640 - 1)
                                {
                                    ULA.HGFXVideo[PlaneP, HGFX_MemAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 0xff);
                                    ULA.HGFXVideo[PlaneP, HGFX_MemAdr] |= (byte)(((Value >> 4) & ULA.HGFX_PlanarMask));

                                    ULA.HGFXVideo[PlaneP, HGFX_MemAdr + 1] &= (byte)((ULA.HGFX_PlanarMask ^ 0xff));
                                    ULA.HGFXVideo[PlaneP, HGFX_MemAdr + 1] |= (byte)(((Value & 0xf) & ULA.HGFX_PlanarMask));
                                  
                                }
                                return true;
                            }

                              if (ULA.HGFX_HiRes)
                              {
                                  HGFX_MemAdr >>= 9;
                                  HGFX_MemAdr += ULA.HGFX_OffsetY;
                                  if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                                  HGFX_MemAdr *= 640;
                                  if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                  HGFX_MemAdr += (Adr & 0x1ff);
                                  if (HGFX_MemAdr < 153600)
                                  {
                                      ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 0xff);
                                      ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr] |= (byte)(Value  & ULA.HGFX_PlanarMask);


                                  }
                              }
                              else
                              {
                                  HGFX_MemAdr >>= 8;
                                  HGFX_MemAdr += ULA.HGFX_OffsetY;
                                  if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 24;
                                  HGFX_MemAdr *= 640;
                                  if (ULA.HGFX_AdvPos00) HGFX_MemAdr += 64;
                                  HGFX_MemAdr += (Adr & 0xff) << 1;
                                  if (HGFX_MemAdr < 240 * 640 - 1)
                                  {
                                      ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 0xff);
                                      ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);

                                      ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr + 1] &= (byte)((ULA.HGFX_PlanarMask ^ 0xff));
                                      ULA.HGFXVideo[ULA.HGFX_WriteVideoram, HGFX_MemAdr + 1] |= (byte)((Value  & ULA.HGFX_PlanarMask));
                                  }
                              }


                            return true;

                        case 10://LCU
                            // In mode 10 lower-window writes reach the LCU only when the Area0
                            // write-enable bit is set. Upper-window writes go to SRAM page Area1
                            // when the Area1 write-enable bit is set.
                            if (Adr < 8192)
                            {
                                if ((h53_register & h53_EnableWriteArea0) == h53_EnableWriteArea0)
                                {
                                    LCU_Write(Adr, Value);

                                }
                            }
                            else
                            {
                                if ((wArea1 >= MemoryTotalPages) || ((h53_register & h53_EnableWriteArea1) == 0)) return true;
                                Adr += (wArea1 * 8192) - 8192;
                               
                                SRAM[Adr] = Value;
                                if (Z80.MemMonitor == 2) MemMonitorWrite(Adr, Value);
                            }
                            return true;

                        // Mode 12 writes SRAM in the lower half. In the upper half it writes the
                        // LCU at Adr & 0x1fff when the Area1 write-enable bit is set.
                        case 12:
                            if (Adr < 8192)
                            {
                                if ((wArea0 >= MemoryTotalPages) || ((h53_register & h53_EnableWriteArea0) == 0)) return true;
                                Adr += (wArea0 * 8192);
                                SRAM[Adr] = Value;
                                if (Z80.MemMonitor == 2) MemMonitorWrite(Adr, Value);
                            }
                            else
                            {
                                if ((h53_register & h53_EnableWriteArea1) == h53_EnableWriteArea1)
                                {
                                    LCU_Write(Adr & 0x1fff, Value);
                                }
                            }
                            return true;

                        // Mode 14 writes FRAM in the upper half without any write-enable check, so
                        // those bytes are kept in the next dump.
                        case 14:
                            if (Adr < 8192)
                            {
                                if ((wArea0 >= MemoryTotalPages) || ((h53_register & h53_EnableWriteArea0) == 0)) return true;
                                Adr += (wArea0 * 8192);
                                SRAM[Adr] = Value;
                                if (Z80.MemMonitor == 2) MemMonitorWrite(Adr, Value);
                                return true;
                            }
                            else
                            {
                                if (Adr - 8192 >= 8192) return false;
                                FRAM[Adr - 8192] = Value;
                            }
                            return true;

                    }
                    break;

            }

            return false;


        }
        /// <summary>
        /// Sets Trapped when the ULA memory mode is 0. It also sets it when the mode is nonzero, no
        /// window mode is set and Machine is 2 or 3. PC is not consulted.
        /// </summary>
        public static void PC_Trap(int PC)
        {
            if ((ULA.gZXI_Ports[0x10] == 0) || ((ULA.gZXI_Ports[0x10] != 0) && (h53_Memory == 0) && (Machine >= 2) && (Machine <= 3)))
            {
                Trapped = true;
                return;
            }
        }
        /// <summary>
        /// Uses the same condition as PC_Trap. An opcode fetch at one of the listed addresses sets
        /// Trapped, and a fetch from 0x1FF8-0x1FFF clears it; any other address leaves it
        /// unchanged.
        /// </summary>
        public static void PC_Trap_M1(int PC)
        {
            if ((ULA.gZXI_Ports[0x10] == 0) || ((ULA.gZXI_Ports[0x10] != 0) && (h53_Memory == 0) && (Machine >= 2) && (Machine <= 3)))
            {
                
                switch (PC)
                {
                    case 0x0000:
                    case 0x0008:
                    case 0x0038:
                    case 0x0066:

                    case 0x04C6:
                    case 0x0562:
                        Trapped = true;
                        return;
                    default:
                        if ((PC >= 0x1FF8) && (PC < 0x2000)) { Trapped = false; return ; }
                        break;
                }
            }
        }
        /// <summary>
        /// The board answers only for the external device (gZxi0Device 0) and addresses inside the
        /// window; M1 is not used.
        /// </summary>
        public static bool ReadMemory(int Adr, bool M1, out byte Value)
        {
            Value = 0;
            if ((ULA.gZxi0Device == 0) && (Adr < 16384))
            {
                return ReadMem(h53_Memory, Adr, out Value);

            }
            return false;

        }

        /// <summary>
        /// Reads through the board when the external device has a nonzero memory mode, or when
        /// DivRAM is mapped by bit 7 or Trapped; otherwise it returns false.
        /// </summary>
        public static bool ReadMemoryNoTrap(int Adr, out byte Value)
        {
            Value = 0;
            if (((ULA.gZxi0Device == 0) && ((ULA.gZXI_Ports[0x10] != 0))) || (((Div_ControlRegister & 0x80) != 0) || (Trapped)))
            {
                if (Adr >= 16384) return false;
                return ReadMem(h53_Memory, Adr, out Value);
            }
            return false;
        }

        /// <summary>
        /// Dispatches a port write. Port 59 (0x3b) is a register file keyed by Mask, and each of
        /// its cases returns. Other ports first meet the area and 0x53 registers, which return.
        /// They then pass through the Machine-specific paging port, the MMC and LIFO ports, the IDE
        /// map and the ROM-page port.
        /// </summary>
        public static void WritePort(int Mask, int Port, int Value)
        {

            if (Port == 59)
            {
                switch (Mask)
                {
                    case 0x13:
                        {
                            switch (UART_mode)
                            {
                                case 1: SerialCom.TX_write((byte)Value); break;
                                case 2: if (esp8266.Enable) esp8266.Write_TX(Value); break;
                            }

                            return;
                        }

                    case 0x14:
                        {
                            switch (UART_mode)
                            {
                                case 1: SerialCom.RX_write(Value); break;
                                case 2: if (esp8266.Enable) esp8266.Write_RX(Value); break;
                            }

                            return;
                        }

                    case 0x6c:
                        {
                            ULA.SIDSelectedPort = Value; return;
                        }
                    // SID register indexes of 29 and above are dropped.
                    case 0x6d:
                        {
                            if (ULA.SIDSelectedPort >= 29)
                            return;  ULA.SID_Port[ULA.SIDSelectedPort] = (byte)Value;
                            return;
                        }

                    // Clock SRAM access: select 0x14 sets the address and 0x15 stores at it. Reads
                    // use mask 0x77 with select 0x15.
                    case 0x77:
                        {
                            switch (ZXI_mPortSelect)
                            {
                                case 0x14:
                                    DS3234_Adr = Value; return;
                                case 0x15:
                                    DS3234SRAM[DS3234_Adr] = (byte)Value;  return;
                            }
                            return;
                        }

                    // SAA writes need the sound chip enabled and bit 2 of mZXI_Ports[1] set.
                    case 0x6e:
                        {
                            if (Audio.SAA_Enable && (mZXI_Ports[1] & 4) == 4) Audio.SAA.WriteRegister(Value);

                            return;
                        }
                    case 0x6f:
                        {
                            if (Audio.SAA_Enable && (mZXI_Ports[1] & 4) == 4) Audio.SAA.WriteSelectRegister(Value);

                            return;
                        }
                    case 0x70:
                        {
                            ZXI_mPortSelect = Value;
                            return;
                        }
                    // Side effects run first; then the value is stored at
                    // mZXI_Ports[ZXI_mPortSelect], and select 0 also copies it into Machine.
                    case 0x71:
                        {
                            switch (ZXI_mPortSelect)
                            {
                                case 0x05:
                                    esp8266.Enable = (Value & 1) != 0;
                                    if (esp8266.Enable) esp8266.Reset();
                                    break;
                                case 0x0b:
                                    mZXI_Ports[ZXI_mPortSelect] = (byte)Value;
                                    ULA.GigaScreen = (byte)(Value & 3);
                                    break;
                                case 0x0c:
                                    ULA.TimexVideoEnable = (Value & 1) == 1;
                                    break;
                                case 0x0d:
                                    ULA.UlaPlusPaletteEnable = (Value & 1) != 0;
                                    ULA.ULAplusVideoReg = (Value & 2) != 0;
                                    ULA.MB03VideoSLAM = (Value & 4) != 0;
                                    break;
                                // Value 0 turns the choice off (Crom −1), 1 selects Crom 0, and so
                                // on. No name message appears during the first 10,000 ms of
                                // RealTimeTimer.
                                case 0x10:
                                    Crom = (Value & 0x0f) - 1;
                                    if (ZXspectrumForm.RealTimeTimer.ElapsedMilliseconds > 10000)
                                    {
                                        switch (Crom)
                                        {
                                            case -1: break;
                                            case 8: XNA.Info("Selected ROM: " + ROM_name[16]); break;
                                            case 9: XNA.Info("Selected ROM: " + ROM_name[20]); break;
                                            default: XNA.Info("Selected ROM: " + ROM_name[16 + Crom]); break;
                                        }
                                    }
                                    break;
                            }
                            mZXI_Ports[ZXI_mPortSelect] = (byte)Value;
                            if (ZXI_mPortSelect == 0) Machine = Value;
                            return;
                        }
                    // Only values whose top two bits are 10 change GraphicsMode: 0x82 selects mode
                    // 2, while 0xC2 is ignored.
                    case 0xbf:
                        {
                            if ((Value & 0xc0) != 0x80) return;
                            ULA.GraphicsMode = Value & 3;
                            return;
                        }
                    case 0xfc:
                        {
                            ZXI_uPortSelect = Value;
                            return;
                        }
                    case 0x7c:
                        {
                            ZXI_gPortSelect = Value;
                            return;
                        }
                    case 0x7d:
                        {
                            // The raw value is stored before any side effect. Select 0 changes the
                            // active device only on the Element model.
                            if ((ULA.SelectedModel == ULA.gZxi0Device) && (ZXI_gPortSelect != 0)) return;
                            ULA.gZXI_Ports[ZXI_gPortSelect] = (byte)Value;
                            switch (ZXI_gPortSelect)
                            {

                                case 0x05:  break;
                                case 0x06:  break;
                                case 0x07:  break;
                                case 0x1e:  break;
                                case 0x1f:  break;
                                case 0x00:  if (ULA.SelectedModel == ULA.ModelElement) ULA.gZxi0Device = (byte)Value; return;
                                case 0x01:
                                    {
                                        // Values 3, 4 and 5 reset the HGFX video and switch it on:
                                        // 3 in low resolution, 4 in hi-res, and 5 in hi-res with
                                        // GraphicsMode 5. Any other value becomes GraphicsMode and
                                        // switches HGFX off.
                                        switch (Value)
                                        {
                                            default :
                                                ULA.GraphicsMode = Value;
                                                ULA.HGFX_On = false;
                                                return;
                                           case 3:
                                            ULA.GraphicsMode = 0;
                                             ULA.HGFX_enable_Version = 2;
                                            ULA.HGFX_Reset();
                                            ULA.HGFX_HiRes = false;
                                            ULA.HGFX_On = true;
                                            return;
                                            case 4:
                                            ULA.GraphicsMode = 0;
                                            ULA.HGFX_enable_Version = 2;
                                            ULA.HGFX_Reset();
                                            ULA.HGFX_HiRes = true;
                                            ULA.HGFX_VisibleVideoram = 0;
                                            ULA.HGFX_WriteVideoram = 0;
                                            ULA.HGFX_CopyUnselectedVideoram = false;
                                            ULA.HGFX_On = true;
                                            return;
                                            case 5:
                                            ULA.GraphicsMode = 5;
                                            ULA.HGFX_On = true;
                                            ULA.HGFX_enable_Version = 2;
                                            ULA.HGFX_Reset();
                                            ULA.HGFX_HiRes = true;
                                            ULA.HGFX_VisibleVideoram = 0;
                                            ULA.HGFX_WriteVideoram = 0;
                                            ULA.HGFX_CopyUnselectedVideoram = false;
                                            ULA.HGFX_On = true;
                                            return;
                                        }
                                    }
                                case 0x02:
                                    {
                                        ULA.VR5 = ((ULA.gZXI_Ports[2] & 0x1) == 1) ? 6 : 5;
                                        ULA.HGFX_RGB_palette = (ULA.gZXI_Ports[2] & 0x4) != 0;
                                        return;
                                    }
                                case 0x03:
                                    {
                                        ULA.KeyLayerEnable=(Value & 1)==1;
                                        return ;
                                    }

                                case 0x04:
                                    {
                                        ULA.KeyLayerIndex = Value; 
                                        return;
                                    }
                                case 0x08:
                                { ULA.GigaScreen =(byte) Value; return; }

                                // The line interrupt is written in two bytes: select 0x1C sets the
                                // low byte and 0x1D the high byte.
                                case 0x1C:
                                    { ULA.HGFX_LineInterrupt =  (ULA.HGFX_LineInterrupt & 0xff00) | Value; return; }

                                case 0x1d:
                                    { ULA.HGFX_LineInterrupt = (ULA.HGFX_LineInterrupt & 0xff) | (Value << 8); return; }

                                // Bits 2 and 7 are active-low: a clear bit 2 sets HGFX_ZX2Index0,
                                // and a clear bit 7 enables writes to memory.
                                case 0x20:
                                    {
                                        ULA.HGFX_LineMode = (Value & 0x1) != 0;
                                        ULA.HGFX_BorderInColorIndex0 = (Value & 0x2) != 0;
                                        ULA.HGFX_ZX2Index0 = (Value & 0x4) == 0;
                                        ULA.HGFX_WriteToMemEnable = ((Value & 0x80) == 0);
                                        return;
                                    }
                                case 0x21: ULA.HGFX_VidAdr = (Value << 8); return;
                                case 0x22: ULA.HGFX_RegAdr = (Value << 8); return;
                                case 0x23: ULA.HGFX_IndexesAdr = (Value << 8); return;

                                // Bit 0 set clears bit 16 of FastDMA_PortAdr, and bit 0 clear sets
                                // it. Select 0x41 then sets bits 8-15 and zeroes the low byte, so
                                // 0x12 with bit 16 clear gives 0x1200.
                                case 0x40: if ((Value & 1) == 1)
                                    {
                                        ULA.FastDMA_PortAdr &= 0xffff;

                                    }
                                    else
                                    {
                                        ULA.FastDMA_PortAdr |= 0x10000;
                                    }
                                    return;
                                case 0x41: ULA.FastDMA_PortAdr = (ULA.FastDMA_PortAdr & 0x10000) | ((Value & 0xff) << 8); return;
                                case 0x48:
                                    sDMA.Enable = ((Value & 1) == 1); return;
                                case 0x49:
                                    sDMA.REG_Adr = Value << 8; return;
                            }

                            return;
                        }

                }
                return;
            }

            // Page and mode registers. Each case returns, so the later handlers never see these
            // ports.
            switch (Port)
            {
                case 0x07:
                    Area0 &= (0xff00);
                    Area0 |= Value; return;
                case 0x27:
                    Area0 &= 0xff;
                    Area0 |= (Value << 8); return;

                case 0x47:
                    Area1 &= (0xff00);
                    Area1 |= Value; return;
                case 0x67:
                    Area1 &= 0xff;
                    Area1 |= (Value << 8); return;

                // For example, 0x23 selects mode 2 (SRAM) with both write enables, and 0x20
                // selects the same mode read-only.
                case 0x53:
                    h53_register = (byte)Value;
                    h53_Memory = (Value & 0xf0) >> 4;
                    return;
            }



            switch (Machine)
            {
                case 1:

                    if (Port == 23) { MB02_23_Port = (Value);   }
          break;

                case 2: //DivMMC Config
                case 3:
                    // Bit 6 makes the write change Div_MAPRAM: bit 7 clear sets it and bit 7 set
                    // clears it. Without bit 6, MAPRAM keeps its value. The whole byte becomes the
                    // control register, so 0x40 sets MAPRAM with DivRAM unmapped and page 0.
                    if (Port == 0xe3)
                    {
                        if ((Value & 0x40) != 0)
                        {
                            if ((Value & 0x80) != 0)
                                Div_MAPRAM = false;
                            else
                                Div_MAPRAM = true;
                        }
                        Div_ControlRegister = (byte)Value;
                    }
                    break;
            }

            switch (Port)
            {

               
                case 0xe7:


                    // The MMC registers answer only while bit 0 of mZXI_Ports[6] is set.
                    if ((mZXI_Ports[6] & 1) == 1) IDE.RegW_231_MMC((byte)Value);
                    break;


                case 0xeb: //emulate Master File System Esxdos 235


                  

                    if ((mZXI_Ports[6] & 1) == 1) IDE.RegW_235_MMC((byte)Value);
                    break;

                //MB02 LIFO
                case 0x2b:
                    // Pushes happen only while bit 0 of mZXI_Ports[8] is set; see LIFO for the
                    // wrap-around.
                    if ((mZXI_Ports[8] & 1) == 1) LIFO[LIFO_SP++] = (byte)Value;
                    break;

            }


            // mZXI_Ports[2] picks the IDE register ports: 1 the 0xc3-0xdf set, 2 the 0xa3-0xbf
            // set, and 3 both. The ports step by 4, and each method's number is the decimal value
            // of the matching 0xa3-set port, from 0xa3 = 163 to 0xbf = 191.
            switch (mZXI_Ports[2])
            {
                case 0:
                    
                    break;

                case 1://BSDos
                    switch (Port)
                    {
                        case 0xc3: IDE.RegW_163((byte)Value); break;
                        case 0xc7: IDE.RegW_167((byte)Value); break;
                        case 0xcb: IDE.RegW_171((byte)Value); break;
                        case 0xcf: IDE.RegW_175((byte)Value); break;
                        case 0xd3: IDE.RegW_179((byte)Value); break;
                        case 0xd7: IDE.RegW_183((byte)Value); break;
                        case 0xdb: IDE.RegW_187((byte)Value); break;
                        case 0xdf: IDE.RegW_191((byte)Value); break;
                    }
                    break;
                case 2:
                    switch (Port)
                    {
                        case 0xa3: IDE.RegW_163((byte)Value); break;
                        case 0xa7: IDE.RegW_167((byte)Value); break;
                        case 0xab: IDE.RegW_171((byte)Value); break;
                        case 0xaf: IDE.RegW_175((byte)Value); break;
                        case 0xb3: IDE.RegW_179((byte)Value); break;
                        case 0xb7: IDE.RegW_183((byte)Value); break;
                        case 0xbb: IDE.RegW_187((byte)Value); break;
                        case 0xbf: IDE.RegW_191((byte)Value); break;
                    }
                    break;
                case 3:
                    switch (Port)
                    {
                        case 0xa3: IDE.RegW_163((byte)Value); break;
                        case 0xa7: IDE.RegW_167((byte)Value); break;
                        case 0xab: IDE.RegW_171((byte)Value); break;
                        case 0xaf: IDE.RegW_175((byte)Value); break;
                        case 0xb3: IDE.RegW_179((byte)Value); break;
                        case 0xb7: IDE.RegW_183((byte)Value); break;
                        case 0xbb: IDE.RegW_187((byte)Value); break;
                        case 0xbf: IDE.RegW_191((byte)Value); break;
                        //BSDos
                        case 0xc3: IDE.RegW_163((byte)Value); break;
                        case 0xc7: IDE.RegW_167((byte)Value); break;
                        case 0xcb: IDE.RegW_171((byte)Value); break;
                        case 0xcf: IDE.RegW_175((byte)Value); break;
                        case 0xd3: IDE.RegW_179((byte)Value); break;
                        case 0xd7: IDE.RegW_183((byte)Value); break;
                        case 0xdb: IDE.RegW_187((byte)Value); break;
                        case 0xdf: IDE.RegW_191((byte)Value); break;
                    }

                    break;
                default:
                    break;

            }

            // With Crom at 8 or more, port 0xfd builds CromPage. Mask 0x1f with value bit 0 clear
            // copies value bit 2 to page bit 1; mask 0x7f copies value bit 4 to page bit 0.
            // Writing 0x04 and then 0x10 gives page 3, so Crom 8 reads slot 19.
            if (Crom >= 8)
            {
                if (Port == 0xfd)
                {
                    switch (Mask)
                    {
                        case 0x1f: //escritura
                            if ((Value & 1) != 0) break;
                            CromPage &= 1;
                            CromPage |= (int)(Value & 4) >> 1;

                            break;


                        case 0x7f://escritura

                            CromPage &= 2;
                            CromPage |= (int)(Value & 16) >> 4;
                            break;
                    }

                }

            }

        }

        /// <summary>
        /// Returns the port value, or -1 when the board does not answer. The area and 0x53
        /// registers read back first. Port 0x3b answers by Mask, and masks that do not return fall
        /// through to a lookup by ZXI_mPortSelect.
        /// </summary>
        public static int ReadPort(int Mask, int Port)
        {
            switch (Port)
            {
                case 0x07:
                    {
                        return (byte)(Area0 & 0xff);
                    }
                case 0x27:
                    {
                        return (byte)((Area0 >> 8) & 0xff);
                    }
                case 0x47:
                    {
                        return (byte)(Area1 & 0xff);
                    }
                case 0x67:
                    {
                        return (byte)((Area1 >> 8) & 0xff);
                    }

                case 0x53:
                    return h53_register;

            }

            if (Port == 0x3b)
            {
                switch (Mask)
                {
                    case 0x70: return ZXI_mPortSelect;

                    case 0x27://Esxdos Date
                    case 0x77: //2do mask
                        switch (ZXI_mPortSelect)
                        {
                            // Clock fields come from the host's current time in BCD: 47 seconds
                            // gives 4 × 16 + 7 = 0x47. Day of week runs from 1 for Sunday to 7 for
                            // Saturday, and the year is counted from 2000.
                            case 0: int t = System.DateTime.Now.Second; int m = t / 10; t -= m * 10; m *= 16; return m + t;
                            case 1: t = System.DateTime.Now.Minute; m = t / 10; t -= m * 10; m *= 16; return m + t;
                            case 2: t = System.DateTime.Now.Hour; m = t / 10; t -= m * 10; m *= 16; return m + t;
                            case 3: t = System.Convert.ToInt16(System.DateTime.Now.DayOfWeek); t++; t &= 7; return t;
                            case 4: t = System.DateTime.Now.Day; m = t / 10; t -= m * 10; m *= 16; return m + t;
                            case 5: t = System.DateTime.Now.Month; m = t / 10; t -= m * 10; m *= 16; return m + t;
                            case 6: t = System.DateTime.Now.Year - 2000; m = t / 10; t -= m * 10; m *= 16; return m + t;
                            case 0x15: return DS3234SRAM[DS3234_Adr];
                        }
                        // Other selects fall through to the ZXI_mPortSelect lookup below, so mask
                        // 0x27 with select 7 returns mZXI_Ports[7].
                        break;
                    // UART reads return -1 when no device answers.
                    case 0x14:
                        switch(UART_mode)
                        {
                            case 1: return (SerialCom.RX_read());
                            case 2: if(esp8266.Enable) return esp8266.Read_RX(); break;
                        }

                        return -1;
                    case 0x13:
                        switch (UART_mode)
                        {
                            case 1: return (SerialCom.TX_read());
                            case 2: if (esp8266.Enable) return esp8266.Read_TX(); break;
                        }
                            return -1;
                            case 0x7D:
                            switch(ZXI_gPortSelect)
                            {
                                case 0x00: return ULA.gZxi0Device;
                                case 0x01: return ULA.gZXI_Ports[ZXI_gPortSelect];
                                case 0x08: return ULA.GigaScreen;
                                case 0x10: return (byte)ULA.gZXI_Ports[0x10]; 

                                // Memory size in pages, split into a low byte (0x11) and a high
                                // byte (0x12). Mode 1 gives 0x0800 = 2048 for the external device
                                // or 0x0100 = 256 internally. Mode 2 gives 0x0780 = 1920, which is
                                // 2048 minus the 128-page shift, or 0x0180 = 384.
                                case 0x11:
                                    switch(ULA.gZXI_Ports[0x10])
                                    {
                                        case 1:return 0;
                                        case 2: return ElementMemSize & 0xff;
                                    }
                                    return 0;

                                case 0x12:
                                    switch(ULA.gZXI_Ports[0x10])
                                    {
                                        case 1:if (ULA.gZxi0Device == 0) return 8; else return 1;
                                        case 2:if (ULA.gZxi0Device == 0) return 7; else return ElementMemSize >> 8; 
                                    }
                                    return 0;
                               
                                case 0x1C: return ULA.HGFX_LineInterrupt & 0xff;
                                case 0x1D: return (ULA.HGFX_LineInterrupt >> 8) & 0xff;

                                case 0x20:return (byte)((ULA.HGFX_LineMode?1:0)|(ULA.HGFX_BorderInColorIndex0?2:0)|(ULA.HGFX_ZX2Index0?4:0));
                                    
                                case 0x21: return (ULA.HGFX_VidAdr >> 8);
                                case 0x22: return (ULA.HGFX_RegAdr >> 8);
                                case 0x23: return (ULA.HGFX_IndexesAdr >> 8);

                                case 0x2F: return ULA.HGFX_ResetBuffer_Pos < 153600?1:0;

                                // Reads 1 while bit 16 of FastDMA_PortAdr is clear.
                                case 0x40: return ULA.FastDMA_PortAdr<=65535?1:0;
                                case 0x41: return (ULA.FastDMA_PortAdr >> 8) & 0xff;
                            }
                            break;

                       case 0xFC:
                            return ZXspectrumForm.PS2_Keyboard_Enable ? ZXI_uPortSelect : 255;
                       case 0xFD:
                            if (ZXspectrumForm.PS2_Keyboard_Enable == false) return 255;
                            switch(ZXI_uPortSelect)
                            {
                                // Reading the scan code clears the key status, and both registers
                                // mark the extended keyboard as used.
                                case 0x04:
                                        ZXspectrumForm.ExtKeyUsed = true;
                                        ULA.uKeyStat = 0;
                                    return  ULA.uScanCode;

                                case 0x05:
                                    ZXspectrumForm.ExtKeyUsed = true;
                                    return ULA.uKeyStat;
                            }
                            return 255;
                }

                // Reached for masks that did not return above.
                switch (ZXI_mPortSelect)
                {
                        case 0xFF:
                            switch (Mask)
                            {
                                case 0x71: return CoreTxt[5];
                                case 0x72: return CoreTxt[4];
                                case 0x73: return CoreTxt[3];
                                case 0x74: return CoreTxt[2];
                                case 0x75: return CoreTxt[1];
                                // Mask 0x76 also adds the whole minutes of OnTime to FRAM 8188 and
                                // restarts the stopwatch, so those minutes are not counted twice;
                                // any part of a minute left over is dropped.
                                case 0x76:
                                    {
                                        uint Activ = ReadFRAM_int(8188);
                                        Activ += (uint)(OnTime.ElapsedMilliseconds / 60000);
                                        OnTime.Restart();
                                        WriteFRAM_int(8188, Activ);
                                        return CoreTxt[0];
                                    }
                                case 0x77: return (51);
                            }
                            break;
                        case 0xFE:
                            switch (Mask)
                            {
                                // Mask 0x71 latches RealTimeTimer milliseconds × 1000 and returns
                                // byte 0. Masks 0x72 to 0x76 return bytes 1-5 of that latch, so
                                // reading 0x71 first gives a consistent 48-bit value.
                                case 0x71: ULA.TimeCounterMsTemp = ZXspectrumForm.RealTimeTimer.ElapsedMilliseconds * 1000; return (int)(ULA.TimeCounterMsTemp & 0xff);
                                case 0x72: return (int)((ULA.TimeCounterMsTemp >> 8) & 0xff);
                                case 0x73: return (int)((ULA.TimeCounterMsTemp >> 16) & 0xff);
                                case 0x74: return (int)((ULA.TimeCounterMsTemp >> 24) & 0xff);
                                case 0x75: return (int)((ULA.TimeCounterMsTemp >> 32) & 0xff);
                                case 0x76: return (int)((ULA.TimeCounterMsTemp >> 40) & 0xff);
                                default: return 0;

                            }
                        case 0xFD:
                            switch (Mask)
                            {
                                // Uses the same latch scheme for Z80.CycleAll.
                                case 0x71: ULA.TimeCounterTcTemp = Z80.CycleAll; return (int)ULA.TimeCounterTcTemp & 0xff;
                                case 0x72: return (int)((ULA.TimeCounterTcTemp >> 8) & 0xff);
                                case 0x73: return (int)((ULA.TimeCounterTcTemp >> 16) & 0xff);
                                case 0x74: return (int)((ULA.TimeCounterTcTemp >> 24) & 0xff);
                                case 0x75: return (int)((ULA.TimeCounterTcTemp >> 32) & 0xff);
                                case 0x76: return (int)((ULA.TimeCounterTcTemp >> 40) & 0xff);
                                default: return 0;
                            }

                        case 5:
                               return mZXI_Ports[5]; //diag
                        

                        default:
                            return mZXI_Ports[ZXI_mPortSelect];
                    }


            }

            switch (Port)
            {
                case 0xe7:

                    if ((mZXI_Ports[6] & 1) == 0) return 255;
                    return IDE.RegR_231();


                case 0xeb://Emulated Master File System Esxdos 235

                    if ((mZXI_Ports[6] & 1) == 0) return 255;
                    return IDE.RegR_235_MMC();
                // A pop decrements the pointer first, so reading an empty stack returns slot 255.
                case 0x2b: //LIFO
                    if ((mZXI_Ports[8] & 1) == 0) return 255;
                    return LIFO[--LIFO_SP];

                case 0xfd:


                    switch (Mask)
                    {

                        case 0x9E:
                            return ULA.LastValPort254;


                        case 0x9F:
                            return ULA.LastValPort255;
                    }

                    break;
            }

            // IDE register reads use the same port maps as WritePort; map 0 or an unknown map
            // gives -1.
            switch (mZXI_Ports[2])
            {
                case 0: return -1;
                case 1:
                    switch (Port)
                    {
                        case 0xc3: return IDE.RegR_163();
                        case 0xc7: return IDE.RegR_167();
                        case 0xcb: return IDE.RegR_171();
                        case 0xcf: return IDE.RegR_175();
                        case 0xd3: return IDE.RegR_179();
                        case 0xd7: return IDE.RegR_183();
                        case 0xdb: return IDE.RegR_187();
                        case 0xdf: return IDE.RegR_191();
                        default:
                            return -1;
                    }
                case 2:
                    switch (Port)
                    {
                        case 0xa3: return IDE.RegR_163();
                        case 0xa7: return IDE.RegR_167();
                        case 0xab: return IDE.RegR_171();
                        case 0xaf: return IDE.RegR_175();
                        case 0xb3: return IDE.RegR_179();
                        case 0xb7: return IDE.RegR_183();
                        case 0xbb: return IDE.RegR_187();
                        case 0xbf: return IDE.RegR_191();
                        default:
                            return -1;
                    }
                case 3:
                    switch (Port)
                    {
                        case 0xA3: return IDE.RegR_163();
                        case 0xa7: return IDE.RegR_167();
                        case 0xab: return IDE.RegR_171();
                        case 0xaf: return IDE.RegR_175();
                        case 0xb3: return IDE.RegR_179();
                        case 0xb7: return IDE.RegR_183();
                        case 0xbb: return IDE.RegR_187();
                        case 0xbf: return IDE.RegR_191();
                        //BSDos
                        case 0xc3: return IDE.RegR_163();
                        case 0xc7: return IDE.RegR_167();
                        case 0xcb: return IDE.RegR_171();
                        case 0xcf: return IDE.RegR_175();
                        case 0xd3: return IDE.RegR_179();
                        case 0xd7: return IDE.RegR_183();
                        case 0xdb: return IDE.RegR_187();
                        case 0xdf: return IDE.RegR_191();

                        default:
                            return -1;
                    }
            }


            return -1;
        }

       
        /// <summary>
        /// Restarts the copper program at LCU byte 2048.
        /// </summary>
        public static void Copper_Reset()
        {
          Copper_Pos=2048;

        }

        /// <summary>
        /// Runs up to Tacts copper instructions while bit 0 of mZXI_Ports[200] is set. Each
        /// instruction is a big-endian word read from the LCU at Copper_Pos, which wraps within
        /// 8192 bytes. The top nibble selects the operation, and each word executed costs one tact.
        /// </summary>
        public static void Copper_tacts(int Tacts)
        {
            if ((mZXI_Ports[200]&1)==0) return;
            while (Tacts > 0)
            {
                Copper_Pos &= 8191;

                int C = (LCU[(Copper_Pos)] << 8) + LCU[(Copper_Pos + 1) & 8191];



                // A zero word is a no-op.
                if (C == 0)
                {
                    Copper_Pos += 2;
                    Tacts--;
                    continue;
                }

                switch (C & 0xf000)
                {
                    case 0x0000:

                        if (ULA.BeamY < (C & 0x1ff))
                        {
                            Tacts = 0;
                        }
                        else
                        {
                            if ((C & 0x200) == 0)
                            {
                                Copper_Pos += 2;
                            }
                            else
                           if (ULA.BeamX >= 56)
                            {
                                Copper_Pos += 2;
                            }
                            Tacts--;
                        }

                        break;

                    case 0x1000:
                        ColorIndexHGFX = C & 0xff;
                        Copper_Pos += 2; Tacts--;
                            break;

                    // Sets all 24 bits of the slot. Each 4-bit field n becomes the byte n × 17 (n
                    // << 4 | n), with bits 8-11 going to the low byte, so 0x2F80 gives 0x0088FF.
                    case 0x2000:
                        {
                            uint c1 = (uint)((C & 0x0f00) >> 8);
                            ULA.HGFX_IndexColors[ColorIndexHGFX] = (c1 << 4) | c1;

                            c1 = (uint)((C & 0x00f0) >> 4);
                            ULA.HGFX_IndexColors[ColorIndexHGFX] += ((c1 << 4) | c1) << 8;

                            c1 = (uint)(C & 0x000f);
                            ULA.HGFX_IndexColors[ColorIndexHGFX] += ((c1 << 4) | c1) << 16;

                            Copper_Pos += 2; Tacts--;


                            break; 
                        }

                    // Replaces only the low nibble of each byte: starting from 0x0088FF, 0x3123
                    // gives 0x0382F1.
                    case 0x3000:
                        {
                        

                        uint c1=(uint)((C & 0x0f00) >> 8);
                            ULA.HGFX_IndexColors[ColorIndexHGFX]&=0xf0f0f0;
                        ULA.HGFX_IndexColors[ColorIndexHGFX] |= (byte)c1 ;

                        c1 = (uint)((C & 0x00f0) >> 4);
                        ULA.HGFX_IndexColors[ColorIndexHGFX] |= c1 << 8;

                        c1 = (uint)(C & 0x000f);
                        ULA.HGFX_IndexColors[ColorIndexHGFX] |= c1 << 16;

                        Copper_Pos += 2; Tacts--;


                        break; 
                        }

                    case 0x4000:
                        ULA.BorderColor = (byte)(C & 0x7);
                    Copper_Pos += 2; Tacts--;
                            break;
                      

                    // Raises an interrupt with the low byte forced odd, so 0x8010 passes 0x11.
                    case 0x8000:
                        Z80.Irq((C & 0xff) | 1);
                        Copper_Pos += 2; Tacts--;
                        break;

                    // Any other opcode ends the call without advancing. Later calls stop on the
                    // same word unless it is rewritten or Copper_Reset runs.
                    default:
                        Tacts = 0;
                        break;

                }
            }
        }

        /// <summary>
        /// Returns the SRAM page behind window address Adr, or -1 when the ULA memory mode is 0 or
        /// Adr is outside the window. Only the low byte of Area0/Area1 is used, and neither the
        /// window mode nor MemoryTotalPages is checked.
        /// </summary>
        public static int GetAbsRamPage(int Adr)
        {

            if ((ULA.gZXI_Ports[0x10] == 0) || (Adr >= 16384))
            { return -1; }

            int wArea0 = Area0&0xff;
            int wArea1 = Area1&0xff;
            if (ULA.gZXI_Ports[16] == 2)
            {
                wArea0 += 128;
                wArea1 += 128;
            }

            if (Adr < 8192)
            {
                return wArea0;
            }
            else
            {
                return wArea1;
            }
        }

        /// <summary>
        /// Works like GetAbsRamPage but returns the SRAM offset, and -1 for pages at or above
        /// MemoryTotalPages. Area1 = 3 with Adr 0x2100 gives 3 × 8192 + 0x100 = 24832.
        /// </summary>
        public static int GetAbsAdr(int Adr)
        {

            if ((ULA.gZXI_Ports[0x10] == 0)||(Adr>=16384))
            { return -1; }

            int wArea0 = Area0&0xff;
            int wArea1 = Area1&0xff;
            if (ULA.gZXI_Ports[16] == 2)
            {
                wArea0 += 128;
                wArea1 += 128;
            }

            if (Adr < 8192)
            {

                if (wArea0 >= MemoryTotalPages) return -1;
                Adr += wArea0 * 8192;
                return Adr;
            }
            else
            {
                if (wArea1 >= MemoryTotalPages) return -1;
                Adr += (wArea1 * 8192) - 8192;
                return Adr;
            }


        }




    }


  }
