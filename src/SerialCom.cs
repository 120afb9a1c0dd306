namespace LordeNo
{
    /// <summary>
    /// The MB03 UART when it is routed to a serial port (MB03.UART_mode 1). Stand-in: there is no
    /// host serial port here, so transmitted bytes are dropped and nothing is ever received.
    /// </summary>
    public static class SerialCom
    {
        /// <summary>Received byte; 0 while the receive buffer is empty.</summary>
        public static int RX_read() { return 0; }

        /// <summary>Status: bit 0 = a received byte is waiting (never here).</summary>
        public static int TX_read() { return 0; }

        public static void RX_write(int Value) { }

        /// <summary>Byte to send; dropped by the stand-in.</summary>
        public static void TX_write(byte Value) { }
    }
}
