using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using static LordeNo.Properties.Settings;
using System.Globalization;
using System.IO;

namespace LordeNo
{
    class esp8266
    {
        /// <summary>
        /// Channel 0 and 1 are the only ones; every channel parameter is checked against this
        /// range.
        /// </summary>
        static byte[] WriteBuffer;
        static AP_def AP;
        const string STA_MAC = "18:fe:34:a2:d3:7c";
        const string STA_IP = "192.168.4.2";

        /// <summary>
        /// vlastnosti pro kompatibilitu
        /// </summary>
        public static bool Enable = false;   // Enable máme proto, aby šla interface schovat. Pokud je Enable = false, tak se chová jako že tam není

        // Algoritmus pro FIFO buffery
        // Write, u výstupu z modulu, vyhazuje OUT
        // Read u vstupu přijímá vstupní data z konzole
        static int Status = 0;

        static byte[] RBuff = new byte[2048];
        static int RBuff_ReadPosition = 0;
        static int RBuff_ReadEnd = 0;
        // FIFO pro odpovědi modulu, které se nevešly do RBuff. Jakmile se v RBuff uvolní místo (Read_RX),
        // přesunou se z této fronty do RBuff.
        static readonly Queue<byte> PendingOutput = new Queue<byte>();
        static string AT_Command_buffer = "";
        static bool AT_Command = true;
        static bool ATE1 = false;
        static readonly object RBuffLock = new object();

        /// <summary>
        /// TCP kanály (0 a 1). Každý kanál má svůj vlastní reader thread.
        /// </summary>
        class TcpChannel
        {
            public System.Net.Sockets.TcpClient Client;
            public System.Net.Sockets.NetworkStream Stream;
            /// <summary>
            /// Written by the emulator thread and read by the channel reader thread.
            /// </summary>
            public volatile bool Connected = false;
            public Thread ReaderThread;
            public string RemoteIP = "0.0.0.0";
            public int RemotePort = 0;
            /// <summary>
            /// Filled by the reader thread and emptied by AT+CIPRECVDATA or CloseChannel, always
            /// under BufLock.
            /// </summary>
            public readonly Queue<byte> PassiveBuffer = new Queue<byte>();  // buffer pro CIPRECVMODE=1
            public readonly object BufLock = new object();
        }
        static readonly TcpChannel[] Chan = new TcpChannel[]{ new TcpChannel(), new TcpChannel() };
        static bool CIPRECVMODE_Passive = false; // false = active (+IPD se hned píše), true = passive (ptá se AT+CIPRECVDATA)

        // stav posloupnosti AT+CIPSEND: po odpovědi "> " čekáme přesný počet bytů, dokud je nespotřebujeme, nejsou to AT příkazy
        static bool PendingRawSend = false;
        static int RawSendChannel = -1;
        static int RawSendRemaining = 0;
        static System.Collections.Generic.List<byte> RawSendBuffer = null;

        // AT konfigurační stav
        static int CIPMUX = 0;
        static int CWMODE = 1;          // 1 station, 2 AP, 3 both
        static int CWAUTOCONN = 1;
        static string CWHOSTNAME = "LordeNo-WiFi";
        static int UART_CUR = 7;
        static int UART_DEF = 7;
        static bool SNTPCFG_Enabled = false;
        static int SNTP_GMT = 1;
        static readonly object LogLock = new object();

        private static int PosOfData = -1;
        /// <summary>
        /// Projde obsah bufferu od ESP - nemění pozici čtení - jen pro testovací účely
        /// </summary>
        public static void ShowBuffer()
        {
            // Walks at most 30 bytes from the read position without moving it.
            int pos = RBuff_ReadPosition;
            for (int i = 0; i < 30; i++)
            {
                if (pos == RBuff_ReadEnd) { break; };
                char ch = (char)RBuff[pos];
                pos++;
                pos = pos & 2047;
                if (ch == '\r') ch = '<';
                if (ch == '\n') ch = '>';
            }
        }
        /// <summary>
        /// Přečte bajt z modulu
        /// </summary>
        /// <returns></returns>
        public static byte Read_RX()
        {
            lock (RBuffLock)
            {
                if (RBuff_ReadPosition != RBuff_ReadEnd)
                {
                    int p = RBuff_ReadPosition;
                    RBuff_ReadPosition++;
                    RBuff_ReadPosition &= 2047;
                    // do uvolněného místa okamžitě doplň čekající odpověď z modulu (pokud nějaká je)
                    PumpPendingOutput();
                    return RBuff[p];
                }
                else
                {
                    // An empty buffer also reads as 0, so a 0 here is only data when Read_TX bit 0
                    // was set.
                    return 0;
                }
            }
        }
        /// <summary>
        /// Zahodí celý obsah bufferu i front odpovědí. Používá se při ESP_Reset,
        /// aby se readPos/readEnd vynulovaly atomicky v rámci jedné IO operace a
        /// background pump nemohl mezitím zapisovat do prázdného bufferu.
        /// </summary>
        public static void BufferErase()
        {
            lock (RBuffLock)
            {
                RBuff_ReadPosition = RBuff_ReadEnd = 0;
                PendingOutput.Clear();
            }
        }
        /// <summary>
        /// Přesune zprávy z PendingOutput do RBuff, je-li v něm místo (volá se z Read_RX)
        /// </summary>
        private static void PumpPendingOutput()
        {
            // Fills RBuff from the queue in FIFO order until the ring is full again, where full
            // means (ReadEnd + 1) & 2047 == ReadPosition. Callers must hold RBuffLock.
            while (PendingOutput.Count > 0 && ((RBuff_ReadEnd + 1) & 2047) != RBuff_ReadPosition)
            {
                RBuff[RBuff_ReadEnd++] = PendingOutput.Dequeue();
                RBuff_ReadEnd &= 2047;
            }
        }
        /// <summary>
        /// Zápis do RX - nic nedělá.
        /// </summary>
        /// <param name="Value">Zapisovaný bajt</param>
        public static void Write_RX(int Value)
        {
        }
        /// <summary>
        /// Přečte stav
        /// </summary>
        /// <returns></returns>
        public static byte Read_TX()
        {
            lock (RBuffLock)
            {
                // 250 clears bits 0 and 2 and keeps the rest of Status. Example: read = 5 and end
                // = 4 give (4 + 1) & 2047 == 5, so bit 2 (full) is set. Read = 5 and end = 9 set
                // bit 0 because data is waiting.
                Status &= 250;  // vymaž bity RX_Empty a RX_Full;
                int newPos = RBuff_ReadEnd + 1; newPos &= 2047;
                Status |= (RBuff_ReadPosition == newPos) ? 4 : 0;  // RX_Full bit
                Status |= (((RBuff_ReadPosition) != RBuff_ReadEnd) ? 1 : 0);     // Jestlže read je odlišný od write pozice, tak w FIFO něco je  (==RX_Empty)  - zde se nastavuje RX_Empty
                return (byte)(Status);
             }
        }
        /// <summary>
        /// Přijme znak od počítače do modulu ESP (AT příkaz nebo data pro AT+CIPSEND)
        /// </summary>
        /// <param name="Value"></param>
        public static void Write_TX(int Value)
        {
            // běží-li právě posloupnost AT+CIPSEND, přijatý bajt je součást userdata, ne AT příkaz
            if (PendingRawSend)
            {
                RawSendBuffer.Add((byte)Value);
                RawSendRemaining--;
                if (RawSendRemaining <= 0) FinishRawSend();
                return;
            }
            if (AT_Command) // znaky AT příkazu se ukládají do bufferu
            {
                AT_Command_buffer = AT_Command_buffer + Convert.ToChar(Value);
                // AT buffer je ukončen <CR><LF> - pokud je zachycen, nastane vyhodnocení příkazu a vykonání.
                if (AT_Command_buffer.Length > 1 && AT_Command_buffer.Right(2) == "\r\n")
                {
                    // The echo repeats the raw line, CR LF included, and WriteAnswerCrLf wraps it
                    // in a further CR LF pair.
                    if (ATE1) WriteAnswerCrLf(AT_Command_buffer);
                    AT_Command_buffer = AT_Command_buffer.Left(AT_Command_buffer.Length - 2);   // zbav se <CR><LF>
                    // The command key runs up to and including the first '=', else the first '?'.
                    // Example: "AT+CIPMUX=1" gives "AT+CIPMUX=" and "AT+CIPMUX?" gives
                    // "AT+CIPMUX?". Because '=' is searched first, "AT+X=?" is keyed as "AT+X=".
                    int pos = AT_Command_buffer.IndexOf("="); if (pos == -1) pos = AT_Command_buffer.IndexOf("?"); if (pos == -1) pos = AT_Command_buffer.Length;
                    string command = AT_Command_buffer.Left(pos + 1);
                    // For AT+CWJAP set commands only the key is logged, so the SSID and password
                    // parameters never reach the log file.
                    DebugLog("CMD: " + (command.StartsWith("AT+CWJAP") && command.EndsWith("=") ? command + "..." : AT_Command_buffer));
                    switch (command)
                    {
                        case "AT": WriteAnswerCrLf("OK"); break;
                        case "ATE0": ATE1 = false; WriteAnswerCrLf("OK"); break;
                        case "ATE1": ATE1 = true; WriteAnswerCrLf(AT_Command_buffer); WriteAnswerCrLf("OK"); break;
                        case "AT+RST": AP.Connected = false; WriteAnswer("\r\nready\r\n"); break;
                        case "AT+RESTORE":
                            // Only the in-memory values are reset; the saved ESP_CWAUTOCONN
                            // setting keeps its value.
                            CWMODE = 1; CWAUTOCONN = 1; CIPMUX = 0; AP.Connected = false;
                            WriteAnswer("\r\nready\r\n"); break;
                        case "AT+GMR":
                            WriteAnswer("\r\nAT version:3.0.6.0(Jul  3 2020 19:35:49)\r\nSDK version:3.0.4(9532ceb)\r\ncompile time:Jul  3 2020 20:07:39\r\nBin version(Wroom 02):1.7.4\r\n\r\nOK\r\n"); break;
                        case "AT+RFPOWER=":
                            WriteAnswerCrLf("OK"); break;
                        case "AT+CIUPDATE":
                            WriteAnswer("\r\n+CIPUPDATE:1\r\n+CIPUPDATE:2\r\n+CIPUPDATE:3\r\n+CIPUPDATE:4\r\n\r\nOK\r\n"); break;
                        case "AT+CIPMUX=": { int v = GetValue(command.Length); if (v != -1) { CIPMUX = v; WriteAnswerCrLf("OK"); } else WriteAnswerCrLf("ERROR"); break; }
                        case "AT+CIPMUX?": WriteAnswer("\r\n+CIPMUX:" + CIPMUX + "\r\n\r\nOK\r\n"); break;
                        case "AT+CWMODE=": { int v = GetValue(command.Length); if (v != -1) { CWMODE = v; WriteAnswerCrLf("OK"); } else WriteAnswerCrLf("ERROR"); break; }
                        case "AT+CWMODE?": WriteAnswer("\r\n+CWMODE:" + CWMODE + "\r\n\r\nOK\r\n"); break;
                        case "AT+CWAUTOCONN=":
                            { int v = GetValue(command.Length); if (v != -1) { CWAUTOCONN = v; Properties.Settings.Default.ESP_CWAUTOCONN = (v != 0); WriteAnswerCrLf("OK"); } else WriteAnswerCrLf("ERROR"); break; }
                        case "AT+CWAUTOCONN?": WriteAnswer("\r\n+CWAUTOCONN:" + CWAUTOCONN + "\r\n\r\nOK\r\n"); break;
                        case "AT+CWHOSTNAME=":
                            {
                                string name = AT_Command_buffer.Substring(command.Length);
                                // The hostname changes only when the value has two quotes;
                                // otherwise the old name stays but OK is still returned.
                                int a1 = name.IndexOf('"'); int a2 = a1 == -1 ? -1 : name.IndexOf('"', a1 + 1);
                                if (a1 != -1 && a2 != -1) CWHOSTNAME = name.Substring(a1 + 1, a2 - a1 - 1);
                                WriteAnswerCrLf("OK"); break;
                            }
                        case "AT+CWHOSTNAME?": WriteAnswer("\r\n+CWHOSTNAME:" + CWHOSTNAME + "\r\n\r\nOK\r\n"); break;
                        case "AT+UART_CUR=": { int v = GetValue(command.Length); if (v != -1) { UART_CUR = v; WriteAnswerCrLf("OK"); } else WriteAnswerCrLf("ERROR"); break; }
                        case "AT+UART_DEF=": { int v = GetValue(command.Length); if (v != -1) { UART_DEF = v; WriteAnswerCrLf("OK"); } else WriteAnswerCrLf("ERROR"); break; }
                        case "AT+UART_DEF?": WriteAnswer("\r\n+UART_DEF:" + UART_DEF + ",8,1,0,0\r\n\r\nOK\r\n"); break;
                        case "AT+CIPSNTPCFG=":
                            { var f = AT_Command_buffer.Substring(command.Length).Split(','); if (f.Length >= 2) { if (int.TryParse(f[0], out int e)) SNTPCFG_Enabled = e != 0; if (int.TryParse(f[1], out int g)) SNTP_GMT = g; } WriteAnswerCrLf("OK"); break; }
                        case "AT+CIPSNTPCFG?": WriteAnswer("+CIPSNTPCFG:" + (SNTPCFG_Enabled ? 1 : 0) + "," + SNTP_GMT + ",\"tik.cesnet.cz\",\"time.nist.gov\",\"cz.pool.ntp.org\"\r\n\r\nOK\r\n"); break;
                        case "AT+CWLAPOPT=": WriteAnswerCrLf("OK"); break;
                        case "AT+CWJAP?":
                            if (AP.Connected) WriteAnswer("\r\n+CWJAP:" + AP.SSID + "\r\nOK\r\n"); else WriteAnswerCrLf("OK");
                            break;
                        case "AT+CWJAP_CUR?":
                        case "AT+CWJAP_DEF?":
                            if (AP.Connected) WriteAnswer("\r\n+CWJAP:\"" + AP.SSID + "\",\"" + AP.MAC + "\"," + AP.CHAN + "," + AP.RSSI + "\r\n\r\nOK\r\n");
                            else WriteAnswer("\r\nNo AP\r\n\r\nOK\r\n");
                            break;
                        case "AT+CWJAP_CUR=":
                        case "AT+CWJAP_DEF=":
                            {
                                bool setDefault = command == "AT+CWJAP_DEF=";
                                // SSID je v prvních uvozovkách, heslo se nekontroluje
                                string param = AT_Command_buffer.Substring(command.Length);
                                string ssid = "";
                                int q1 = param.IndexOf('"');
                                int q2 = q1 == -1 ? -1 : param.IndexOf('"', q1 + 1);
                                if (q1 != -1 && q2 != -1) ssid = param.Substring(q1 + 1, q2 - q1 - 1);
                                // Joining succeeds only when the SSID matches the emulated AP. The
                                // password is never compared. A mismatch answers +CWJAP:3 and
                                // FAIL.
                                if (ssid == AP.SSID)
                                {
                                    AP.Connected = true;
                                    // Only the _DEF form stores the connected flag. Reset reads it
                                    // back to auto-connect when CWAUTOCONN is on.
                                    if (setDefault) LordeNo.Properties.Settings.Default.ESP_LastAP_Connected = true;
                                    WriteAnswer("\r\nWIFI CONNECTED\r\n\r\nWIFI GOT IP\r\n\r\nOK\r\n");
                                }
                                else WriteAnswer("\r\n+CWJAP:3\r\n\r\nFAIL\r\n");
                                break;
                            }
                        case "AT+CWQAP":
                            AP.Connected = false; WriteAnswerCrLf("OK"); break;
                        case "AT+CIFSR":
                            // The station IP is reported only while joined; otherwise it is
                            // 0.0.0.0.
                            if (AP.Connected) WriteAnswer("\r\n+CIFSR:STAIP,\"" + STA_IP + "\"\r\n+CIFSR:STAMAC,\"" + STA_MAC + "\"\r\n\r\nOK\r\n");
                            else WriteAnswer("\r\n+CIFSR:STAIP,\"0.0.0.0\"\r\n+CIFSR:STAMAC,\"" + STA_MAC + "\"\r\n\r\nOK\r\n");
                            break;
                        case "AT+CWLAP":
                            WriteAnswer("+CWLAP:(" + AP.ECN + ",\"" + AP.SSID + "\"," + AP.RSSI + ",\"" + AP.MAC + "\"," + AP.CHAN + ")\r\n\r\nOK\r\n"); break;
                        case "AT+CIPSTATUS":
                            {
                                // STATUS: 2 = má IP adresu = aktivní WiFi, 3 = TCP klient platný, 5 = WiFi nejsme připojení
                                string st = (Chan[0].Connected || Chan[1].Connected) ? "3" : (AP.Connected ? "2" : "5");
                                string resp = "\r\nSTATUS:" + st + "\r\n";
                                for (int i = 0; i < 2; i++)
                                    if (Chan[i].Connected)
                                        resp += "+CIPSTATUS:" + i + ",\"TCP\",\"" + Chan[i].RemoteIP + "\"," + Chan[i].RemotePort + ",0,0\r\n";
                                resp += "\r\nOK\r\n";
                                WriteAnswer(resp);
                                break;
                            }
                        case "AT+CIPSTART=":
                            {
                                string rest = AT_Command_buffer.Substring(command.Length);
                                int ch = -1; string host = null; int port = -1;
                                try
                                {
                                    // Expected form is ch,"type","host",port, for example
                                    // 0,"TCP","example.org",80, which gives ch 0, host example.org
                                    // and port 80. The type text between the first quotes is
                                    // skipped unchecked. A missing comma or quote makes Substring
                                    // or Parse throw, and the catch turns that into ERROR.
                                    int p0 = rest.IndexOf(',');
                                    ch = int.Parse(rest.Substring(0, p0));
                                    string q = rest.Substring(p0 + 1);          // "TCP","host",port
                                    int q1 = q.IndexOf('"'), q2 = q.IndexOf('"', q1 + 1);
                                    string s3 = q.Substring(q2 + 1);           // ,"host",port
                                    int a1 = s3.IndexOf('"'), a2 = s3.IndexOf('"', a1 + 1);
                                    host = s3.Substring(a1 + 1, a2 - a1 - 1);
                                    port = int.Parse(s3.Substring(a2 + 1).TrimStart(','));
                                }
                                catch (Exception ex) { ch = -1; DebugLog("CIPSTART parse exception: " + ex.Message); }

                                if (ch < 0 || ch > 1 || host == null || port <= 0)
                                { DebugLog("CIPSTART parse failed, rest=" + rest); WriteAnswerCrLf("ERROR"); break; }

                                // Any previous connection on this channel, and its unread passive
                                // data, is dropped before the new connect.
                                CloseChannel(ch);
                                // připojení běží v samostatném vlákně, aby AT odpověď neblokovala emulaci
                                int connCh = ch; string connHost = host; int connPort = port;
                                // No reply is written here. The CONNECT/OK or ERROR answer comes
                                // later from ConnectChannel on its own thread.
                                new Thread(() => ConnectChannel(connCh, connHost, connPort)) { IsBackground = true }.Start();
                                break;
                            }
                        case "AT+CIPSEND=":
                            {
                                // AT+CIPSEND=ch,len - potom se čeká "len" bajtů dat
                                int ch = GetValue(command.Length);
                                // Parameters are "ch,len"; for example "AT+CIPSEND=1,5" gives ch 1
                                // and len 5, after which the next 5 input bytes are sent on
                                // channel 1. The channel must already be connected.
                                int sepIdx = AT_Command_buffer.IndexOf(',', command.Length);
                                int len = sepIdx == -1 ? -1 : GetValue(sepIdx + 1);
                                if (ch < 0 || ch > 1 || len <= 0 || !Chan[ch].Connected)
                                { WriteAnswerCrLf("ERROR"); break; }
                                PendingRawSend = true;
                                RawSendChannel = ch;
                                RawSendRemaining = len;
                                RawSendBuffer = new System.Collections.Generic.List<byte>(len);
                                // The prompt ends in '>' and a space with no line end, and raw
                                // payload bytes are expected next.
                                WriteAnswer("\r\nOK\r\n> ");   // prompt přijde jako bajty '>, space' bez dalšího CRLF
                                break;
                            }
                        case "AT+CIPCLOSE=":
                            {
                                int ch = GetValue(command.Length);
                                if (ch < 0 || ch > 1)
                                { WriteAnswerCrLf("ERROR"); break; }
                                CloseChannel(ch);
                                WriteAnswer("\r\n" + ch + ",CLOSED\r\n\r\nOK\r\n");
                                break;
                            }
                        case "AT+CIPRECVMODE=":
                            {
                                int m = GetValue(command.Length);
                                if (m != -1) { CIPRECVMODE_Passive = (m != 0); WriteAnswerCrLf("OK"); } else WriteAnswerCrLf("ERROR");
                                break;
                            }
                        case "AT+CIPRECVLEN?":
                            {
                                int l0, l1;
                                lock (Chan[0].BufLock) l0 = Chan[0].PassiveBuffer.Count;
                                lock (Chan[1].BufLock) l1 = Chan[1].PassiveBuffer.Count;
                                // Only channels 0 and 1 exist, so the three further fields are
                                // always 0.
                                WriteAnswer("\r\n+CIPRECVLEN:" + l0 + "," + l1 + ",0,0,0\r\n\r\nOK\r\n");
                                break;
                            }
                        case "AT+CIPRECVDATA=":
                            {
                                // data se posílají binárně tak jak jsou, proto WriteAnswerBytes
                                int ch = GetValue(command.Length);
                                int sepIdx = AT_Command_buffer.IndexOf(',', command.Length);
                                int want = sepIdx == -1 ? -1 : GetValue(sepIdx + 1);
                                if (ch < 0 || ch > 1 || want <= 0) { WriteAnswerCrLf("ERROR"); break; }
                                TcpChannel tc = Chan[ch];
                                byte[] data;
                                lock (tc.BufLock)
                                {
                                    // Returns at most the requested count. Asking for 100 with 30
                                    // buffered returns 30, and an empty buffer gives a bare OK
                                    // with no +CIPRECVDATA header.
                                    int n = Math.Min(want, tc.PassiveBuffer.Count);
                                    data = new byte[n];
                                    for (int i = 0; i < n; i++) data[i] = tc.PassiveBuffer.Dequeue();
                                }
                                if (data.Length == 0)
                                { WriteAnswerCrLf("OK"); break; }   // prázdný záznam
                                WriteAnswer("\r\n+CIPRECVDATA," + data.Length + ":");
                                WriteAnswerBytes(data);
                                WriteAnswer("\r\n\r\nOK\r\n");
                                break;
                            }
                        case "AT+CIPSNTPTIME?":
                            {
                                // aktuální čas posunutý o SNTP_GMT hodin ve formátu "Thu Jan 01 00:02:06 1970"
                                DateTime u = DateTime.UtcNow.AddHours(SNTP_GMT);
                                string d0 = u.ToString("ddd", CultureInfo.InvariantCulture), d1 = u.ToString("MMM", CultureInfo.InvariantCulture);
                                // The day of month is padded to two digits to give the fixed
                                // layout "Thu Jan 01 00:02:06 1970".
                                string tst = d0 + " " + d1 + " " + u.Day.ToString("D2") + " " + u.ToString("HH:mm:ss") + " " + u.Year;
                                WriteAnswer("\r\n+CIPSNTPTIME:" + tst + "\r\n\r\nOK\r\n");
                                break;
                            }
                        // Unknown commands, and known ones in a form not listed, such as AT+CIPMUX
                        // without '=', answer ERROR.
                        default: WriteAnswerCrLf("ERROR"); break;
                    }
                    AT_Command_buffer = "";
                }
            }
        }
        private static void DebugLog(string line)
        {
            try
            {
                // The lock serialises writers from the emulator thread and the channel threads.
                // Any file error is swallowed so logging never stops command handling.
                lock (LogLock)
                    File.AppendAllText("esp8266_debug.log",
                        DateTime.Now.ToString("HH:mm:ss.fff") + " " +
                        line.Replace("\r", "\\r").Replace("\n", "\\n") + Environment.NewLine);
            }
            catch { }
        }
        /// <summary>
        /// Pošle do SW (modulu esp) text - write do RBuff
        /// </summary>
        /// <param name="Text"></param>
        static void WriteAnswer(string Text)
        {
            DebugLog("RSP: " + Text);
            // Each char is cast to a byte, so replies must be single-byte text.
            foreach (char c in Text) WriteAnswerByte((byte)c);
        }
        static void WriteAnswerCrLf(string Text)
        {
            // Unlike WriteAnswer, this path writes nothing to the debug log.
            Text = "\r\n" + Text + "\r\n";
            foreach (char c in Text) WriteAnswerByte((byte)c);
        }
        /// <summary>
        /// Zapíše jeden bajt do přijímacího bufferu modulu esp
        /// </summary>
        /// <param name="Value"></param>
        static void WriteAnswerByte(byte Value)
        {
            lock (RBuffLock)
            {
                // Bytes go straight into RBuff only while nothing is queued; once PendingOutput
                // holds anything, every later byte queues behind it so the reply order is kept.
                // The ring keeps one slot free, so RBuff holds at most 2047 bytes.
                if (PendingOutput.Count == 0 && ((RBuff_ReadEnd + 1) & 2047) != RBuff_ReadPosition)
                {
                    RBuff[RBuff_ReadEnd++] = Value;
                    RBuff_ReadEnd &= 2047;
                }
                else
                {
                    PendingOutput.Enqueue(Value);
                }
            }
        }
        static void WriteAnswerBytes(byte[] data)
        {
            foreach (byte b in data) WriteAnswerByte(b);
        }
        /// <summary>
        /// Pošle hlavičku +IPD, za kterou následuje právě 'data.Length' bajtů dat bez ukončovacího '\r\n'
        /// </summary>
        /// <param name="ch"></param>
        /// <param name="data"></param>
        static void PushIPD(int ch, byte[] data)
        {
            // The +IPD header is followed by exactly data.Length raw bytes with no closing CR LF.
            WriteAnswer("\r\n+IPD," + ch + "," + data.Length + ":");
            WriteAnswerBytes(data);
        }
        /// <summary>
        /// Čte data z TCP spojení a přeposílá je do přijímacího bufferu ESP (+IPD)
        /// </summary>
        /// <param name="ch"></param>
        static void ChannelReaderLoop(int ch)
        {
            TcpChannel tc = Chan[ch];
            byte[] buf = new byte[4096];
            try
            {
                while (tc.Connected && tc.Stream != null)
                {
                    // The first Read blocks until data arrives. A return of 0 means the remote
                    // side closed, which ends the loop.
                    int n = tc.Stream.Read(buf, 0, buf.Length);   // blokující čtení
                    if (n <= 0) break;
                    // dočteme vše, co je na soketu k dispozici, aby se data neposílala v mnoha malých +IPD
                    var ms = new System.IO.MemoryStream();
                    ms.Write(buf, 0, n);
                    while (tc.Connected && tc.Client != null)
                    {
                        int av = 0; try { av = tc.Client.Available; } catch { break; }
                        if (av > 0)
                        {
                            int m = tc.Stream.Read(buf, 0, Math.Min(buf.Length, av));
                            if (m <= 0) break;
                            ms.Write(buf, 0, m);
                        }
                        else
                        {
                            // One 20 ms pause lets closely following segments join the same +IPD.
                            // Two segments 10 ms apart arrive as one notice.
                            Thread.Sleep(20);   // krátce počkej, zda nedorazí další data
                            try { av = tc.Client.Available; } catch { break; }
                            if (av == 0) break;
                        }
                    }
                    byte[] payload = ms.ToArray();
                    DebugLog("RECV ch=" + ch + " bytes=" + payload.Length + " passive=" + CIPRECVMODE_Passive);

                    // The mode is read per received block, so switching CIPRECVMODE affects only
                    // data arriving afterwards.
                    if (CIPRECVMODE_Passive)
                    {
                        // V pasivním režimu se data ukládají do bufferu a aplikace si je vyzvedne přes AT+CIPRECVDATA
                        lock (tc.BufLock)
                        {
                            foreach (byte b in payload) tc.PassiveBuffer.Enqueue(b);
                        }
                        // jen oznámení o počtu přijatých bajtů, bez dat
                        WriteAnswer("\r\n+IPD," + ch + "," + payload.Length + ".\r\n");
                    }
                    else
                    {
                        PushIPD(ch, payload);
                    }
                }
            }
            catch(Exception ex) { DebugLog("RECV ch=" + ch + " exception: " + ex.Message); }
            // spojení ukončila vzdálená strana - ohlas CLOSED (jen pokud ho nezavřel AT+CIPCLOSE)
            if (tc.Connected)
            {
                tc.Connected = false;
                DebugLog("CLOSED ch=" + ch);
                WriteAnswer("\r\n" + ch + ",CLOSED\r\n");
            }
        }
        static void ConnectChannel(int ch, string host, int port)
        {
            DebugLog("CONNECT start ch=" + ch + " host=" + host + " port=" + port);
            bool ok = false;
            string ip0 = "0.0.0.0";
            TcpClient cli = new TcpClient();
            try
            {
                // vlastní timeout 8 s
                ok = cli.ConnectAsync(host, port).Wait(8000) && cli.Connected;
                if (ok) ip0 = ((System.Net.IPEndPoint)cli.Client.RemoteEndPoint).Address.ToString();
            }
            catch (Exception ex) { ok = false; DebugLog("CONNECT exception: " + ex.Message); }
            DebugLog("CONNECT result ch=" + ch + " ok=" + ok + " ip=" + ip0);
            if (ok)
            {
                TcpChannel tc = Chan[ch];
                // Client and Stream are set before Connected becomes true, because CIPSEND and the
                // reader loop check Connected and then use Stream.
                tc.Client = cli;
                tc.Stream = cli.GetStream();
                tc.RemoteIP = ip0;
                tc.RemotePort = port;
                tc.Connected = true;
                // The reader starts before the CONNECT answer is written.
                tc.ReaderThread = new Thread(() => ChannelReaderLoop(ch)); tc.ReaderThread.IsBackground = true;
                tc.ReaderThread.Start();
                WriteAnswer("\r\n" + ch + ",CONNECT\r\n\r\nOK\r\n");
            }
            else
            {
                try { cli.Close(); } catch { }
                WriteAnswer("\r\nERROR\r\n");
            }
        }
        static void CloseChannel(int ch)
        {
            TcpChannel tc = Chan[ch];
            // Connected is cleared before the stream closes so the reader loop, woken by the
            // close, does not report CLOSED again.
            tc.Connected = false;
            try { tc.Stream?.Close(); } catch { }
            try { tc.Client?.Close(); } catch { }
            tc.Stream = null; tc.Client = null;
            lock (tc.BufLock) tc.PassiveBuffer.Clear();
        }
        /// <summary>
        /// Dokončí AT+CIPSEND odesíláním userdata do TCP spojení
        /// </summary>
        static void FinishRawSend()
        {
            TcpChannel tc = Chan[RawSendChannel];
            bool ok = false;
            try
            {
                if (tc.Connected && tc.Stream != null)
                {
                    // The write runs on the caller's thread and blocks until the stream accepts
                    // the data.
                    tc.Stream.Write(RawSendBuffer.ToArray(), 0, RawSendBuffer.Count);
                    ok = true;
                }
            }
            catch { ok = false; }
            // The send state is cleared whether or not the write succeeded, so the next input byte
            // is parsed as an AT command again.
            PendingRawSend = false;
            RawSendBuffer = null;
            RawSendChannel = -1;
            WriteAnswer(ok ? "\r\nSEND OK\r\n" : "\r\nSEND FAIL\r\n");
        }
        /// <summary>
        /// Vrací dekodovanou celočíselnou hodnotu od zadané pozice ( v AT_Command_buffer)
        /// </summary>
        /// <param name="Pos">Pozice v AT_Command_buffer odkud se má začít kopírovat</param>
        /// <returns></returns>
        static int GetValue(int Pos)
        {
            // Reads from Pos up to the next comma or the end of the line. In "AT+CIPSEND=1,5", Pos
            // 11 gives 1 and Pos 13 gives 5. A position past the end or text that is not an
            // integer returns -1, so a literal -1 parameter is treated as an error too.
            if (Pos >= AT_Command_buffer.Length) return -1;
            int pos = AT_Command_buffer.IndexOf(",", Pos);
            if (pos == -1) pos = AT_Command_buffer.Length;
            if (int.TryParse(AT_Command_buffer.Substring(Pos, (pos - Pos)), out pos)) return pos;
            else return -1;
        }
        /// <summary>
        /// Vyhledá zda se jako příkaz v AT_Command_buffer vyskytuje příkaz od začátku Command.
        /// Pokud ano, tak vrací true a nastavuje PosOfData na pozici za příkazem.
        /// </summary>
        /// <param name="Command"></param>
        /// <returns></returns>
        static bool IsCommand(string Command)
        {
            if (Command.Length <= AT_Command_buffer.Length)
            {
                if (AT_Command_buffer.Left(Command.Length) == Command)
                {
                    PosOfData = Command.Length;
                    return true;
                }
                else
                {
                    PosOfData = -1;
                    return false;
                }
            }
            else
            {
                PosOfData = -1;
                return false;
            } 
        }
        /// <summary>
        /// Inicializuje ESP jako po zapnutí - vyprázdní buffery, zavře spojení a načte uložené nastavení automatického připojení
        /// </summary>
        public static void Reset()
        {
            AT_Command_buffer = "";
            RBuff_ReadPosition = 0;
            RBuff_ReadEnd = 0;
            PendingOutput.Clear();
            // Both TCP channels are closed and any CIPSEND in progress is abandoned, so no old
            // connection or payload survives a reset.
            CloseChannel(0); CloseChannel(1);
            PendingRawSend = false; RawSendBuffer = null;
            AP = new AP_def();
            CWAUTOCONN = (Properties.Settings.Default.ESP_CWAUTOCONN ? 1 : 0);
            // The extra CR LF inside the text makes the output "\r\n\r\nOK\r\n\r\n".
            WriteAnswerCrLf("\r\nOK\r\n");
            // je-li zapnuto automatické připojení a minule bylo připojeno k AP, připoj se hned
            if (CWAUTOCONN != 0 && Properties.Settings.Default.ESP_LastAP_Connected)
            {
                AP.Connected = true;
                WriteAnswer("\r\nWIFI CONNECTED\r\n\r\nWIFI GOT IP\r\n\r\n");
            }
        }
    }
}
