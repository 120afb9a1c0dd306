/*
 * Emulates an eight-channel sample-playback DMA device that reads 8-bit sample bytes from
 * Element.eSRAM and mixes them into one stereo output value per Tact80 call. WriteMem decodes
 * register writes into each channel's ChanData_def. Tact80 calls CalcChan once per channel to
 * advance its address and fetch a sample, then scales the sum with a gain and writes sDMA_L and
 * sDMA_R. Reset must run before Enable is set, because the ChanDMA entries start null and Tact80
 * reads them once Enable is true.
 */
using System;
using static LordeNo.Audio;

//
// Simple 8-Bit DMA Controller.
//

namespace LordeNo
{ public class sDMA
{
    /// <summary>
    /// Per-channel state, indexed by bits 4-6 of the register address written through WriteMem.
    /// </summary>
    public static ChanData_def[] ChanDMA = new ChanData_def[8];
    /// <summary>
    /// A muted channel is still advanced and still updates its peak, but is left out of the mix.
    /// </summary>
    public static bool[] ChanMute = new bool[8];
    /// <summary>
    /// Largest absolute sample value seen per channel; this code only ever raises it.
    /// </summary>
    public static float[] ChanPeakL = new float[8];
    public static float[] ChanPeakR = new float[8];

    public static bool Enable = false;
    public static bool Quit = false;
    private const int ProtectedRamOffset = 0;
    private static int RealPos = 0;
    private static int Pos = 0;
    private static float smpL;
    private static float smpR;

    private static int TactsNavic = 0;
    private static bool SRefresh = false;
    public static bool AGC_Enable = true;
    private const float AGC_TargetPeak = 126;
    private const float AGC_MaxGain = 0.0038602941f;
    private const float AGC_OffGain = 0.0019301471f;
    private static double AGC_OffGainCur = AGC_OffGain;
    private const float AGC_PeakMaxGain = 0.061764706f;
    private const double AGC_PeakRelease = 1.0000015843;
    /// <summary>
    /// Current automatic gain, lowered at once on loud peaks and raised slowly back toward
    /// AGC_PeakMaxGain.
    /// </summary>
    public static double VolumeCalibration = AGC_PeakMaxGain;
    public static int REG_Adr=0;

    /// <summary>
    /// Restores the gain used with AGC off, which Tact80 can only lower and Reset does not restore.
    /// </summary>
    public static void ColdReset()
    {
        AGC_OffGainCur = AGC_OffGain;
    }
    /// <summary>
    /// Replaces every channel with a fresh ChanData_def and returns the automatic gain to its
    /// maximum.
    /// </summary>
    public static void Reset()
    {
        Enable = false;
        for (int i = 0; i < 8; i++) ChanDMA[i] = new ChanData_def();
        VolumeCalibration = AGC_PeakMaxGain;
    }

    public const long XTAL_Hz = 114687500;
    private static int Cycles = 0;
    private const long TickRate = 44100;
    /// <summary>
    /// Produces one output sample and returns the extra cycles spent, 4 per sample byte fetched;
    /// returns 0 without touching any state when disabled or when the CPU is paused.
    /// </summary>
    public static int Tact80()
    {
        if (!Enable || Z80.CPU_is_paused) return 0;

        TactsNavic = 0;

        SRefresh = false;

        smpL = 0;
        smpR = 0;

        for (int i = 0; i < ChanDMA.Length; i++)
        {
            CalcChan(i);
            float cL = Math.Abs(ChanDMA[i].SampleLastValL);
            float cR = Math.Abs(ChanDMA[i].SampleLastValR);
            if (cL > ChanPeakL[i]) ChanPeakL[i] = cL;
            if (cR > ChanPeakR[i]) ChanPeakR[i] = cR;
            if (!ChanMute[i])
            {
                // The cast truncates each channel's float value toward zero before summing.
                smpL += (int)ChanDMA[i].SampleLastValL;
                smpR += (int)ChanDMA[i].SampleLastValR;
            }
        }
        double finalVol;
        // With AGC on, a sum that would exceed AGC_TargetPeak sets the gain to exactly
        // target/peak, so this sample lands at 126; quieter sums let the gain creep up by
        // AGC_PeakRelease per call.
        if (AGC_Enable)
        {
            finalVol = VolumeCalibration;
            float peak = Math.Max(Math.Abs(smpL), Math.Abs(smpR));
            if (peak * VolumeCalibration > AGC_TargetPeak)
            {
                VolumeCalibration = (AGC_TargetPeak / peak);
            }
            else if (VolumeCalibration < AGC_PeakMaxGain)
            {
                VolumeCalibration *= AGC_PeakRelease;
                if (VolumeCalibration > AGC_PeakMaxGain) VolumeCalibration = AGC_PeakMaxGain;
            }
            finalVol = VolumeCalibration;
        }
        else
        {
            // With AGC off the gain only ever falls, so one loud peak keeps the volume lower until
            // ColdReset.
            float peak = Math.Max(Math.Abs(smpL), Math.Abs(smpR));
            if (peak * AGC_OffGainCur > AGC_TargetPeak)
            {
                AGC_OffGainCur = AGC_TargetPeak / peak;
            }
            finalVol = AGC_OffGainCur;
        }
        float outDL = (float)(smpL * (finalVol));
        float outDR = (float)(smpR * (finalVol));
        if (outDL > 127) outDL = 127;
        else if (outDL < -128) outDL = -128;
        if (outDR > 127) outDR = 127;
        else if (outDR < -128) outDR = -128;

        // Converts the clamped signed range -128..127 to unsigned 0..255 and moves it into the
        // upper byte of a 16-bit value; for example -128 gives 0 and 127 gives 0xFF00.
        sDMA_L = (int)(outDL + 128) << 8;
        sDMA_R = (int)(outDR + 128) << 8;

        // Exposes bits 8-15 of channel 0's current read address on port 0x4A.
        ULA.gZXI_Ports[0x4A] = (byte)((ChanDMA[0].SampleActualAdr >> 8) & 0xff);

        return TactsNavic;
    }

    /// <summary>
    /// Advances one channel by the time of one call and stores its newest sample in SampleLastValL
    /// and SampleLastValR.
    /// </summary>
    private static void CalcChan(int chan)
    {
        if (!ChanDMA[chan].Enable)
        {
            ChanDMA[chan].SampleLastValL = 0;
            ChanDMA[chan].SampleLastValR = 0;
            return;
        }

        // Below 128 the channel holds its last value instead of being silenced.
        if (ChanDMA[chan].SampleFreq < 128) return;

        Cycles += 80;
        float lvolL = ChanDMA[chan].VolumeL;
        float lvolR = ChanDMA[chan].VolumeR;
        // SampleFreq acts as a period, not a rate: each call subtracts XTAL_Hz, and one sample
        // step is due per Divisor of deficit. With SampleFreq 256 and 705600, Divisor is
        // 180633600, so a step falls roughly every 1.6 calls.
        long Divisor = ChanDMA[chan].SampleFreq * (ChanDMA[chan].Extended24b ? TickRate : 705600);
        ChanDMA[chan].SampleFreqTmp -= XTAL_Hz;
        if (ChanDMA[chan].SampleFreqTmp < 0 && ChanDMA[chan].ActLen > 0)
        {
            // LL is the ceiling of deficit/Divisor, the number of steps due now; adding LL*Divisor
            // back leaves SampleFreqTmp in 0..Divisor-1. With SampleFreq 128, Divisor 90316800:
            // deficit 114687500 gives LL 2 and a remainder of 65946100.
            long LL = ((-ChanDMA[chan].SampleFreqTmp) + Divisor - 1) / Divisor;//LL>=0
            ChanDMA[chan].SampleFreqTmp += LL * Divisor;
            // All steps but the last are skipped without reading; the modulo by ActLen keeps the
            // skip under one sample length, and the skip is doubled for two-byte frames.
            int n = (int)((LL - 1) % ChanDMA[chan].ActLen);
            if (n > 0)
            {
                if (ChanDMA[chan].SampleStereo || ChanDMA[chan].s16bit) n <<= 1;
                ChanDMA[chan].SampleActualAdr += n;
            }
            int SSInc = ChanDMA[chan].SampleStereo || ChanDMA[chan].s16bit ? 2 : 1;
            int idx;
            // At or past the end, a looping channel wraps to the loop address plus its overshoot.
            // Example: loop 0x1080, end 0x1100, address 0x1103 gives a trail of 3 and a new
            // address of 0x1083.
            if (ChanDMA[chan].SampleActualAdr + SSInc > ChanDMA[chan].SampleEndAdr)
            {
                if (ChanDMA[chan].LoopEnable)
                {
                    int EndTrail = (int)(ChanDMA[chan].SampleActualAdr - ChanDMA[chan].SampleEndAdr);
                    if (EndTrail < 0) EndTrail = 0;
                    LatchLoopLen(ChanDMA[chan]);
                    // With LateUpdate the end is measured from the loop address instead of the
                    // start.
                    if (ChanDMA[chan].LateUpdate) ChanDMA[chan].SampleEndAdr = ChanDMA[chan].ActLoopAdr + ChanDMA[chan].ActLen;
                    int LoopLen = ChanDMA[chan].SampleEndAdr - ChanDMA[chan].ActLoopAdr;
                    // A loop shorter than one frame wraps to its exact start.
                    if (LoopLen >= SSInc)
                        EndTrail %= LoopLen;
                    else
                        EndTrail = 0;
                    ChanDMA[chan].SampleActualAdr = ChanDMA[chan].ActLoopAdr + EndTrail;
                }
                else
                {
                    // A one-shot sample switches its channel off at the end and goes silent.
                    ChanDMA[chan].Enable = false;
                    ChanDMA[chan].SampleLastValL = 0;
                    ChanDMA[chan].SampleLastValR = 0;
                    return;
                }
            }
            idx = ChanDMA[chan].SampleActualAdr;
            // A read past eSRAM also switches the channel off.
            if (idx + SSInc > Element.eSRAM.Length) { ChanDMA[chan].Enable = false; ChanDMA[chan].SampleLastValL = 0; ChanDMA[chan].SampleLastValR = 0; return; }
            // Stereo frames are a left byte then a right byte.
            if (ChanDMA[chan].SampleStereo)
            {
                int dt = Element.eSRAM[idx++];
                TactsNavic += 4;
                if (Z80.MemMonitor == 1) Element.MemMonitorRead(idx, (byte)dt, true);
                // Flipping bit 7 turns two's complement into offset binary, so subtracting 128
                // centres both kinds; signed 0xFF becomes 127, then -1.
                if (ChanDMA[chan].SignedData) dt ^= 128;
                ChanDMA[chan].SampleLastValL = (dt - 128) * lvolL;
                dt = Element.eSRAM[idx];
                if (ChanDMA[chan].SignedData) dt ^= 128;
                ChanDMA[chan].SampleLastValR = (dt - 128) * lvolR;
                ChanDMA[chan].SampleActualAdr += 2;
            }
            else
            if (ChanDMA[chan].s16bit)
            {
                // Only the second byte of each two-byte frame is played, and it goes to both
                // sides.
                int dt = Element.eSRAM[++idx];
                idx++;
                TactsNavic += 4;
                if (Z80.MemMonitor == 1) Element.MemMonitorRead(idx, (byte)dt, true);
                if (ChanDMA[chan].SignedData) dt ^= 128;
                ChanDMA[chan].SampleLastValL = (dt - 128) * lvolL;
                ChanDMA[chan].SampleLastValR = (dt - 128) * lvolR;
                ChanDMA[chan].SampleActualAdr += 2;
            }
            else
            {
                int dt = Element.eSRAM[idx];
                TactsNavic += 4;
                if (Z80.MemMonitor == 1) Element.MemMonitorRead(idx, (byte)dt, true);
                if (ChanDMA[chan].SignedData) dt ^= 128;
                ChanDMA[chan].SampleLastValL = (dt - 128) * lvolL;
                ChanDMA[chan].SampleLastValR = (dt - 128) * lvolR;
                ChanDMA[chan].SampleActualAdr += 1;
            }
        }
    }
    
    /// <summary>
    /// Copies the programmed loop address and length into the active copies and sets the end to
    /// start plus length.
    /// </summary>
    private static void LatchLoopLen(ChanData_def c)
    {
        c.ActLoopAdr = c.SampleLoopAdr;
        c.ActLen = c.SampleLen;
        c.SampleEndAdr = c.SampleStartAdr + c.ActLen;
    }

    /// <summary>
    /// With LateUpdate set, new loop and length values wait until the next loop wrap or control
    /// write latches them.
    /// </summary>
    private static void LiveLatch(int chan)
    {
        if (ChanDMA[chan].LateUpdate) return; // ожидаем refresh
        LatchLoopLen(ChanDMA[chan]);
    }
    /// <summary>
    /// Values are expected in 0..255; each is ORed into its byte without masking, so wider values
    /// would overwrite neighbouring bytes.
    /// </summary>
    public static void WriteMem(int ADR, int Value)
    {
        // Bits 4-6 of ADR select the channel and bits 0-3 the register; register 15 is ignored.
        int DmaNum = (ADR >> 4) & 7;
        int Reg = ADR & 15;

        switch (Reg)
        {
            case 0:
                {
                    bool oldbit = ChanDMA[DmaNum].Enable;
                    ChanDMA[DmaNum].LastCtrl = Value;
                    ChanDMA[DmaNum].Enable = (Value & 1) == 1;
                    ChanDMA[DmaNum].LateUpdate = (Value & 32) != 0;
                    // A write with bit 1 clear restarts the channel from its start address.
                    if ((Value & 2) == 0) //& 2 Reset_PC
                    {
                        ChanDMA[DmaNum].SampleActualAdr = ChanDMA[DmaNum].SampleStartAdr;
                    }
                    // Latches at once unless LateUpdate is set on an already running channel that
                    // is not being restarted.
                    if (!ChanDMA[DmaNum].LateUpdate || !oldbit || (Value & 2) == 0) LatchLoopLen(ChanDMA[DmaNum]);
                    ChanDMA[DmaNum].LoopEnable = (Value & 4) != 0;
                    ChanDMA[DmaNum].SignedData = (Value & 8) != 0;
                    ChanDMA[DmaNum].Extended24b = (Value & 16) != 0;
                    ChanDMA[DmaNum].SampleStereo = (Value & 128) != 0;
                    // The two-byte frame mode can only be set on channel 0.
                    if (DmaNum == 0) ChanDMA[DmaNum].s16bit = (Value & 64) != 0;
                }
                break;

            case 1:
                {
                    ChanDMA[DmaNum].VolumeL = Value;
                }
                break;

            case 2:
                {
                    ChanDMA[DmaNum].VolumeR = Value;
                }
                break;

            // Registers 3-5 set the start address one byte at a time, low to high; each write also
            // moves the read position to the new start.
            case 3:
                {
                    ChanDMA[DmaNum].SampleStartAdr = (ChanDMA[DmaNum].SampleStartAdr & 0xffff00) | Value;
                    ChanDMA[DmaNum].SampleActualAdr = ChanDMA[DmaNum].SampleStartAdr;
                    LiveLatch(DmaNum);
                }
                break;

            case 4:
                {
                    ChanDMA[DmaNum].SampleStartAdr = (ChanDMA[DmaNum].SampleStartAdr & 0xff00ff) | (Value << 8);
                    ChanDMA[DmaNum].SampleActualAdr = ChanDMA[DmaNum].SampleStartAdr;
                    LiveLatch(DmaNum);
                }
                break;

            case 5:
                {
                    ChanDMA[DmaNum].SampleStartAdr = (ChanDMA[DmaNum].SampleStartAdr & 0x00ffff) | (Value << 16);
                    ChanDMA[DmaNum].SampleActualAdr = ChanDMA[DmaNum].SampleStartAdr;
                    LiveLatch(DmaNum);
                }
                break;

            case 6:
                {
                    ChanDMA[DmaNum].SampleLoopAdr = (ChanDMA[DmaNum].SampleLoopAdr & 0xffff00) | Value;
                    LiveLatch(DmaNum);
                }
                break;

            case 7:
                {
                    ChanDMA[DmaNum].SampleLoopAdr = (ChanDMA[DmaNum].SampleLoopAdr & 0xff00ff) | (Value << 8);
                    LiveLatch(DmaNum);
                }
                break;

            case 8:
                {
                    ChanDMA[DmaNum].SampleLoopAdr = (ChanDMA[DmaNum].SampleLoopAdr & 0x00ffff) | (Value << 16);
                    LiveLatch(DmaNum);
                }
                break;

            case 9:
                {
                    ChanDMA[DmaNum].SampleLen = (ChanDMA[DmaNum].SampleLen & 0xffff00) | Value;
                    LiveLatch(DmaNum);
                }
                break;

            case 10:
                {
                    ChanDMA[DmaNum].SampleLen = (ChanDMA[DmaNum].SampleLen & 0xff00ff) | (Value << 8);
                    LiveLatch(DmaNum);
                }
                break;

            case 11:
                {
                    ChanDMA[DmaNum].SampleLen = (ChanDMA[DmaNum].SampleLen & 0x00ffff) | (Value << 16);
                    LiveLatch(DmaNum);
                }
                break;


            // Registers 12-14 set SampleFreq byte by byte, taking effect on the next CalcChan
            // without a latch.
            case 12:
                {
                    ChanDMA[DmaNum].SampleFreq = (ChanDMA[DmaNum].SampleFreq & 0xffff00) | Value;
                }
                break;

            case 13:
                {
                    ChanDMA[DmaNum].SampleFreq = (ChanDMA[DmaNum].SampleFreq & 0xff00ff) | (Value << 8);
                }
                break;

            case 14:
                {
                    ChanDMA[DmaNum].SampleFreq = (ChanDMA[DmaNum].SampleFreq & 0x00ffff) | (Value << 16);
                }
                break;
        }
    }


}
}
