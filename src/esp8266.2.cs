/*
 * Emulates an AT-command Wi-Fi module as a pair of byte ports. The host feeds command characters
 * one at a time into Write_TX, and each complete CRLF-terminated line is parsed and answered.
 * Replies are queued in a 2048-byte ring buffer, RBuff, which the host drains with Read_RX and
 * polls through Read_TX. Reset must run before any access-point command, because it is the only
 * place AP is created.
 */
using LnxLib7;
using System;

namespace LordeNo
{
    class esp8266
    {
        public static bool Enable = false;
        private static int Status = 0;
        /// <summary>
        /// Ring buffer indices wrap with &amp; 0x7FF. One slot always stays empty, so at most 2047
        /// reply bytes can be queued at once.
        /// </summary>
        private static byte[] RBuff = new byte[2048];
        private static int RBuff_ReadPosition = 0;
        private static int RBuff_ReadEnd = 0;
        private static byte[] WriteBuffer;
		private static string AT_Command_buffer = "";
		private static bool AT_Command = true;
		private static bool ATE1 = false;
		private static int CIPMUX=0,CWMODE=1;
		/// <summary>
		/// Set by IsCommand to the index just past a matched command prefix, or -1 when there is no
		/// match.
		/// </summary>
		private static int PosOfData = -1;
        /// <summary>
        /// Walks up to 30 queued bytes from the read position without consuming them, mapping CR to
        /// '&lt;' and LF to '&gt;'.
        /// </summary>
        public static void ShowBuffer()
        {
            int temp = RBuff_ReadPosition;
            for (int i = 0; i < 30; i++)
            {
                if (temp == RBuff_ReadEnd)
                {
                    break;
                }
                char c = (char)RBuff[temp];
                temp++;
                temp &= 0x7FF;
                if (c == '\r') c = '<';
				if (c == '\n') c = '>';
            }
        }
        /// <summary>
        /// Consumes one reply byte and returns 0 when the ring is empty, so a real 0 byte cannot be
        /// told apart from "no data" here.
        /// </summary>
        public static byte Read_RX()
        {
            byte w;
            if (RBuff_ReadPosition != RBuff_ReadEnd)
            {
				int T4 = RBuff_ReadPosition;
				RBuff_ReadPosition++; RBuff_ReadPosition &= 0x7FF;
				w = RBuff[T4];
			}
            else
            {
				w = 0;
			}
			return w;
		}
		public static void BufferErase()
		{
			RBuff_ReadPosition = RBuff_ReadEnd = 0;
		}
        public static void Write_RX(int Value)
        {
        }
        public static byte Read_TX()
        {
			// Clears bits 0 and 2 before recomputing them, so any other bits keep their value.
			Status &= 0b11111010;
            int temp = RBuff_ReadEnd + 1;
            temp &= 0x7FF;
            // Bit 2 means the ring is full, which is when advancing the write end would land on
            // the read position.
            Status |= (RBuff_ReadPosition == temp) ? (byte)4 : (byte)0;
            // Bit 0 means at least one reply byte is waiting.
            Status |= RBuff_ReadPosition != RBuff_ReadEnd ? (byte)1 : (byte)0;
            return (byte)Status;
        }
        public static void Write_TX(int Value)
        {
			if(AT_Command==true)
            {
				AT_Command_buffer += Convert.ToChar(Value);
                if ((AT_Command_buffer.Length>1) && (AT_Command_buffer.Right(2)=="\r\n"))
                {
                    // With echo on, the raw line, CRLF included, is sent back before the reply.
                    if (ATE1) WriteAnswerCrLf(AT_Command_buffer);
                    AT_Command_buffer= AT_Command_buffer.Left(AT_Command_buffer.Length-2);
					// The key is the text up to and including the first '=', or else the first
					// '?', or the whole line. For example, "AT+CWMODE=3" gives the key
					// "AT+CWMODE=", and GetValue then reads "3" from index 10.
					int i = AT_Command_buffer.IndexOf("=");
					if (i == -1) i = AT_Command_buffer.IndexOf("?");
					if (i == -1) i = AT_Command_buffer.Length;
                    string find = AT_Command_buffer.Left(i + 1);
                    switch (find)
                    {
                        case "AT+RFPOWER=":
						    WriteAnswerCrLf("OK");
                            break;
						case "AT+CIPMUX=":
                            int r = GetValue(find.Length);
                            if (r==-1)
                            {
								WriteAnswerCrLf("ERROR");
                                break;
                            }
                            CIPMUX = r;
							WriteAnswerCrLf("OK");
                            break;
                        case "AT+CIPMUX?":
							WriteAnswerCrLf("\r\n+CIPMUX:"+CIPMUX.ToString()+"\r\nOK");
							break;
                        case "AT+CWMODE=":
							r = GetValue(find.Length);
							if (r == -1)
							{
								WriteAnswerCrLf("ERROR");
								break;
							}
							CWMODE = r;
							WriteAnswerCrLf("OK");
							break;
                        case "AT+CWLAP":
							WriteAnswer("\r\n+CWLAP:("+AP.ECN.ToString()+",\""+AP.SSID+"\","+AP.RSSI.ToString()+",\""+AP.MAC+"\","+AP.CHAN.ToString()+")\r\nOK\r\n");
							break;
						case "AT+CWQAP":
                            AP.Connected = false;
							WriteAnswerCrLf("OK");
							break;
                        case "AT+CWJAP?":
							if(AP.Connected == true) WriteAnswer("\r\n+CWJAP:" + AP.SSID + "\r\nOK\r\n"); else WriteAnswerCrLf("OK");
							break;
						case "AT+CWAUTOCONN=":
							// The parsed value is not stored, and OK is answered even when parsing
							// fails.
							r = GetValue(find.Length);
							WriteAnswerCrLf("OK");
							break;
						case "AT":
							WriteAnswerCrLf("OK");
							break;
						case "ATE0":
							ATE1 = false;
                            WriteAnswerCrLf("OK");
							break;
						case "ATE1":
							ATE1 = true;
                            // Echoes the command itself as well as OK.
                            WriteAnswerCrLf(AT_Command_buffer);
							WriteAnswerCrLf("OK");
							break;
						default:
							WriteAnswerCrLf("ERROR");
							break;
                    }
					AT_Command_buffer = "";
				}

			}
		}
        private static void WriteAnswer(string Text)
        {
            string temp= Text;
            for (int i=0;i<temp.Length;i++)
            {
                WriteAnswerByte((byte)temp[i]);
            }
        }
        private static void WriteAnswerCrLf(string Text)
        {
            // Every reply sent through this method is wrapped in a leading and a trailing CRLF.
            Text = "\r\n" + Text + "\r\n";
			string temp = Text;
			for (int i = 0; i < temp.Length; i++)
			{
				// The cast keeps only the low 8 bits of each character.
				WriteAnswerByte((byte)temp[i]);
			}
		}
        private static void WriteAnswerByte(byte Value)
        {
            int temp = RBuff_ReadEnd + 1;
            temp &= 0x7FF;
            if (temp != RBuff_ReadPosition)
            {
                // Bytes are silently dropped once the ring is full.
                RBuff[RBuff_ReadEnd++] = Value;
                RBuff_ReadEnd &= 0x7FF;
            }
		}
        /// <summary>
        /// Parses the integer from Pos up to the next comma or the end of the line. For example,
        /// "AT+CIPMUX=1,5" with Pos 10 gives 1. It returns -1 for an empty or non-numeric field, so
        /// a literal -1 reads the same as a failure.
        /// </summary>
        private static int GetValue(int Pos)
        {
			if (Pos >= AT_Command_buffer.Length)
			{
				return -1;
			}
            int E = AT_Command_buffer.IndexOf(",",Pos);
            if (E == -1) E = AT_Command_buffer.Length;
            int o;
            if (int.TryParse(AT_Command_buffer.Substring(Pos,E-Pos),out o))
            {
                return o;
            }
            return -1;
		}
        private static bool IsCommand(string Command)
        {
			if (Command.Length > AT_Command_buffer.Length) { 
                PosOfData = -1;
                return false; 
            }
            string tempstr = AT_Command_buffer.Left(Command.Length);
            if (tempstr==Command)
            {
                PosOfData=Command.Length;
                return true;
			}
			PosOfData = -1;
			return false;

		}
		class AccessPoint
		{
			public int ECN, RSSI, CHAN;
			public string SSID, MAC;
            public bool Connected = false;
		}
        public static void Reset()
        {
			AT_Command_buffer = "";
            RBuff_ReadPosition = 0;
            RBuff_ReadEnd = 0;
            // A fresh AccessPoint has zero numbers, null strings and Connected set to false. The
            // echo setting, CIPMUX and CWMODE are not reset.
            AP = new AccessPoint();
            WriteAnswerCrLf("\r\nOK\r\n");
        }
        static AccessPoint AP; 
    }
}
