namespace LordeNo
{
    /// <summary>
    /// General Sound card. Its own Z80 and firmware are not here (stand-in): the card keeps the
    /// port registers the ZX side reads and writes (IOport[1] command, [2] data to the card,
    /// [3] data from the card, [4] status: bit 0 command pending, bit 7 data pending), and a
    /// blank 64 KB memory for the debugger's view of the card's CPU.
    /// </summary>
    public static class GS_Z80
    {
        public static bool Enable = false;
        public static byte[] IOport = new byte[8];
        private static readonly byte[] Memory = new byte[0x10000];

        public static void Reset()
        {
            System.Array.Clear(IOport, 0, IOport.Length);
            IOport[3] = 0xFF;
        }

        /// <summary>Wakes the card for a command; with no firmware the command and data are simply taken.</summary>
        public static void GS_Activate()
        {
            IOport[4] &= 0x7E;
        }

        public static byte peekb_debug(int Adr)
        {
            return Memory[Adr & 0xFFFF];
        }
    }
}
