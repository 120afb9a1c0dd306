using System;

namespace LordeNo
{
    /// <summary>
    /// DivIDE interface: 8 KB RAM banks (4 for the original, 16 for IDE-XT, 64 for IDE-V2, chosen by
    /// MemoryMapping), the control register of port 0xE3 (bit 7 CONMEM, bit 6 MAPRAM, low bits the
    /// bank) and the IDE task-file registers at 0xA3-0xBF, which ULA hands to IDE's ATA drives.
    /// </summary>
    public static class DivIDE
    {
        public static bool Enable = false;
        /// <summary>0 = DivIDE (4 banks), 1 = IDE-XT (16 banks), 2 = IDE-V2 (64 banks).</summary>
        public static int MemoryMapping = 0;
        public static int ControlRegister = 0;
        public static bool MAPRAM = false;
        /// <summary>Automap: paged in by an opcode fetch at an entry point, out by one at 0x1FF8-0x1FFF.</summary>
        public static bool Mapped = false;
        public static byte[,] RAM = new byte[64, 8192];

        public static void Reset(bool Cold)
        {
            ControlRegister = 0;
            Mapped = false;
            if (Cold) MAPRAM = false;
            IDE.Reset();
            // A reset detaches the drives (ULA.Remove_All_SD_IDE): the CF image of the settings is the DivIDE's master,
            // dropped from them when it does not go in, as MB03 does.
            var S = Properties.Settings.Default;
            if (S.MB03_CF != "" && !IDE.InsertHDD(S.MB03_CF, true)) S.MB03_CF = "";
        }

        public static void Memory_dispose()
        {
            Array.Clear(RAM, 0, RAM.Length);
            ControlRegister = 0;
            MAPRAM = false;
        }

        /// <summary>Port 0xE3. MAPRAM can only be set, and stays until a cold reset.</summary>
        public static void Port_ConReg(byte Value)
        {
            if ((Value & 0x40) != 0) MAPRAM = true;
            ControlRegister = Value;
        }

        public static int Bank => ControlRegister & (MemoryMapping == 0 ? 3 : MemoryMapping == 1 ? 15 : 63);

        /// <summary>True while the overlay covers 0x0000-0x3FFF: CONMEM or automap.</summary>
        public static bool Paged => (ControlRegister & 0x80) != 0 || Mapped;

        /// <summary>0x0000-0x1FFF: the ROM (blank 0xFF while ROM_DivIDE is not loaded), or bank 3 under
        /// MAPRAM without CONMEM; 0x2000-0x3FFF: the selected bank.</summary>
        public static bool ReadMem(int Adr, out byte Value)
        {
            Value = 0;
            if (!Paged) return false;
            if (Adr >= 0x2000) Value = RAM[Bank, Adr - 0x2000];
            else if (MAPRAM && (ControlRegister & 0x80) == 0) Value = RAM[3, Adr];
            else Value = ULA.ROM_DivIDE == null ? (byte)0xFF : ULA.ROM_DivIDE[Adr];
            return true;
        }

        /// <summary>Only the 0x2000-0x3FFF bank takes writes, and not bank 3 under MAPRAM without CONMEM.</summary>
        public static bool WriteMem(int Adr, byte Value)
        {
            if (!Paged) return false;
            if (Adr >= 0x2000 && !(MAPRAM && (ControlRegister & 0x80) == 0 && Bank == 3)) RAM[Bank, Adr - 0x2000] = Value;
            return true;
        }

        /// <summary>Opcode fetch at PC (the same entry and exit points as the MB03 DivMMC); takes effect from the next access.</summary>
        public static void PC_Trap_M1(int PC)
        {
            if (PC == 0x0000 || PC == 0x0008 || PC == 0x0038 || PC == 0x0066 || PC == 0x04C6 || PC == 0x0562) Mapped = true;
            else if (PC >= 0x1FF8 && PC < 0x2000) Mapped = false;
        }

        /// <summary>The DivIDE's drives are the ATA drives of IDE (its task-file ports 0xA3-0xBF go to IDE's registers).</summary>
        public static void Remove_HDD(bool Master) { IDE.Remove_HDD(Master); }
    }
}
