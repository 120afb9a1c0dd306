using System;

namespace LordeNo
{
    /// <summary>
    /// Sound chips of the machines as register files: the AY-3-8912 (three of them as TurboSound),
    /// the SAA1099, the Covox DAC levels and the sDMA mixer output. Stand-in output: there is no
    /// sound device here, so nothing is mixed or played; the registers and levels are kept for
    /// the programs that write and read them back.
    /// </summary>
    public static class Audio
    {
        public static bool SAA_Enable = false;
        public static bool TurboSound_Enable = false;
        public static bool TapeSoundEnable = false;
        public static bool Covox_Enable = false;

        /// <summary>Selected TurboSound chip 0-2; with TurboSound off only chip 0 is used.</summary>
        public static int TurboSound_chip_sel = 0;
        /// <summary>Unsigned 16-bit levels, 0x8000 = silence.</summary>
        public static int CovoxL = 0x8000, CovoxR = 0x8000;
        public static int sDMA_L = 0x8000, sDMA_R = 0x8000;

        private static readonly byte[,] AY_Regs = new byte[3, 16];
        private static readonly int[] AY_Selected = new int[3];
        /// <summary>Bits each AY register keeps: fine/coarse tone, noise 5 bits, volumes 5 bits, envelope shape 4 bits.</summary>
        private static readonly byte[] AY_Mask = { 0xFF, 0x0F, 0xFF, 0x0F, 0xFF, 0x0F, 0x1F, 0xFF, 0x1F, 0x1F, 0x1F, 0xFF, 0xFF, 0x0F, 0xFF, 0xFF };

        public static SAA_def SAA = new SAA_def();

        /// <summary>SAA1099: 32 registers, written through a register select (address) and a data write.</summary>
        public class SAA_def
        {
            public readonly byte[] Regs = new byte[32];
            private int Selected = 0;

            public void WriteSelectRegister(int Value) { Selected = Value & 0x1F; }

            public void WriteRegister(int Value) { Regs[Selected] = (byte)Value; }

            public void Reset()
            {
                Array.Clear(Regs, 0, Regs.Length);
                Selected = 0;
            }
        }

        /// <summary>Sample channel of the sDMA player (sDMA.cs).</summary>
        public class ChanData_def
        {
            public bool Enable, LoopEnable, SignedData, Extended24b, SampleStereo, s16bit, LateUpdate;
            public int LastCtrl;
            public float VolumeL, VolumeR, SampleLastValL, SampleLastValR;
            public int SampleStartAdr, SampleLoopAdr, SampleLen, SampleEndAdr, SampleActualAdr, ActLoopAdr, ActLen, SampleFreq;
            public long SampleFreqTmp;
        }

        private static int Chip { get { return TurboSound_Enable ? TurboSound_chip_sel : 0; } }

        /// <summary>Port 0xFD selects a register (values above 15 select nothing readable), port 0xBF writes it.</summary>
        public static void AY_WritePort(int Port, int Value)
        {
            int c = Chip;
            if (Port == 0xFD)
                AY_Selected[c] = Value & 0xFF;
            else if (AY_Selected[c] < 16)
                AY_Regs[c, AY_Selected[c]] = (byte)(Value & AY_Mask[AY_Selected[c]]);
        }

        /// <summary>Reads the selected register of the current chip as the chip returns it (unused bits 0).</summary>
        public static int AY_ReadPort()
        {
            int c = Chip;
            return AY_Selected[c] < 16 ? AY_Regs[c, AY_Selected[c]] : 0xFF;
        }

        public static void Reset()
        {
            Array.Clear(AY_Regs, 0, AY_Regs.Length);
            Array.Clear(AY_Selected, 0, AY_Selected.Length);
            SAA.Reset();
            All_ShutUp();
        }

        /// <summary>Silences every source: AY volumes and mixer, SAA sound enable, DAC levels.</summary>
        public static void All_ShutUp()
        {
            for (int c = 0; c < 3; c++)
            {
                AY_Regs[c, 7] = 0xFF;
                AY_Regs[c, 8] = AY_Regs[c, 9] = AY_Regs[c, 10] = 0;
            }
            SAA.Regs[0x1C] = 0;
            CovoxL = CovoxR = 0x8000;
            sDMA_L = sDMA_R = 0x8000;
        }
    }
}
