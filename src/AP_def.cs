namespace LordeNo
{
    /// <summary>The one access point the emulated ESP8266 sees; the guest joins it by its SSID (any password).</summary>
    class AP_def
    {
        public int ECN = 3;                 //WPA2_PSK
        public int RSSI = -52;
        public int CHAN = 6;
        public string SSID = "LordeNo";
        public string MAC = "1a:fe:34:00:00:01";
        public bool Connected = false;
    }
}
