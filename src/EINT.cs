/*
 * Emulates an interrupt controller that turns events (the ULA frame interrupt, two raster-line
 * compares, two countdown timers, PS/2 input and any type passed to Raise) into Z80 NMIs or
 * vectored IRQs. Raise maps an event type to a slot by searching registers 0..7 and sets that
 * slot's bit in Pending. Deliver, run from Step, sends slot 0 as an NMI and the lowest other
 * pending slot as an IRQ. Step is fed elapsed takts for the ULA edge and timers, LineStep is fed
 * raster positions, and FrameStart rearms the once-per-frame ULA interrupt.
 */
using System;
using System.Threading;

namespace LordeNo;

public static class EINT
{
    public const int T_NONE = 0;
    public const int T_ULA = 1;
    public const int T_LINE1 = 2;
    public const int T_LINE2 = 3;
    public const int T_TIMER1 = 4;
    public const int T_TIMER2 = 5;
    public const int T_PS2 = 6;
    public const int T_SPRITE = 7;
    public const int T_COPPER = 8;
    public const int T_MAX = 8;

    /// <summary>
    /// IRQ vector per slot index; slot 0 is the NMI and has no vector.
    /// </summary>
    public static readonly int[] SlotVector = { -1, 0xFF, 0xFD, 0xFB, 0xF9, 0xF7, 0xF5, 0xF3 };

    public static bool Enabled = false;
    public static bool WriteEnabled = true;
    public static int Base = 0x5F00;

    /// <summary>
    /// Bytes 0..7 assign an event type to slots 0..7; 0x41..0x46 hold the two line compares;
    /// 0x47..0x4E hold the two little-endian 32-bit timer periods.
    /// </summary>
    public static readonly byte[] Regs = new byte[128];

    public static int Pending = 0;   // Bit0: NMI, Bit1..7: IRQ-Slot 1..7
    public static readonly long[] RaisedCount = new long[T_MAX + 1];   // statistics
    public static readonly long[] DeliveredCount = new long[8];
    private static bool UlaIntDone = false;
    private static int LastTvLine = int.MinValue, LastModeLine = int.MinValue;

    // Timer: Perioden-Zähler auf Timer-Clock-Basis; TimerAcc sammelt pro-Takt-Beiträge ein
    // → kumuliert, unabhängig von der VBlank-Segmentierung
    private static double Timer1Remain = double.PositiveInfinity;
    private static double Timer2Remain = double.PositiveInfinity;
    /// <summary>
    /// Takts accumulated since the last TimerFlush. Remain values are in timer steps, but
    /// NextTimerEvent is in takts so Step can compare it with TimerAcc directly.
    /// </summary>
    private static double TimerAcc = 0.0;
    private static double NextTimerEvent = double.PositiveInfinity;
    private static int FrameTakts = 0x11100;
    /// <summary>
    /// Timer steps per takt at 50 frames per second: 114687500 / (69888 * 50) ≈ 32.82 at the
    /// default frame length.
    /// </summary>
    private static double StepsPerTakt = TimerClock / (0x11100 * 50.0);
    public const double TimerClock = 114687500.0;

    public static void Reset()
    {
        Enabled = false;
        WriteEnabled = true;
        Base = 0x5F00;
        Array.Clear(Regs, 0, Regs.Length);
        Pending = 0;
        Array.Clear(RaisedCount);
        Array.Clear(DeliveredCount);
        UlaIntDone = false;
        LastTvLine = LastModeLine = int.MinValue;
        TimersRestart();
        PS2Fifo.Clear();
    }

    // Bit0: Start, Bit7: Schreibsperre
    public static void SetMode(int Value)
    {
        bool TmStart = (Value & 0x01) != 0;
        WriteEnabled = (Value & 0x80) == 0;
        // On the off-to-on transition, stale requests are dropped and line trackers are reset so
        // the next LineStep compares afresh.
        if (TmStart && !Enabled)
        {
            Pending = 0;
            UlaIntDone = true;   // der laufende ULA-Int soll nicht sofort feuern
            LastTvLine = LastModeLine = int.MinValue;
            TimersRestart();
        }
        // Clearing bit 0 both disables the controller and discards anything still pending.
        if (!TmStart)
            Pending = 0;
        Enabled = TmStart;
    }

    public static void SetBase(int HighByte) => Base = (HighByte & 0xFF) << 8;

    public static void WriteReg(int Off, byte Value)
    {
        Regs[Off] = Value;
        if (Off is >= 0x47 and <= 0x4A)   // Timer 1 Value
        {
            // Flushing first charges the elapsed takts to the old countdown; the write then
            // reloads a full new period, so writing any of the four bytes restarts that timer.
            TimerFlush();
            Timer1Remain = PeriodOrInf(0x47);
            CalcNextTimerEvent();
        }
        else if (Off is >= 0x4B and <= 0x4E)   // Timer 2 Value
        {
            TimerFlush();
            Timer2Remain = PeriodOrInf(0x4B);
            CalcNextTimerEvent();
        }
    }

    private static int Get16(int Off) => Regs[Off] | Regs[Off + 1] << 8;
    private static uint Get32(int Off) => (uint)(Regs[Off] | Regs[Off + 1] << 8 | Regs[Off + 2] << 16 | Regs[Off + 3] << 24);

    public static void Raise(int Type)
    {
        if (!Enabled || Type is <= T_NONE or > T_MAX)
            return;
        RaisedCount[Type]++;
        // Only the first slot holding this type is set; a type assigned to no slot is counted but
        // never delivered.
        for (int i = 0; i < 8; i++)
            if (Regs[i] == Type)
            {
                Interlocked.Or(ref Pending, 1 << i);
                break;
            }
    }

    public static void FrameStart() => UlaIntDone = false;

    // taktgetriebene Quellen: Ula-Int (steigende Flanke), Timer
    public static void Step(float Takts, bool UlaIntTime)
    {
        // Fires once per frame on the first call where UlaIntTime is true, until FrameStart clears
        // the flag.
        if (!UlaIntDone && UlaIntTime)
        {
            UlaIntDone = true;
            Raise(T_ULA);
        }
        TimerAcc += Takts;
        // Timers are only advanced when the nearest expiry may have been reached or the rate or
        // period changes, not on every call.
        if (TimerAcc >= NextTimerEvent)
        {
            TimerFlush();
            CalcNextTimerEvent();
        }
        if (Pending != 0)
            Deliver();
    }

    // LINE1/LINE2 nur bei Positionswechsel prüfen (nicht bei jedem Takt)
    public static void LineStep(int TvLine, bool TvCoarse, int ModeLine, int Takts)
    {
        // Takts is the frame length; the old rate is flushed before StepsPerTakt is recomputed so
        // earlier takts keep their old conversion.
        if (Takts != FrameTakts)
        {
            TimerFlush();
            FrameTakts = Takts;
            StepsPerTakt = TimerClock / (Takts * 50.0);
            CalcNextTimerEvent();
        }   // VideoMode-Takt-Wechsel
        if (TvLine != LastTvLine)
        {
            LastTvLine = TvLine;
            // Bit 0 of 0x41 or 0x44 clear selects the TV line; set selects the video-mode line
            // below.
            if ((Regs[0x41] & 1) == 0 && TvMatch(Get16(0x42), TvLine, TvCoarse))
                Raise(2);   // TMLine1
            if ((Regs[0x44] & 1) == 0 && TvMatch(Get16(0x45), TvLine, TvCoarse))
                Raise(3);   // TMLine2
        }
        if (ModeLine != LastModeLine)
        {
            LastModeLine = ModeLine;
            if ((Regs[0x41] & 1) != 0 && Get16(0x42) == ModeLine)
                Raise(2);   // TMLine1 VideoMode
            if ((Regs[0x44] & 1) != 0 && Get16(0x45) == ModeLine)
                Raise(3);   // TMLine2 VideoMode
        }
    }

    private static bool TvMatch(int Line, int TvLine, bool Coarse)
        => (Coarse ? Line & ~1 : Line) == TvLine;   // Coarse: Bit0 der Zeile ignoriert

    private static double PeriodOrInf(int Off)
    {
        uint v = Get32(Off);
        // A zero period yields infinity, which TimerAdvance and CalcNextTimerEvent treat as a
        // stopped timer.
        return v != 0 ? v : double.PositiveInfinity;
    }

    private static void TimersRestart()
    {
        Timer1Remain = PeriodOrInf(0x47);
        Timer2Remain = PeriodOrInf(0x4B);
        TimerAcc = 0.0;
        CalcNextTimerEvent();
    }

    private static void TimerFlush()
    {
        if (TimerAcc <= 0.0)
            return;
        // One conversion for both timers, so they stay in step.
        double steps = TimerAcc * StepsPerTakt;
        TimerAcc = 0.0;
        Timer1Remain = TimerAdvance(Timer1Remain, steps, 0x47, T_TIMER1);
        Timer2Remain = TimerAdvance(Timer2Remain, steps, 0x4B, T_TIMER2);
    }

    private static double TimerAdvance(double Remain, double Steps, int Off, int Type)
    {
        if (double.IsPositiveInfinity(Remain))
            return Remain;   // Timer aus
        Remain -= Steps;
        if (Remain <= 0.0)
        {
            double period = Get32(Off);
            if (period == 0.0)
                return double.PositiveInfinity;
            // Overshoot is folded into the next period. For example, Remain 10, Steps 25 and
            // period 8 give -15, then 8 - (15 % 8) = 1. Raise runs once even when several periods
            // elapsed.
            Remain = period - (-Remain % period);
            Raise(Type);
        }
        return Remain;
    }

    private static void CalcNextTimerEvent()
    {
        double min = Math.Min(Timer1Remain, Timer2Remain);
        // Converts the nearer remaining step count back to takts for Step's comparison.
        NextTimerEvent = double.IsPositiveInfinity(min) ? double.PositiveInfinity : min / StepsPerTakt;
    }

    private static void Deliver()
    {
        if (Pending == 0)
            return;
        // The NMI goes out regardless of interrupt enable or DMA state.
        if ((Pending & 0x01) != 0)
        {
            Interlocked.And(ref Pending, ~0x01);
            DeliveredCount[0]++;
            Z80.EINT_Nmi();
        }
        if ((Pending & 0xFE) != 0 && Z80.IFF1_ei && !Z80.IRQ_Pending && !DMA.DMA_Busy)
        // Bits 1..7: IRQ bei anstehendem IRQ/DMA-Busy aufgeschoben
        {
            // At most one IRQ per call, with the lowest slot first; the others wait for later Step
            // calls.
            for (int slot = 1; slot < 8; slot++)
                if ((Pending & (1 << slot)) != 0)
                {
                    Interlocked.And(ref Pending, ~(1 << slot));
                    DeliveredCount[slot]++;
                    Z80.Irq(SlotVector[slot]);
                    break;
                }
        }
    }
}

/// <summary>
/// 16-byte ring buffer of input bytes guarded by Lck; a push that makes it non-empty raises the
/// PS/2 event.
/// </summary>
public static class PS2Fifo
{
    private const int Size = 16;
    private static readonly byte[] Buf = new byte[Size];
    private static int Head = 0, Count = 0;
    private static readonly object Lck = new();

    public static int Length => Count;

    public static void Clear()
    {
        lock (Lck)
            Head = Count = 0;
    }

    public static void Push(byte Value)
    {
        bool Empty;
        lock (Lck)
        {
            if (Count >= Size)
                return;       // Eingabe verworfen
            Empty = Count == 0;
            // The 16th byte stored is always 0 instead of the pushed value.
            if (Count == 15)
                Value = 0;   // Füllwert
            Buf[(Head + Count) % Size] = Value;
            Count++;
        }
        // Raised outside the lock, and only on the empty-to-non-empty transition.
        if (Empty)
            EINT.Raise(EINT.T_PS2);
    }

    public static byte Peek()
    {
        lock (Lck)
            return Count == 0 ? (byte)0 : Buf[Head];
    }

    public static byte Pop()
    {
        lock (Lck)
        {
            // Peek and Pop both return 0 on an empty buffer, so 0 cannot be told apart from
            // emptiness without Length.
            if (Count == 0)
                return 0;      // leerer FIFO → 0
            byte v = Buf[Head];
            Head = (Head + 1) % Size;
            Count--;
            return v;
        }
    }
}
