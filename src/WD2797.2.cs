/*
 * Emulates a floppy disk controller's register interface using static state. Write stores track
 * and sector values, or latches a command byte and marks it pending. Read returns the status byte
 * with the track-zero bit refreshed. Control sets the drive, motor and NMI flags, and port access
 * does nothing unless drive 1 is selected. Sync is called with elapsed tacts and advances a state
 * machine: it decodes the pending command, and the 0xD0 command leads to up to three DRQ signals,
 * each raised after a wait.
 */
namespace LordeNo;

internal class WD2797
{
    const int DefaultWait = 100;
    const int WriteToPort = 0x01;
    const int DvakratDRQ = 0x02;
    const int DRQ = 0x02;

    static bool i0 = false;
    static bool i1 = false;
    static bool i2 = false;
    static bool i3 = false;

    static int DriveSelect = 0;
    static int MotorRunning = 0;

    static bool NMI_enable = false;

    static byte Reg_Status = 0x00;
    static byte Reg_Stopa = 0x00;
    static byte Reg_Sektor = 0x00;
    static byte Reg_Data = 0x00;
    static byte Reg_Command = 0x00;

    static int Stav = 0;
    /// <summary>
    /// A value of zero or below means no wait is pending. For example, 100 with 30 tacts per call
    /// counts down 70, 40, 10, -20, and only the next call handles the state.
    /// </summary>
    static int WaitTacts = -1;

    public static byte Read(int port)
    {
        if (DriveSelect != 1) return 0;

        if (port == 0)
        {
            if (Reg_Stopa == 0x00) Track0(true);
            else Track0(false);

            byte ret = Reg_Status;
            // Reading status clears DRQ, which is what lets states 3 and 4 in Sync raise the next
            // DRQ.
            ClearDRQ();

            return ret;
        }
        else
        {
            return 0x00;
        }
    }

    public static void Write(int port, byte value)
    {
        if (DriveSelect != 1) return;

        switch (port)
        {
            case 0x00:
                WD_Log_command(value);
                Reg_Command = value;
                // Sync decodes the command on its first step after any pending wait ends.
                Stav = WriteToPort;
                break;
            case 0x01:
                Reg_Stopa = value;
                break;
            case 0x02:
                Reg_Sektor = value;
                break;
            case 0x03:
            default:
                break;
        }
    }

    /// <summary>D80 control latch (port 0x89): bits 0-1 drive select (1 = first drive), bit 2 motor, bit 3 NMI on DRQ.</summary>
    public static void Control(byte value)
    {
        // Example: 0x0D gives drive 1, motor 1 and NMI enabled.
        DriveSelect = value & 3;
        MotorRunning = (value >> 2) & 1;
        NMI_enable = (value & 0x08) != 0;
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

        Reg_Status = 0x00;
        Reg_Stopa = 0x00;
        Reg_Sektor = 0x00;
        Reg_Data = 0x00;
        Reg_Command = 0x00;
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
        Reg_Status |= DRQ;

        // DRQ raises an NMI only if Control set bit 3.
        if (NMI_enable) Z80.Nmi();
    }

    static void ClearDRQ()
    {
        Reg_Status &= 0xFd;
    }

    static void WD_Command(int value)
    {
        // Only the high nibble chooses the command; the low nibble carries the 0xD0 command's four
        // flag bits.
        int type = value & 0xF0;

        switch (type)
        {
            case 0x00:
                Reg_Stopa = 0x00;
                Busy(false);
                Stav = 0x00;
                break;

            case 0xD0:
                if ((value & 0x01) == 0x00) i0 = false;
                else i0 = true;
                if ((value & 0x02) == 0x00) i1 = false;
                else i1 = true;
                if ((value & 0x04) == 0x00) i2 = false;
                else i2 = true;
                if ((value & 0x08) == 0x00) i3 = false;
                else i3 = true;

                Busy(false);
                // State 2 starts the DRQ sequence in Sync.
                Stav = 0x02;
                break;

            case 0x10:
                Busy(false);

                Stav = 0x00;
                break;
        }
    }

    public static void Sync(int Tacts)
    {
        if (WaitTacts > 0)
        {
            WaitTacts -= Tacts;
            return;
        }

        switch (Stav)
        {
            case 1:        ///cekani na prikaz
                WD_Command(Reg_Command);
                break;

            case 2:
                SetDRQ();
                WaitTacts = DefaultWait;
                Stav++;
                break;

            case 3:
                WaitTacts = DefaultWait;
                // Re-checks every DefaultWait tacts until a status read clears the previous DRQ.
                if ((Reg_Status & DRQ) == 0x00)
                {
                    SetDRQ();
                    Stav++;
                }

                break;

            case 4:
                WaitTacts = DefaultWait;
                if ((Reg_Status & DRQ) == 0x00)
                {
                    SetDRQ();
                    // After the third DRQ the machine returns to idle state 0.
                    Stav = 0x00;
                }
                break;
            default:
                break;
        }
    }
}
