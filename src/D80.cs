namespace LordeNo
{
    /// <summary>D80 floppy interface: enables the WD2797 ports 0x81-0x87 in ULA and drives its control latch (port 0x89).</summary>
    static class D80
    {
        public static bool Enable = false;

        public static void WritePort137(byte Value)
        {
            WD2797.Control(Value);
        }

        public static void Reset()
        {
            WritePort137(0);
        }

        /// <summary>The D80 keeps no memory of its own here (no ROM paging is wired in ULA), so nothing is freed.</summary>
        public static void Memory_dispose()
        {
        }
    }
}
