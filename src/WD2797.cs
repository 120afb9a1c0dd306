/*
 * Emulates the floppy controller's registers through four ports, answering only while drive 1 is
 * selected. Writes latch the track, sector and command registers, and reads of port 0 return the
 * status byte. A written command is not run at once: Sync, called with elapsed tacts, steps a
 * state machine that executes it and then raises DRQ, with 100-tact pauses between steps. Reading
 * status clears DRQ, which is what lets that sequence advance.
 */
namespace LordeNo
{
	class WD2797
	{
		/// <summary>
		/// Force-interrupt flags, copied from the low four bits of a 0xD0 command.
		/// </summary>
		static bool i0 = false;
		static bool i1 = false;
		static bool i2 = false;
		static bool i3 = false;
		static int DriveSelect = 0;
		static int MotorRunning = 0;
		static bool NMI_enable = false;
		static byte Reg_Status = 0;
		static byte Reg_Stopa = 0;
		static byte Reg_Sektor = 0;
		static byte Reg_Data = 0;
		static byte Reg_Command = 0;
		/// <summary>
		/// Sync state: 0 idle, 1 command pending, 2 to 4 successive data requests.
		/// </summary>
		static int Stav = 0;
		/// <summary>
		/// Tacts left before Sync takes its next step; -1 means no wait.
		/// </summary>
		static int WaitTacts = -1;

		const int DefaultWait = 100;

		const int WriteToPort = 1;
		const int DvakratDRQ = 2;
		const int DRQ = 2;

		public static byte Read(int port)
		{
			if (DriveSelect != 1)
				return 0;
			if (port == 0)
			{
				// The track 0 bit is refreshed from the track register on every status read.
				if (Reg_Stopa == 0) Track0(true);
				else Track0(false);
				byte ret = Reg_Status;
				// DRQ is cleared only after the byte is captured, so the caller still sees it
				// once; the clear lets states 3 and 4 advance.
				ClearDRQ();
				return ret;
			}
			return 0;
		}

		public static void Write(int port, byte value)
		{
			if (DriveSelect != 1)
				return;
			switch (port)
			{
				case 0:
					// command
					WD_Log_command(value);
					Reg_Command = value;

					// Only queues the command; Sync runs it on its next step.
					Stav = WriteToPort;
					break;
				case 1:
					Reg_Stopa = value;
					break;
				case 2:
					Reg_Sektor = value;
					break;
				case 3:
					break;
				default:
					break;
			}
		}

		static void WD_Log_command(int value)
		{
		}

		public static void Reset()
		{
			i0 = false;
			i1 = false;
			i2 = false;
			i3 = false;
			DriveSelect = 0;
			MotorRunning = 0;
			NMI_enable = false;
			Reg_Status = 0;
			Reg_Stopa = 0;
			Reg_Sektor = 0;
			Reg_Data = 0;
			Reg_Command = 0;
		}

		static void Busy(bool State)
		{
			if (State) Reg_Status |= 0x01;
			else Reg_Status &= 0xFE;
		}

		static void Track0(bool State)
		{
			if (State) Reg_Status |= 0x04;
			else Reg_Status &= 0xFB;
		}

		static void SetDRQ()
		{
			// set drq
			Reg_Status |= 0x02;

			if (NMI_enable)
				Z80.Nmi();
		}

		static void ClearDRQ()
		{
			Reg_Status &= 0xFD;
		}

		static void WD_Command(int value)
		{
			int command_reg = value & 0xF0;
			switch (command_reg)
			{
				case 0x00:
					// Restore
					Reg_Stopa = 0;
					Busy(false);
					Stav = 0;
					break;
				case 0xD0:
					// Force interrupt
					i0 = false;
					if ((value & 0x01) != 0) i0 = true;
					i1 = false;
					if ((value & 0x02) != 0) i1 = true;
					i2 = false;
					if ((value & 0x04) != 0) i2 = true;
					i3 = false;
					if ((value & 0x08) != 0) i3 = true;
					Busy(false);
					Stav = 2;
					break;
				case 0x10:
					// Seek
					Busy(false);
					Stav = 0;
					break;
				default:
					break;
			}
		}

		public static void Sync(int Tacts)
		{
			if (WaitTacts > 0)
			{
				// Example: WaitTacts 100 with Sync(30) gives 70, 40, 10 and then -20; the state
				// step runs on the following call.
				WaitTacts -= Tacts;
				return;
			}
			switch (Stav)
			{
				case 0: // Ke cteni a zapisu nedochazi
					break;
				case 1: // novy prikaz
					WD_Command(Reg_Command);
					break;
				case 2: // DRQ
					SetDRQ();
					WaitTacts = DefaultWait;
					Stav++;
					break;
				case 3: // data
					WaitTacts = DefaultWait;
					// Stays here, renewing the delay, until a status read has cleared DRQ.
					if ((Reg_Status & DRQ) == 0)
					{
						SetDRQ();
						Stav++;
					}
					break;
				case 4: // posledni data
					WaitTacts = DefaultWait;
					if ((Reg_Status & DRQ) == 0)
					{
						SetDRQ();
						Stav = 0; // konec prikazu
					}
					break;
				default:
					break;
			}
		}
	}
}
