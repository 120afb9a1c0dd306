using System.Collections.Generic;

namespace LordeNo
{
    /// <summary>
    /// Z80-DMA on port 0x0B (ULA.DMA_Port): the write registers WR0-WR6 with their follow bytes, and
    /// memory/I-O block transfers between port A and port B. Enabling the DMA (command 0x87) starts a
    /// transfer and sets DMA_Busy; Z80.StepTimed then holds the CPU while it moves one byte a step
    /// (TransferByte), as for the fast DMA. DMA_IN is the status byte the port reads (bit 0 = a byte
    /// was transferred, bit 5 = 0 at end of block).
    /// </summary>
    public static class DMA
    {
        public static bool DMA_enable = false;
        public static volatile bool DMA_Busy = false;
        public static byte DMA_IN = 0x3A;

        private static int PortA, PortB, BlockLen;
        private static bool A2B = true;
        private static bool A_IO, B_IO;
        private static int A_Step = 1, B_Step = 1;
        private static int AdrA, AdrB, Left;
        // Register follow bytes still expected: (register, index) pairs in the order the chip takes them.
        private static readonly Queue<int> Follow = new Queue<int>();
        private const int F_AL = 0, F_AH = 1, F_LL = 2, F_LH = 3, F_BL = 4, F_BH = 5, F_Skip = 6, F_Timing = 7, F_Mask = 8;

        public static void DMA_Reset()
        {
            Follow.Clear();
            DMA_Busy = false;
            DMA_IN = 0x3A;
            A_Step = B_Step = 1;
            A_IO = B_IO = false;
        }

        public static void WritePort(byte Value)
        {
            if (Follow.Count > 0)
            {
                TakeFollow(Follow.Dequeue(), Value);
                return;
            }
            if ((Value & 0x80) == 0)
            {
                if ((Value & 0x03) != 0)            // WR0: direction, port A address, block length
                {
                    A2B = (Value & 0x04) != 0;
                    if ((Value & 0x08) != 0) Follow.Enqueue(F_AL);
                    if ((Value & 0x10) != 0) Follow.Enqueue(F_AH);
                    if ((Value & 0x20) != 0) Follow.Enqueue(F_LL);
                    if ((Value & 0x40) != 0) Follow.Enqueue(F_LH);
                }
                else if ((Value & 0x07) == 0x04 || (Value & 0x07) == 0x00)   // WR1 port A / WR2 port B
                {
                    bool io = (Value & 0x08) != 0;
                    int step = (Value & 0x20) != 0 ? 0 : ((Value & 0x10) != 0 ? 1 : -1);
                    if ((Value & 0x04) != 0) { A_IO = io; A_Step = step; } else { B_IO = io; B_Step = step; }
                    if ((Value & 0x40) != 0) Follow.Enqueue(F_Timing);
                }
                return;
            }
            switch (Value & 0x83)
            {
                case 0x80:                          // WR3: mask and match bytes, bit 6 enables
                    if ((Value & 0x08) != 0) Follow.Enqueue(F_Skip);
                    if ((Value & 0x10) != 0) Follow.Enqueue(F_Skip);
                    if ((Value & 0x40) != 0) Transfer();
                    return;
                case 0x81:                          // WR4: port B address, interrupt control
                    if ((Value & 0x04) != 0) Follow.Enqueue(F_BL);
                    if ((Value & 0x08) != 0) Follow.Enqueue(F_BH);
                    if ((Value & 0x10) != 0) Follow.Enqueue(F_Skip);
                    return;
                case 0x82:                          // WR5: ready / CE-WAIT / auto restart
                    return;
            }
            switch (Value)                          // WR6 commands
            {
                case 0xC3: DMA_Reset(); break;
                case 0xCF:                          // LOAD: start addresses into the counters
                case 0xD3:                          // CONTINUE
                    if (Value == 0xCF) { AdrA = PortA; AdrB = PortB; }
                    DMA_IN = 0x3A;
                    break;
                case 0x87: Transfer(); break;
                case 0xBB: Follow.Enqueue(F_Mask); break;
            }
        }

        private static void TakeFollow(int Reg, byte Value)
        {
            switch (Reg)
            {
                case F_AL: PortA = (PortA & 0xFF00) | Value; break;
                case F_AH: PortA = (PortA & 0xFF) | (Value << 8); break;
                case F_LL: BlockLen = (BlockLen & 0xFF00) | Value; break;
                case F_LH: BlockLen = (BlockLen & 0xFF) | (Value << 8); break;
                case F_BL: PortB = (PortB & 0xFF00) | Value; break;
                case F_BH: PortB = (PortB & 0xFF) | (Value << 8); break;
                case F_Timing: if ((Value & 0x20) != 0) Follow.Enqueue(F_Skip); break;   // prescaler byte follows
            }
        }

        /// <summary>Starts a transfer of BlockLen bytes from the source port to the destination port.</summary>
        private static void Transfer()
        {
            Left = BlockLen == 0 ? 0x10000 : BlockLen;
            DMA_Busy = true;
        }

        /// <summary>Moves the next byte, stepping each port as set; returns its bus T-states, a read
        /// and a write cycle of the Z80's standard timing (memory 3, I/O 4).</summary>
        internal static int TransferByte()
        {
            byte v = A2B ? Get(AdrA, A_IO) : Get(AdrB, B_IO);
            if (A2B) Put(AdrB, B_IO, v); else Put(AdrA, A_IO, v);
            AdrA = (AdrA + A_Step) & 0xFFFF;
            AdrB = (AdrB + B_Step) & 0xFFFF;
            if (--Left <= 0)
            {
                DMA_IN = 0x1B;
                DMA_Busy = false;
            }
            return (A_IO ? 4 : 3) + (B_IO ? 4 : 3);
        }

        private static byte Get(int Adr, bool IO)
        {
            return IO ? ULA.ReadPort(Adr & 0xFF, Adr >> 8) : Z80.peekB_Fast(Adr);
        }

        private static void Put(int Adr, bool IO, byte Value)
        {
            if (IO) ULA.WritePort(Adr & 0xFF, Value, Adr >> 8);
            else Z80.pokeb(Adr, Value);
        }
    }
}
