/*
 * Emulates an eight-channel DMA sample player. WriteMem decodes byte writes into each channel's
 * start, loop, length, rate, volume and control settings. Tact80 advances every enabled channel
 * through sample bytes in Element.eSRAM, mixes them and hands Audio one offset, shifted value per
 * side. ChanDMA holds the channel state that both paths share, and Reset must run first because it
 * fills that array. Each step also reports the cycles spent on sample fetches and puts the high
 * byte of channel 0's read address into port 0x4A.
 */
namespace LordeNo
{
    public class DmaSound
    {
        /// <summary>
        /// Eight channel records, indexed by bits 4-6 of a register address; the entries stay null
        /// until Reset runs.
        /// </summary>
        public static ChanData_def[] ChanDMA = new ChanData_def[8];

        public static bool Enable = false;
        public static bool Quit = false;

        const int ProtectedRamOffset = 0;

        public static int REG_Adr = 0x0;

        static int RealPos = 0;
        static int Pos = 0;
        static int TactsNavic = 0;

        static bool SRefresh = false;

        /// <summary>
        /// Global mix gain. Tact80 lowers it whenever the scaled sum would pass ±126, and nothing
        /// here raises it again, so one loud peak quietens all later output.
        /// </summary>
        public static float VolumeCalibration = 0.01f;

        static float smpL, smpR;

        public static void Reset()
        {
            Enable = false;
            for (int i = 0;i<8;i++)
            {
                ChanDMA[i] = new ChanData_def();
            }
        }

        static int Cycles = 0;
        /// <summary>
        /// Returns the cycles spent on sample fetches this step, 4 per fetch. When the player is
        /// off or the CPU is paused it returns 0, and no channel advances.
        /// </summary>
        public static int Tact80()
        {
            if (!Enable || Z80.CPU_is_paused) return 0;

            TactsNavic = 0;
            SRefresh = false;
            smpL = 0;
            smpR = 0;

            for (int ch = 0;ch<8;ch++)
            {
                CalcChan(ch);
                // The cast to int drops each channel's fraction before summing.
                smpL += (int)ChanDMA[ch].SampleLastValL;
                smpR += (int)ChanDMA[ch].SampleLastValR;
            }

            float outL = (smpL * VolumeCalibration);
            float outR = (smpR * VolumeCalibration);

            // Example: a sum of 20000 with gain 0.01 gives 200, so the gain becomes 126/20000 =
            // 0.0063 and the output is recomputed as exactly 126. If both sides overflow, the
            // right side is checked last and sets the final gain.
            bool rst = false;
            if (outL > 126f)
            {
                VolumeCalibration = 126f / smpL;
                rst = true;
            }
            if (outL < -126f)
            {
                VolumeCalibration = -126f / smpL;
                rst = true;
            }
            if (outR >= 126f)
            {
                VolumeCalibration = 126f / smpR;
                rst = true;
            }
             if (outR < -126f)
            {
                VolumeCalibration = -126f / smpR;
                rst = true;
            }
            if (rst)
            {
                 outL = (smpL * VolumeCalibration);
                 outR = (smpR * VolumeCalibration);
            }
            // Adding 128 shifts the ±126 range to 2..254, and the shift moves it into the high
            // byte; for example, 126 becomes 254 << 8 = 65024.
            Audio.sDMA_L = (((int)(outL + 128f)) << 8);
            Audio.sDMA_R = ((((int)(outR + 128f)) << 8));
            ULA.gZXI_Ports[0x4A] = (byte)((ChanDMA[0].SampleActualAdr >> 0x08) & 0xFF);
            return TactsNavic;
        }

        /// <summary>
        /// Steps one channel's rate accumulator and fetches the next sample only when the
        /// accumulator runs out. Between fetches the last value is held, so the output is
        /// sample-and-hold.
        /// </summary>
        static void CalcChan(int chan)
        {
            if (!ChanDMA[chan].Enable)
            {
                ChanDMA[chan].SampleLastValL = 0;
                ChanDMA[chan].SampleLastValR = 0;
                return;
            };

            // A rate below 128 freezes the channel at its last value without moving its position.
            if (ChanDMA[chan].SampleFreq<128)
            {
                return;
            }
            Cycles += 80;

            float L = ChanDMA[chan].VolumeL;
            float R = ChanDMA[chan].VolumeR;
            // The accumulator drops by 161 per step, or by 2562 when Extended24b is set, and a
            // sample is fetched each time it goes negative, so a larger SampleFreq plays more
            // slowly. Example: SampleFreq 256 with the normal step goes 0, then -161, then +256
            // gives 95 with one fetch, then 95-161 = -66, then 190.
            int add = ChanDMA[chan].Extended24b?0x0A02:0xA1;
            ChanDMA[chan].SampleFreqTmp -= add;
            if (ChanDMA[chan].SampleFreqTmp < 0 &&
                ChanDMA[chan].SampleLen > 0)
            {
                ChanDMA[chan].SampleFreqTmp += ChanDMA[chan].SampleFreq;
                // If one period does not cover the deficit, whole extra samples are skipped, and
                // the count is reduced modulo SampleLen. Example: Extended24b with SampleFreq 256
                // gives -2562+256 = -2306, so 9 samples are skipped and the accumulator ends at
                // -2. The skip is doubled for stereo or 16-bit data, whose frames take two bytes.
                int skipSample = -ChanDMA[chan].SampleFreqTmp / ChanDMA[chan].SampleFreq;
                skipSample %= ChanDMA[chan].SampleLen;
                    if (skipSample > 0)
                    {
                        ChanDMA[chan].SampleFreqTmp += ChanDMA[chan].SampleFreq * skipSample;
                        if (ChanDMA[chan].SampleStereo || ChanDMA[chan].s16bit) skipSample <<= 1;
                        ChanDMA[chan].SampleActualAdr += skipSample;
                    }

                // With looping on, playback restarts at SampleLoopAdr and the end is rebuilt from
                // start plus length; otherwise the channel switches itself off and goes silent.
                if (ChanDMA[chan].SampleActualAdr >= ChanDMA[chan].SampleEndAdr)
                {
                    if (ChanDMA[chan].LoopEnable)
                    {
                        ChanDMA[chan].SampleEndAdr = ChanDMA[chan].SampleStartAdr + ChanDMA[chan].SampleLen;
                        ChanDMA[chan].SampleActualAdr = ChanDMA[chan].SampleLoopAdr;
                    }
                    else
                    {
                        ChanDMA[chan].Enable = false;
                        ChanDMA[chan].SampleLastValL = 0;
                        ChanDMA[chan].SampleLastValR = 0;
                        return;
                    }
                }

                int smpAdr = ChanDMA[chan].SampleActualAdr;

                // A frame that would run past the end of eSRAM also stops and silences the channel
                // instead of reading out of range.
                if (smpAdr + (ChanDMA[chan].SampleStereo || ChanDMA[chan].s16bit ? 2 : 1) > Element.eSRAM.Length)
                {
                    ChanDMA[chan].Enable = false;
                    ChanDMA[chan].SampleLastValL = 0;
                    ChanDMA[chan].SampleLastValR = 0;
                    return;
                }
                
                int smpU8;
                if (ChanDMA[chan].SampleStereo)
                {
                    smpU8 = Element.eSRAM[smpAdr++];
                    TactsNavic += 4;
                    if (Z80.MemMonitor == 1) Element.MemMonitorRead(smpAdr, (byte)smpU8, true);
                    // Signed bytes are mapped to the unsigned form used below: 0x7F becomes 255
                    // (output 127), 0x80 becomes 1 (output -127), and both 0x00 and 0xFF become
                    // 128 (output 0).
                    if (ChanDMA[chan].SignedData)
                    {
                        if (smpU8>127)smpU8=-(255-smpU8);
                        smpU8 += 128;
                    }
                    // The centred byte is multiplied by the raw volume value, so a volume of 255
                    // gives a channel value of up to about ±32640 before the mix gain.
                    ChanDMA[chan].SampleLastValL = ((float)(smpU8 - 128))*L;
                    smpU8 = Element.eSRAM[smpAdr];
                    if (ChanDMA[chan].SignedData)
                    {
                        if (smpU8>127)smpU8=-(255-smpU8);
                        smpU8 += 128;
                    }
                    ChanDMA[chan].SampleLastValR = ((float)(smpU8 - 128))*R;
                    ChanDMA[chan].SampleActualAdr += 2;
                }
                else
                {
                    if (ChanDMA[chan].s16bit)
                    {
                        // For 16-bit data, the first byte of each pair is skipped and only the
                        // second is played as an 8-bit sample.
                        smpAdr++;
                        smpU8 = Element.eSRAM[smpAdr++];
                        TactsNavic += 4;
                    if (Z80.MemMonitor == 1) Element.MemMonitorRead(smpAdr, (byte)smpU8, true);
                    }
                    else
                    {
                        smpU8 = Element.eSRAM[smpAdr];
                        TactsNavic += 4;
                        if (Z80.MemMonitor == 1)  Element.MemMonitorRead(smpAdr, (byte)smpU8, true);
                    }
                    if (ChanDMA[chan].SignedData)
                    {
                        if (smpU8>127)smpU8=-(255-smpU8);
                        smpU8 += 128;
                    }
                    // Mono data sends the same value to both sides, scaled by each side's own
                    // volume.
                    ChanDMA[chan].SampleLastValL = ((float)(smpU8 - 128))*L;
                    ChanDMA[chan].SampleLastValR = ((float)(smpU8 - 128))*R;
                    ChanDMA[chan].SampleActualAdr += ChanDMA[chan].s16bit?2:1;
                }
            }
        }

        /// <summary>
        /// Bits 4-6 of ADR select the channel and bits 0-3 the register; for example, ADR 0x35
        /// writes bits 16-23 of channel 3's start address, and register 0xF is ignored.
        /// </summary>
        public static void WriteMem(int ADR, int Value)
        {
            int regjster = ADR>>4 & 0x7;

            switch (ADR & 0xF)
            {
                // control
                case 0: 
                    // Control bits: 0 enables the channel, 1 keeps the position (clear restarts at
                    // start), 2 loops, 3 marks signed data, 4 selects the larger rate step, 6
                    // selects 16-bit data on channel 0 only, and 7 selects stereo. The end address
                    // is computed only here and on loop wrap, so start and length must be written
                    // before this register.
                    ChanDMA[regjster].Enable = (Value&1)==1;
                    if ((Value&2)==0)
                    {
                        ChanDMA[regjster].SampleActualAdr = ChanDMA[regjster].SampleStartAdr;
                    }
                    ChanDMA[regjster].SampleEndAdr = ChanDMA[regjster].SampleStartAdr + ChanDMA[regjster].SampleLen;
                    if ((Value&2)==0)
                    {
                        ChanDMA[regjster].SampleActualAdr = ChanDMA[regjster].SampleStartAdr;
                    }
                    ChanDMA[regjster].LoopEnable = (Value&4)!=0;
                    ChanDMA[regjster].SignedData = (Value&8)!=0;
                    ChanDMA[regjster].Extended24b = (Value&16)!=0;
                    ChanDMA[regjster].SampleStereo = (Value&128)!=0;
                    if (regjster == 0)
                    {
                        ChanDMA[regjster].s16bit = (Value&64)!=0;
                    }
                break;
                case 1: // L
                    ChanDMA[regjster].VolumeL = Value;
                break;
                case 2: // R
                    ChanDMA[regjster].VolumeR = Value;
                break;
                case 3: // sample start
                    // Each group of three registers sets one byte of a 24-bit value and keeps the
                    // other two. Value is ORed in unmasked, so it is expected to fit in one byte.
                    ChanDMA[regjster].SampleStartAdr &= 0xFFFF00;
                    ChanDMA[regjster].SampleStartAdr |= Value;
                break;
                case 4:
                    ChanDMA[regjster].SampleStartAdr &= 0xFF00FF;
                    ChanDMA[regjster].SampleStartAdr |= Value<<8;
                break;
                case 5:
                    ChanDMA[regjster].SampleStartAdr &= 0x00FFFF;
                    ChanDMA[regjster].SampleStartAdr |= Value<<16;
                break;
                case 6: // sample loop
                    ChanDMA[regjster].SampleLoopAdr &= 0xFFFF00;
                    ChanDMA[regjster].SampleLoopAdr |= Value;
                break;
                case 7:
                    ChanDMA[regjster].SampleLoopAdr &= 0xFF00FF;
                    ChanDMA[regjster].SampleLoopAdr |= Value<<8;
                break;
                case 8:
                    ChanDMA[regjster].SampleLoopAdr &= 0x00FFFF;
                    ChanDMA[regjster].SampleLoopAdr |= Value<<16;
                break;
                case 9: // length
                    ChanDMA[regjster].SampleLen &= 0xFFFF00;
                    ChanDMA[regjster].SampleLen |= Value;
                break;
                case 0xa:
                    ChanDMA[regjster].SampleLen &= 0xFF00FF;
                    ChanDMA[regjster].SampleLen |= Value<<8;
                break;
                case 0xb:
                    ChanDMA[regjster].SampleLen &= 0x00FFFF;
                    ChanDMA[regjster].SampleLen |= Value<<16;
                break;
                case 0xc: // sample rate
                    ChanDMA[regjster].SampleFreq &= 0xFFFF00;
                    ChanDMA[regjster].SampleFreq |= Value;
                break;
                case 0xd:
                    ChanDMA[regjster].SampleFreq &= 0xFF00FF;
                    ChanDMA[regjster].SampleFreq |= Value<<8;
                break;
                case 0xE:
                    ChanDMA[regjster].SampleFreq &= 0x00FFFF;
                    ChanDMA[regjster].SampleFreq |= Value<<16;
                break;
            }
        }
    }
}
