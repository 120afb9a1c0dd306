namespace LordeNo
{
    /// <summary>
    /// BT100 controller on the MHB (8255) ports 0x1F/0x3F/0x5F/0x7F. Stand-in: no controller is
    /// attached here, so what is written to its ports goes nowhere and its inputs read as 0xFF
    /// (nothing pressed).
    /// </summary>
    public static class BT100controler
    {
        public static bool Enabled = false;

        public static int PortIn(int Port) { return 0xFF; }

        public static void PortOut(int Port, byte Value) { }

        public static void PortReset() { }
    }
}
