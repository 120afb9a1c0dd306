using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using static LordeNo.Audio;
using static LordeNo.Element;
using static LordeNo.XNA;
namespace LordeNo
{
    internal class ULA
    {
        // AND/OR BLIT:  0.088 -> 0.175 
        public const float HGFX_MT_Speed = 0.175f;
        // Chunky WRITE: 0.194 -> 0.097
        public const float HGFX_MT_ChunkySpeed = 0.097f;
        // Planar ALL:  0.16 -> 0.4
        public const float HGFX_MT_PlanarSpeed = 0.4f;

        // DivIDE ROM
        public static byte[] ROM_DivIDE = null;
        // Sparrow ROM: eight pages, filled from sparrow.rom by ChangeHW
        public static byte[,] ROM_Sparrow = new byte[8, 0x4000];

        public static bool AYchip_Enable = true;

        public const int SelDevElement = 1;
        public const int SelDevMB03 = 0;

        // NEW JOYSTICK - EMULATION Types
        public const int Joystick_Cursor = 0;
        public const int Joystick_Kempston = 1;
        public const int Joystick_Sinclair1 = 2;
        public const int Joystick_Sinclair2 = 3;
        public const int Joystick_Protek = 4;

        // For COMMAND LINE - LOAD QUICKLY
        public static List<int> RecordedData = null;
        /// <summary>
        /// Base CPU clocks; Get_Hz multiplies them by Z80.Hz_multiplierX.
        /// </summary>
        public const int HZ_128 = 3546900;
        public const int HZ_48 = 3500000;

        public static bool HGFX_RGB_palette = false;

        public static bool LMN128 = false;

        public static int SIDSelectedPort = 0;

        // SID REGISTERS ARRAY
        public static byte[] SID_Port = new byte[29];
        public static byte[] gZXI_Ports = new byte[256];
        public static int gZxi0Device = 1;
        public static bool KeyLayerEnable = false;
        public static int KeyLayerIndex = 0;

        public static int GigaScreen = 0;
        public static long TimeCounterTcTemp = 0, TimeCounterMsTemp = 0;
        public static bool HGFX_ChunkyTransparency = false;
        public static byte uKeyStat;// 0000 78XY [7]-Enable Port 7EFE [8]-Enable SymbolShiftKeyTranslate  [1]-UserPortOut1[0]-UserPortIn1
        public static byte uScanCode;
        public static TzxDef[] SaveRecord = null, TapeClipboard = null;

        /// <summary>
        /// Entries 0-7 are the normal colours at level 0xB6 and 8-15 the bright ones at 0xFF; both
        /// blacks are 0.
        /// </summary>
        public static Color[] ZXColors =
        [
        Color.FromArgb(0x00,0x00,0x00),//0
        Color.FromArgb(0x00,0x00,0xB6),//1
        Color.FromArgb(0xB6,0x00,0x00),//2
        Color.FromArgb(0xB6,0x00,0xB6),//3
        Color.FromArgb(0x00,0xB6,0x00),//4
        Color.FromArgb(0x00,0xB6,0xB6),//5
        Color.FromArgb(0xB6,0xB6,0x00),//6
        Color.FromArgb(0xB6,0xB6,0xB6),//7
        Color.FromArgb(0x00,0x00,0x00),//8
        Color.FromArgb(0x00,0x00,0xFF),//9
        Color.FromArgb(0xFF,0x00,0x00),//A
        Color.FromArgb(0xFF,0x00,0xFF),//B
        Color.FromArgb(0x00,0xFF,0x00),//C
        Color.FromArgb(0x00,0xFF,0xFF),//D
        Color.FromArgb(0xFF,0xFF,0x00),//E
        Color.FromArgb(0xFF,0xFF,0xFF)//F
        ];
        /// <summary>
        /// Model values are single bits, and several of them are reused elsewhere as plain numbers
        /// (16, 32, 64).
        /// </summary>
        public const int ModelSpectrum48 = 1;
        public const int ModelSpectrum128 = 2;
        public const int ModelDidaktikGama = 4;
        public const int ModelDidaktikGama192 = 8;
        public const int ModelSpectrumLamac528 = 16;
        public const int ModelSpectrumTroller80 = 32;
        public const int ModelSpectrumSparrow48 = 64;
        public const int ModelElement = 128;

        // Variables for Model 2
        public const int ZX128ROMa = 8;
        public const int ZX128ROMb = 9;

        // HW identifiers
        public const int HW_Divide = 10001;
        public const int HW_MB02 = 10002;
        public const int HW_MB03 = 10003;
        public const int HW_D80 = 10004;
        public const int HW_SAA = 10005;
        public const int HW_AY = 10006;
        public const int HW_BT100 = 10007;
        public const int HW_ExtSRAM = 10008;
        public const int HW_Element = 10009;

        /// <summary>
        /// One byte per keyboard half-row, 0xFF with no key down; a pressed key clears its bit.
        /// </summary>
        public static byte Keyb_FE = 0xFF, Keyb_FD = 0xFF, Keyb_FB = 0xFF, Keyb_F7 = 0xFF, Keyb_EF = 0xFF, Keyb_DF = 0xFF, Keyb_BF = 0xFF, Keyb_7F = 0xFF;


        public static int Joystick = 0;

        // Definici hardwarovch verz
        public static bool RTC_enable = true;                // Enable RTC for ZX48K
        public static int RTC_PortL = 0xEF, RTC_PortH = 0xC0;  // PortSettingsRTC

        // Hodnoty pro nahrvn prvodu
        public static bool AudioRecord = false;
        private static bool Save_Hrana = false;

        // DMA Port settings
        public static int DMA_Port = 0xB;

        public static byte Port7FFD = 0;
        public static int Last7FFD = 0;
        public static byte Previous7FFD = 255;
        public static byte PortEFF7 = 0;
        public static bool TimexVideoEnable = false;
        public static int TimexVideoMode = 0;
        public static int RadasCtrl = 0;
        public static int RadasOffset = 0;
        public static bool RadasOffsetHighNext = false;
        public static int RadasPadding = 0;
        public static int RadasPalBank = 0;
        public static int TimexColPaper = 15;
        public static int TimexColInk = 0;

        public static bool MB03VideoSLAM = false;

        // Line-interrupt pro HGFX, 0 = vypnuto
        public static int HGFX_LineInterrupt = 0;

        public static int RAMpage = 0;
        public static int LamacReg = 0;

        public static bool TrollerReg = false;
        public static byte Port255 = 0;
        public static int VideoPage = 1;

        /// <summary>
        /// 12-hour display value indexed by the 24-hour hour; both 0 and 12 show 12.
        /// </summary>
        private static int[] AmPm = [12, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11];
        public static bool RamPage128Blocked = false;
        public static byte BorderColor = 0;
        public static bool VRAM_Change = false;

        public static int portCheckA = 1, portCheckB = 1;

        // U+ ADRESSING LOCATIONS
        public static int LnxU_RAM0 = 0x0FFD, LnxU_RAM1 = 0x1FFD, LnxU_RAM2 = 0x2FFD, LnxU_RAM3 = 0x3FFD, LnxU_Video = 0x4FFD, LnxU_Reg = 0x5FFD;

        public static int KempstonMouseX = 0, KempstonMouseY = 0;
        public static byte KempstonMouseButtons = 0xFF;

        //"BGR/BWR/FULL COLOR"

        public static int SelectedColorMode = 0;     //0-original,1-tiny,2-monochrome
        public const int ColorModeOriginal = 0;
        public const int ColorModeTiny = 1;
        public const int ColorModeMonochrome = 2;
        public static bool UlaPlusPaletteEnable = false;

        // ULAplus
        public static bool ULAplusVideoReg = false;
        public static byte[] UlaPlusColors;

        public static int UlaPlus_SelectedReg = 0;
        public static bool UlaPlus_Reg64 = false;
        public static Bitmap PrinterPaper = null;     //FE3 printer

        private const int FDMA_Chans = 4;

        public static int[] VideoAdressTable = new int[192];

        /// <summary>
        /// BeamX runs from -48 up to the line wrap, and drawing happens only from 0.
        /// </summary>
        public static int BeamY = 0, BeamX = -48;                   // zaznam bodu/rasteru - jaky bod je renderovany

        public static byte[,] HGFXVideo = new byte[2, 640 * 240];
        /// <summary>
        /// One byte per pixel for the 720 x 576 modes, or four 360 x 288 chunky planes.
        /// </summary>
        public static byte[] HGFXVideoPAL = new byte[720 * 576];
        public static uint[] HGFX_IndexColors = new uint[256];

        public static int HGFX_enable_Version = 0;
        public static bool HGFX_On = false;
        public static int HGFX_VidAdr = 0;
        public static int HGFX_RegAdr = 0;
        public static int HGFX_IndexesAdr = 0;      //  256x 3 bytes


        public static int HGFX_OffsetX = 0, HGFX_OffsetY = 0;
        public static bool HGFX_LineMode = false;     // aktualizace videa : ZX - bitamp   lineMode - po dvou radcich
        public static int HGFX_WriteVideoram = 0;
        public static int HGFX_VisibleVideoram = 0;
        public static bool HGFX_CopyUnselectedVideoram = false;
        public static int HGFX_SourceVideoram = 0;
        public static bool HGFX_WindowsEnable = false;

        public static bool HGFX_AdvPos00 = true;
        public static bool HGFX_HiRes = true;			// pid
        public static int HGFX_Mode = 0;               // reset a 2 = plne vypnuto    1=nastaven zapis    0=mazano
        public static int HGFX_SelIndexColor = 0;
        public static int HGFX_SelPaperIndexColor = 0;
        public static int HGFX_FillMask = 0xFF;
        public static int HGFX_PlanarMask = 0xFF;
        public static bool HGFX_ZX2Index0 = true;
        public static bool HGFX_WriteToMemEnable = true;          // 1=zapisovat do videoram   0=blokovat zapisy do videoram
        public static int HGFX_ReadOffsetX = 0;             // pri ctei Videomemory.
        public static int HGFX_ReadOffsetY = 0;             // pokud je 0, cte se od leveho horni rohu , jinak se x a y pripocita
        public static int HGFX_HAM = 0;                    // 0 nic 1 - barva je dalsi pixelum, dokud neni zadana jina atransparentni
        public static bool HGFX_BorderInColorIndex0 = false;    //border bude barva indexK0?

        // NEW CONCEPT FOR ADDITIONAL HGFX FEATURES 
        public static int HGFX_WinX = 64, HGFX_WinY = 24, HGFX_WinW = 512, HGFX_WinH = 192;
        public static int HGFX_WinXraw = 64, HGFX_WinYraw = 24, HGFX_WinWraw = 512, HGFX_WinHraw = 192;

        // Fast IO shortcut Adresses.
        public static int FastDMA_PortAdr = 0x10000;
        public static int FLDIR_LengthT = 0;

        //flagy informujici o rezimech.
        public static bool FDMA24_active = false;

        //pomocne promenne a buffery
        public static int VR5 = 5;
        public static int HGFX_PlanarMaskTemp = 0xFF;

        public static FDMA_def[] FDMA_reg = new FDMA_def[FDMA_Chans];
        public static int FDMA_Sada = 0;
        public static int FDMA_LastSada = 0;
        public static int FDMA_ActiveChans = 1;
        public static int FLDIR_Prefs = 0;

        // knihovna fcni managementu HGFX videa.
        public static int HGFX_ResetBuffer_Pos = 153600;
        // knihovna fcni managementu zvuku.
        public static byte LastValPort254 = 0, LastValPort255 = 0;

        // pouzito pro detekce zmen rezimu videa
        private static int _graphicsMode = 0;

        // Nove zvrazni dleitou vlastnost - kdy nastala zmna
        public static bool GraphicsModeChangedInFrame = false;
        // emul vypadnu
        public static bool GraphicsModeEmul = false;


        public static int HRTCpaper = 0, HRTCink = 0;

        // MATH multiplicator workings  -r41
        public static long TimeCounterAcc = 0, TimeCounterCycleMark = 0;

        // Options from START
        public static bool FlashLoadSave = true;

        public static byte MHB_CWR = 0;

        //MHB GET A,B - Modular analog,digital ports
        public static byte MHB_A = 0, MHB_B = 0, MHB_C = 0;

        //RTC Clock

        private static byte RTC_CD = 0;
        private static byte RTC_CE = 0;
        private static byte RTC_CF = 0;
        private static DateTime RTC_OldTime = DateTime.Now;

        private static byte[] LineTable = new byte[192];
        public static uint[] ZXColorsUINT = new uint[16];
        public static int SelectedModel = -1;
        public static int RAMpagesTotal = -1;
        public static Thread CPUrun;
        public static bool AutoPlay = true;
        private static int SecTimA = 1, SecTimB = 1, SecTimC = 0;
        private static byte TapeSendByte = 0;
        public static int TapeBlockPosition = 0;
        private static int TapeBites = 0;
        public static int Mic = 0, Ear = 0;
        public static int OutputBeeperAudio = 0;
        public static bool FastLoadingEnabled = false;
        public static int TapeState = 0;
        public const int TapeStop = 0;
        public const int TapePlay = 1;
        public const int TapeRewindToStart = 2;
        public static double TapeBlockProcent = 0.0;
        public static TzxDef[] TapeBlocks = null;
        public static int TapeBlockNo = 0, TapeWaveGen = 0;
        public static int TapeTimer = 0;
        public static DateTime LoadTime;
        public static bool TapeAutoRewind = Properties.Settings.Default.TapeAutoRewind;

        private static uint C1Paper = 0, C1Ink = 0, C2Paper = 0, C2Ink = 0;
        private static Random RND = new Random();

        public static int SET4 = 0;
        /// <summary>
        /// T-state within the frame from which the interrupt is requested.
        /// </summary>
        public static int InterruptStart8 = 40;
        private static int BeamCounter = 0;
        public static byte LastByteUlaReading = 0xFF;
        private static int Save_DelkaHrany = 0;
        public static byte FlashTimer = 0;

        public static int HGFX_BeamY = 0;
        private const int PAL_TotalPixels = 720 * 576;


        /// <summary>
        /// 69,888 = 224 T-states x 312 lines, one 48K frame.
        /// </summary>
        private const int PAL_FrameTakts = 69888;

        private static int PAL_PixelsWritten = 0;
        public static int PAL_BeamX = 0, PAL_BeamY = 0;


        private static bool InterruptProbehl = false;
        private static uint HAMclr = 0;
        private static int FILLclr = 1;

        private static float Takts2 = 0;

        private static int HGFX_LastInterruptLine = -1;
        public static int TimingMachine = 0;

        private static int EINT_LastBeamY = -1;
        private static int EINT_LastPalBeamY = -1;

        // Override: pokud >= 0, pouit tuto konstantn barvu (i pro Grey mode, bez jasov)
        public static int HGFX_BorderOverride = -1;

        // Precomputed border color for current BorderColor value (avoids per-pixel recompute).
        // Updated in Ula_Beam_Sync at frame start.
        private static uint BorderCLR = 0;
        // 1/Hz multiplier reciprocal cached - read every Ula_Beam_Sync call.
        public static float invHz = 1f;

        // --- HGFX scrolling -------------------------------------------
        // Registry se zapisuji pres HGFX registry 0x18-0x1F (nenaruuje to HGFX_LineMode)
        public static int HGFX_ScrollXr = 0;
        public static int HGFX_ScrollYr = 0;
        public static int HGFX_ScrollWr = 0;
        public static int HGFX_ScrollHr = 0;

        // Latched hodnoty - konstantn na ploe po celou dobu radku
        private static int HGFX_SX = 0, HGFX_SY = 0, HGFX_SW = 0, HGFX_SH = 0;

        // Pro optimalizaci PAL renderingu: poskakovat jen pri scrollu
        public static bool HGFX_ScrollOn = false;

        // Latch se dl jen pri prechodu na novy radek/snimek (BeamY change).
        // -1 = "nikdy zatm latchovano" -> force latch, ob beamy nastaven.
        private static int HGFX_ScrollLatchY = -1;

        // --- MT timing estima (AND cost 0.088us ~= 6.2 T) ---
        public static float HGFX_MT_byteWrite = 0;

        // --- HGFX_Getbyte cache: kdy HGFX_Mode==3, BLIT cte len $00/$FF/meze masky. Pokud
        //     writen == cached, nastav vsechny DSTni pixely NAFFechnuty (stejne jako by to
        //     udelal jednotlivy write AND/OR per pixel) a vyhni se re-render runu.
        private static byte[] ColorCache = new byte[16];
        private static int ColorCacheB = -1;
        // BLIT speculation: 0.088->0.175 (odhad neni potreba - je to WRITE cost).
        public static float HGFX_MT_byteRead = 0;

        public static void Radastan_Reset()
        {
            RadasCtrl = 0;
            RadasOffset = 0;
            RadasOffsetHighNext = false;
            RadasPadding = 0;
            RadasPalBank = 0;
        }

        /// <summary>
        /// Offset writes alternate through one flip-flop: first the low 8 bits, then the high 6,
        /// for a 14-bit offset of at most 0x3FFF. Writing 0x34 then 0x12 after a reset gives
        /// 0x1234.
        /// </summary>
        public static void Radastan_WriteOffset(int Value)
        {
            if (!RadasOffsetHighNext)
                RadasOffset = (RadasOffset & 0x3F00) | (Value & 0xFF);
            else
                RadasOffset = (RadasOffset & 0x00FF) | ((Value & 0x3F) << 8);

            RadasOffsetHighNext = !RadasOffsetHighNext;
        }

        /// <summary>
        /// Reads step the same flip-flop as writes, so a read between two writes changes which half
        /// the next write lands in.
        /// </summary>
        public static int Radastan_ReadOffset()
        {
            int outV = RadasOffsetHighNext ? ((RadasOffset >> 8) & 0x3F) : (RadasOffset & 0xFF);
            RadasOffsetHighNext = !RadasOffsetHighNext;
            return outV;
        }

        /// <summary>
        /// Size of the active drawing buffer per mode: 393,120 pixels for mode 6, 414,720 for mode
        /// 7, 103,680 for the 360 x 288 chunky modes 8 and 9, and 153,600 (one 640 x 240 plane)
        /// otherwise.
        /// </summary>
        public static int HGFX_FastBufferBound()
        {
            switch (GraphicsMode)
            {
                case 6:
                    return 720 * 546;
                case 7:
                    return PAL_TotalPixels;
                case 8:
                case 9:
                    return 360 * 288;
                default:
                    return 640 * 240;
            }
        }
        // Pomocna metoda pro aktualizaci seswitchuntu - Pokud se rezim fakt zmeni, nastavi se priznak
        public static int GraphicsMode
        {
            get { return _graphicsMode; }
            // The flag is raised only on a real change; assigning the current mode leaves it
            // alone.
            set
            {
                if (_graphicsMode != value)
                {
                    _graphicsMode = value;
                    GraphicsModeChangedInFrame = true;
                }
            }
        }

        /// <summary>
        /// Returns the time-counter step per CPU cycle, 32 divided by the multiplier.
        /// ModelSpectrumTroller80 and ModelSpectrumLamac528 are used here only for their values 32
        /// and 16. Multiplier 6 gives 5 (integer 32 / 6). Any other value uses integer division
        /// clamped to at least 1, so 3 gives 10 and 64 gives 1.
        /// </summary>
        public static int TimeCounterDivider(int Multiplier)
        {
            switch (Multiplier)
            {
                case 1:
                    return ModelSpectrumTroller80;
                case 2:
                    return ModelSpectrumLamac528;
                case 4:
                    return 8;
                case 6:
                    return 5;
                case 8:
                    return 4;
                default:
                    return Math.Max(1, ModelSpectrumTroller80 / Multiplier);
            }
        }

        public static long GetTimeCounter()
        {
            // The count is what was folded in so far plus the CPU cycles since the last mark,
            // times the divider for the current multiplier. At multiplier 1 each cycle adds 32 and
            // at multiplier 4 it adds 8, so the counter moves at the same rate per base-clock
            // T-state whatever the turbo.
            return TimeCounterAcc + (Z80.CycleAll - TimeCounterCycleMark) * TimeCounterDivider(Z80.Hz_multiplierX);
        }

        public static void ChangeHZ(int Multiplier)
        {
            // Fold the cycles run under the old multiplier into the accumulator and move the mark
            // before switching. Without this the new divider would be applied back to every cycle
            // since the previous mark.
            TimeCounterAcc = GetTimeCounter();
            TimeCounterCycleMark = Z80.CycleAll;
            Z80.Hz_multiplierX = Multiplier;
            // invHz is the only cached reciprocal of the multiplier, and Ula_Beam_Sync scales
            // every call by it, so the multiplier must be changed through this method to keep beam
            // timing and the time counter in step.
            invHz = 1f / (float)Z80.Hz_multiplierX;
        }

        public static void HGFX_Reset()
        {
            int i;

            Z80.HGFX_FastMode = 0; //vypnuti borderu,registru,stavnich adres

            FDMA_reg[0] = new FDMA_def();
            FDMA_reg[1] = new FDMA_def();
            FDMA_reg[2] = new FDMA_def();
            FDMA_reg[3] = new FDMA_def();
            FDMA_ActiveChans = 1;

            gZXI_Ports[ModelSpectrumSparrow48] = 0;


            HGFX_On = false;
            HGFX_VidAdr = 0x4000;
            HGFX_RegAdr = 0x5B00;
            HGFX_IndexesAdr = 0x5C00;
            HGFX_OffsetX = 0; HGFX_OffsetY = 0;
            HGFX_LineMode = false;

            HGFX_WriteVideoram = 0;
            HGFX_VisibleVideoram = 0;
            HGFX_CopyUnselectedVideoram = false;
            HGFX_AdvPos00 = true;
            HGFX_Mode = 1;
            HGFX_SelIndexColor = 0;
            HGFX_SelPaperIndexColor = 0;

            HGFX_FillMask = 0xFF;
            HGFX_PlanarMask = 0xFF;
            HGFX_BorderInColorIndex0 = false;
            HGFX_ZX2Index0 = true;
            HGFX_HAM = 0x00;
            HGFX_ReadOffsetX = 0; HGFX_ReadOffsetY = 0;
            HGFX_AdvPos00 = true;
            HGFX_HiRes = false;

            FLDIR_LengthT = 0;

            for (i = 0; i < (640 * 240); i++)
            {
                HGFXVideo[0, i] = 0;
                HGFXVideo[1, i] = 0;
            }
            Array.Clear(HGFXVideoPAL, 0, HGFXVideoPAL.Length);

            for (i = 0; i < HGFX_IndexColors.Length; i++)
            {
                HGFX_IndexColors[i] = 0;
            }

            HGFX_ResetBuffer_Pos = 640 * 240;
            HGFX_LineInterrupt = 0;
            HGFX_ScrollReset();
            HGFX_ChunkyTransparency = false;
        }

        public static byte ReadPort(int Port, int Mask)
        {
            // Full 16-bit port, high byte from Mask and low byte from Port, so 0xFF3B means Mask
            // 0xFF and Port 0x3B. Port 0xE3 is answered first, from Element's Div_ControlRegister,
            // for every model.
            int MaskPort = (Mask << 8) + Port;
            // GL05 - eLeMeNT     Index cteni
            if ((Port == 0xE3))
                return Div_ControlRegister;

            //KEMPSTON mouse.  Button=FADF, X=FBDF, Y=FFDF
            if (Port == 0xDF)
            {
                // Mouse axes report a quarter of the host-side coordinate cut to a byte, so X 1000
                // reads as 250 and values wrap past 1023.
                if (Mask == 0xFB)
                    return (byte)(KempstonMouseX / 4);
                // Y is inverted by XOR with 0xFF.
                if (Mask == 0xFF)
                    return (byte)(((byte)(KempstonMouseY / 4)) ^ 0xFF);
                if (Mask == 0xFA)
                    return KempstonMouseButtons;
            }

            // Keyboard: every zero bit in the high byte selects one half-row, and the selected
            // rows are ANDed, so several rows can be scanned in one read. Each Keyb_ byte is 0xFF
            // with no key down, and a pressed key clears its bit in the low five.
            if (Port == 0xFE)
            {
                //KEYB INPUT COLECTOR
                portCheckA++;
                // Both counters count port 0xFE reads. UlaSync divides the clock by them to decide
                // whether a program is polling the tape, then sets them back to 1.
                portCheckB++;
                XNA.KeyboardRead = true;
                byte result = 0x1F;

                if ((Mask & 1) == 0)
                    result &= Keyb_FE;
                if ((Mask & 2) == 0)
                    result &= Keyb_FD;
                if ((Mask & 4) == 0)
                    result &= Keyb_FB;
                if ((Mask & 8) == 0)
                    result &= Keyb_F7;
                if ((Mask & 16) == 0)
                    result &= Keyb_EF;
                if ((Mask & 32) == 0)
                    result &= Keyb_DF;
                if ((Mask & 64) == 0)
                    result &= Keyb_BF;
                if ((Mask & 128) == 0)
                    result &= Keyb_7F;
                result |= (byte)Mic;
                result |= (byte)Ear;
                // Bits 7 and 5 are inverted after Mic and Ear are merged in. With no key down and
                // both levels 0 the result is 0x1F ^ 0xA0 = 0xBF. With Ear 64 it is 0xFF. With the
                // tape high (Mic 64, Ear 32) it is 0x7F ^ 0xA0 = 0xDF.
                result ^= 0xA0;
                return result;
            }

            // ULA+ data port: register 64 reads back only the palette-enable flag, and every other
            // register reads the palette entry given by its low six bits.
            if (UlaPlusPaletteEnable)
            {
                if (MaskPort == 0xFF3B)
                {
                    if (UlaPlus_SelectedReg == 64)
                        return (byte)(UlaPlus_Reg64 ? 1 : 0);
                    else
                        return UlaPlusColors[UlaPlus_SelectedReg & 0x3F];
                }
            }

            // MB03 and Element return -1 for ports they do not own; any other value they return
            // wins over every handler below.
            if (MB03.Enable)
            {
                int val2 = MB03.ReadPort(Mask, Port);
                if (val2 != -1)
                    return (byte)val2;
            }

            // ELEMENT HARDWARE
            if (SelectedModel == ModelElement)
            {
                int ret = Element.ReadPort(Mask, Port);
                if (ret != -1)
                    return (byte)ret;
            }

            // Troller100
            if (BT100controler.Enabled && ((MHB_CWR & 0xE4) == 128))
            {
                // This runs only when the control word ANDed with 0xE4 equals 0x80, that is bit 7
                // set and bits 2, 5 and 6 clear. A set direction bit marks a field as input, and
                // only input fields take the controller's value: bit 0 the low nibble of C, bit 3
                // its high nibble, bit 1 port B and bit 4 port A.
                byte value = (byte)BT100controler.PortIn(Port);

                switch (Port)
                {
                    //MHB C register
                    case 95:
                        if ((MHB_CWR & 1) != 0)
                        {
                            MHB_C &= 0xF0;
                            MHB_C |= (byte)(value & 15);
                        }
                        if ((MHB_CWR & 8) != 0)
                        {
                            MHB_C &= 15;
                            MHB_C |= (byte)(value & 240);
                        }
                        break;
                    //MHB B register
                    case 63:
                        if ((MHB_CWR & 2) != 0)
                        {
                            MHB_B = value;
                        }
                        break;
                    default:
                        //MHB A register
                        if ((MHB_CWR & 16) != 0)
                        {
                            MHB_A = value;
                        }
                        break;
                }
            }

            // The latched MHB registers answer whether or not a controller is attached.
            if (Port == 0x1F)
                return MHB_A;
            if (Port == 0x3F)
                return MHB_B;
            if (Port == 0x5F)
                return MHB_C;
            if (Port == 0x7F)
                return MHB_CWR;

            if (TimexVideoEnable && (Port == 0xFF))
                return (byte)TimexVideoMode;

            if (AYchip_Enable)
            {
                // Both the full port 0xFFFD and a bare 0x00FF (Mask 0) read the selected AY
                // register.
                if ((MaskPort == 0xFFFD) || (MaskPort == 0xFF))
                    return (byte)Audio.AY_ReadPort();
            }

            if (D80.Enable)
            {
                switch (Port)
                {
                    case 0x81:
                    case 0x83:
                    case 0x85:
                    case 0x87:
                        // Ports 0x81, 0x83, 0x85 and 0x87 map to controller registers 0 to 3
                        // through (Port >> 1) & 3.
                        return WD2797.Read((Port >> 1) & 3);
                }
            }

            // READ DMA setting Port11
            if ((DMA.DMA_enable) && (Port == DMA_Port))
                return DMA.DMA_IN;

            if (RTC_enable || LMN128)
            {
                // The clock answers on low byte RTC_PortL when the top nibble of the high byte
                // equals RTC_PortH, and the bottom nibble selects the register. With the defaults,
                // port 0xCDEF reads register 13.
                if (Port == RTC_PortL && RTC_PortH == (Mask & 0xF0))
                    return RTC_Read(Mask & 0xF);
            }

            // LMN128 also exposes the clock on port 0x03, with the register in the low nibble of
            // the high byte and no RTC_PortH check.
            if (LMN128 && (Port == 0x03))
                return RTC_Read(Mask & 0xF);

            // DivIDE takes 0xBB and 0xB3 before the GS block below, so with both enabled GS never
            // sees those reads.
            if (DivIDE.Enable)
            {
                if (Port == 0xA3)
                    return IDE.RegR_163();
                if (Port == 0xA7)
                    return IDE.RegR_167();
                if (Port == 0xAB)
                    return IDE.RegR_171();
                if (Port == 0xAF)
                    return IDE.RegR_175();
                if (Port == 0xB3)
                    return IDE.RegR_179();
                if (Port == 0xB7)
                    return IDE.RegR_183();
                if (Port == 0xBB)
                    return IDE.RegR_187();
                if (Port == 0xBF)
                    return IDE.RegR_191();
            }

            // ---------------------------------------------------------------------------
            //  GS Port
            // ---------------------------------------------------------------------------
            if (GS_Z80.Enable)
            {
                if (Port == 0xBB)
                    return GS_Z80.IOport[4];
                if (Port == 0xB3)
                {
                    // Reading the GS data port clears bit 7 of its status byte; writing port 0xB3
                    // sets it again.
                    byte data = GS_Z80.IOport[3];
                    GS_Z80.IOport[4] &= 127;
                    return data;
                }
            }

            // Unclaimed ports return the last byte the beam fetched: 0 while paper is drawn and
            // 0xFF on the border.
            return LastByteUlaReading;
        }

        public static void WritePort(int Port, byte Value, int Mask)
        {
            int MaskPort = (Mask << 8) + Port;

            if (Port == 0xFF)
            {
                // Port 0xFF writes do not return, so the handlers further down still see them.
                LastValPort255 = Value;
                switch (SelectedModel)
                {
                    case ModelDidaktikGama192:
                        // Only bit 0 is kept. Set, slot 2 maps page 11 and, if RAMpage is even,
                        // slot 3 maps 10 + (RAMpage & 7) / 2, so RAMpage 4 gives page 12. Clear,
                        // slot 2 maps page 2 and slot 3 maps (RAMpage & 7) / 2.
                        Port255 = (byte)(Value & 1);

                        if ((Port255 & 1) == 1)
                        {
                            Z80.RamMap[2] = 11;

                            if ((RAMpage & 1) == 0)
                                Z80.RamMap[3] = 10 + ((RAMpage & 0x7) >> 1);
                        }
                        else
                        {
                            Z80.RamMap[2] = 2;
                            if ((RAMpage & 1) == 0)
                                Z80.RamMap[3] = (RAMpage & 0x7) >> 1;
                        }
                        break;
                    case ModelSpectrumTroller80:
                        TrollerReg = true;
                        break;
                    default:
                        // Mask 0 writes an SAA data byte and Mask 1 selects its register; under
                        // MB03 only while bit 2 of its port 1 is set.
                        if (Audio.SAA_Enable)
                        {
                            if (MB03.Enable)
                            {
                                if ((MB03.mZXI_Ports[1] & 4) == 4)
                                {
                                    if (Mask == 0)
                                        Audio.SAA.WriteRegister(Value);
                                    else
                                    {
                                        if (Mask == 1)
                                            Audio.SAA.WriteSelectRegister(Value);
                                    }
                                }
                            }
                            else
                            {
                                if (Mask == 0)
                                    Audio.SAA.WriteRegister(Value);
                                else
                                {
                                    if (Mask == 1)
                                        Audio.SAA.WriteSelectRegister(Value);
                                }
                            }
                        }

                        if (TimexVideoEnable)
                        {
                            // Ink is bits 3-5 of the value made bright, and paper is its
                            // complement, since ^ binds tighter than |. Value 0x08 gives ink 9 and
                            // paper (9 ^ 7) | 8 = 14.
                            TimexVideoMode = Value;
                            TimexColInk = ((Value & 0x38) >> 3) | 8;
                            TimexColPaper = TimexColInk ^ 7 | 8;
                        }
                        break;
                }
            }

            if (Port == 0xFE)
            {
                LastValPort254 = Value;
                // Bits 0-2 set the border, bit 4 the speaker and Ear level, bit 3 the mic.
                // OutputBeeperAudio takes 16 for the speaker, and 8 for the mic only when tape
                // sound is enabled.
                BorderColor = (byte)(Value & 7);

                if ((Value & 16) == 0)
                {
                    Ear = 0;
                    OutputBeeperAudio = 0;
                }
                else
                {
                    Ear = 64;
                    OutputBeeperAudio = 16;
                }

                if (Audio.TapeSoundEnable && ((Value & 8) != 0))
                    OutputBeeperAudio |= 8;

                if (AudioRecord)
                {
                    // Recording reacts only to changes of bit 3; each change closes the edge whose
                    // length Ula_Beam_Sync has been summing in Save_DelkaHrany.
                    bool new_Hrana = (Value & 8) != 0;

                    if (Save_Hrana != new_Hrana)
                    {
                        Save_Hrana = new_Hrana;
                        RecordWorker();
                    }
                }
                // Port 0xFE writes end here; no other device sees them.
                return;
            }
            if (Port == 0x7F)
            {
                // With bit 7 clear the value sets or clears one bit of MHB C: bits 1-3 pick the
                // bit and bit 0 gives its state, so 0x07 sets bit 3 and 0x06 clears it. With bit 7
                // set the value becomes the control word.
                if ((Value & 128) == 0)
                {
                    byte x = 1;
                    byte xx = (byte)(Value >> 1);

                    xx &= 7;

                    x <<= xx;
                    byte xxx = (byte)(x ^ 0xFF);

                    MHB_C &= xxx;
                    if ((Value & 1) != 0)
                        MHB_C |= x;
                }
                else
                {
                    MHB_CWR = Value;
                    if (BT100controler.Enabled)
                        BT100controler.PortOut(Port, Value);
                }
            }

            // In the same mode, output fields take the written value: a field is written only
            // while its direction bit is clear, the opposite of the read path.
            if ((MHB_CWR & 0xE4) == 128)
            {
                switch (Port)       // 5F
                {
                    case 95:
                        if ((MHB_CWR & 1) == 0)
                        {
                            MHB_C &= 0xF0;
                            MHB_C |= (byte)(Value & 0x0F);
                        }
                        if ((MHB_CWR & 8) == 0)
                        {
                            MHB_C &= 0x0F;
                            MHB_C |= (byte)(Value & 0xF0);
                        }
                        if (BT100controler.Enabled)
                            BT100controler.PortOut(Port, Value);
                        break;
                    case 63:		// 3F
                        if ((MHB_CWR & 2) == 0)
                        {
                            MHB_B = Value;
                            if (BT100controler.Enabled)
                                BT100controler.PortOut(Port, Value);
                        }
                        break;
                    case 31:		// 1F
                        if ((MHB_CWR & 16) == 0)
                        {
                            MHB_A = Value;
                            if (BT100controler.Enabled)
                                BT100controler.PortOut(Port, Value);
                        }
                        break;
                }
            }

            //Turbo Sound - AY port select
            if (Audio.TurboSound_Enable && (MaskPort == 0xFFFD))
            {
                if (Value >= 253)
                {
                    // Values 253 to 255 on 0xFFFD select a TurboSound chip instead of an AY
                    // register: 255 gives chip 0, 254 chip 1 and 253 chip 2, and the write stops
                    // here. 252 and below fall through as a register select.
                    Audio.TurboSound_chip_sel = (3 - (Value & 0x3));

                    return;
                }
            }

            //AY chip register write
            if (AYchip_Enable)
            {
                if (Port == 0xFD)
                {
                    // Bit 6 of the high byte separates the data port (clear, sent as 0xBF) from
                    // the register-select port (set, sent as 0xFD).
                    if ((Mask & 64) == 0)
                        Audio.AY_WritePort(0xBF, Value);
                    if ((Mask & 64) == 64)
                        Audio.AY_WritePort(0xFD, Value);
                }
            }

            // Bits 7-6 of the high byte; 0x40 is the 7FFD decode used below.
            int mask00 = (Mask & 0xC0);

            if (Port == 0xF7)
            {
                if ((Mask == 0xEF) && (SelectedModel == ModelElement))
                {
                    if (Element.eZXI_Ports[0] == 7)
                    {
                        // EFF7 is latched only on Element while its port 0 mode is 7; the 7FFD
                        // decoding below reads its bits 1 and 2.
                        PortEFF7 = Value;
                    }
                }
            }

            //7FFD: Memory change
            if ((Port == 0xFD) && (mask00 == 0x40) && (Value != 127) && (!RamPage128Blocked))
            {
                // Paging writes are taken only with bits 7-6 of the high byte equal to 01, a value
                // other than 127, and no lock. Port7FFD is stored before the model check, so it
                // tracks the last such write on every model.
                Port7FFD = Value;     // zaloha 128 portu

                if ((MB03.Enable || (SelectedModel == ModelElement)))
                {
                    // In GigaScreen mode 3 only a change of bit 3, the screen select, flags the
                    // multicolor switch. Previous7FFD starts at 255, so the first write always
                    // counts.
                    if ((GigaScreen == 3) && (Previous7FFD != (Value & 8)))
                    {
                        XNA.Multicolor_change = true;
                        Previous7FFD = (byte)(Value & 8);
                    }
                }

                if ((SelectedModel == ModelSpectrum128) || (SelectedModel == ModelDidaktikGama192) || ((SelectedModel == ModelElement) && (TimingMachine != ModelSpectrum48)))
                {
                    Last7FFD = Value;       // Backup memory 128 port
                    // The low three bits pick the RAM page for slot 3. Bit 5 sets the lock, after
                    // which the decode above rejects further writes until a reset clears
                    // RamPage128Blocked.
                    RAMpage = Value & 7;

                    // eLeMeNT 0x7FFD
                    if ((SelectedModel == ModelElement) && (TimingMachine != ModelSpectrum48))
                    {
                        switch (Element.eZXI_Ports[0])
                        {
                            case 6:
                                // Mode 6 adds bits 6-7 as page bits 3-4: value 0xC3 gives 3 | 0x18
                                // = 27.
                                RAMpage |= ((Value & 0xC0) >> 3);
                                if ((Value & 0x20) != 0)
                                    RamPage128Blocked = true;
                                break;
                            case 7:
                                // Mode 7 uses bits 5-7 as page bits 3-5 unless EFF7 bit 2 is set,
                                // so value 0x27 gives 7 | 8 = 15. Because bit 5 is then a page
                                // bit, it locks paging only while EFF7 bit 1 is set.
                                if ((PortEFF7 & 4) == 0)
                                    RAMpage |= ((Value & 0xE0) >> 2);
                                if (((Value & 0x20) != 0) && (Element.eZXI_Ports[0] == 7) && ((PortEFF7 & 2) == 2))
                                    RamPage128Blocked = true;
                                break;
                            default:
                                if ((Value & 0x20) != 0)
                                    RamPage128Blocked = true;
                                break;
                        }
                    }
                    else
                    {
                        if ((Value & 0x20) != 0)
                            RamPage128Blocked = true;
                    }

                    // Slot 3 takes the computed page before the Gama 192 rule below can replace
                    // it.
                    Z80.RamMap[3] = RAMpage;

                    if (SelectedModel == ModelDidaktikGama192)
                    {
                        // With port 0xFF bit 0 set, slot 2 shows page 11 and an even 7FFD value
                        // maps slot 3 to 10 + (value & 7) / 2.
                        if ((Port255 & 1) == 1)
                        {
                            Z80.RamMap[2] = 11;

                            if ((Value & 1) == 0)
                                Z80.RamMap[3] = 10 + ((Value & 0x7) >> 1);
                        }
                        else
                            Z80.RamMap[2] = 2;
                    }

                    // Bit 4 chooses the ROM in slot 0, page 8 (ZX128ROMa) or page 9 (ZX128ROMb).
                    // Element flash areas 5 and above are left alone.
                    if ((Value & 16) == 0)
                    {
                        Z80.RamMap[0] = 8;              // page 8
                                                        // eLeMeNT 0x7FFD Flash area part 1
                        if ((Element.eZXI_Ports[0] != 0) && (Element.FlashArea < 5))
                            Element.FlashArea = 0;
                    }
                    else
                    {
                        Z80.RamMap[0] = 9;              // page 9
                                                        // eLeMeNT 0x7FFD Flash area part 2
                        if ((Element.eZXI_Ports[0] != 0) && (Element.FlashArea < 5))
                            Element.FlashArea = 1;
                    }

                    // Bit 3 selects the displayed screen, page VR5 or page 7; VRAM_Change is
                    // raised only when the page really changes.
                    if ((Value & 8) == 0)
                    {
                        if (VideoPage != VR5)
                        {
                            VideoPage = VR5;
                            VRAM_Change = true;
                        }
                    }
                    else
                    {
                        if (VideoPage != 7)
                        {
                            VideoPage = 7;
                            VRAM_Change = true;
                        }
                    }
                }
            }

            if (SelectedModel == ModelSpectrumLamac528)
            {
                // Lamac decodes every write with low byte 0xFD, whatever the high byte.
                if (Port == 0xFD)
                    MemoryExpansionLamac(Value);
            }

            // FDC Disk
            if (D80.Enable)
            {
                switch (Port)
                {
                    case 0x81:
                    case 0x83:
                    case 0x85:
                    case 0x87:
                        WD2797.Write((Port >> 1) & 3, Value);
                        break;
                    case 0x89:
                        D80.WritePort137(Value);
                        break;
                }
            }

            if ((Audio.Covox_Enable) && ((MB03.Enable && ((MB03.mZXI_Ports[1] & 8) != 0))
                || ((SelectedModel == ModelElement) && ((Element.eZXI_Ports[2] & 4) != 0))))
            {
                switch (Port)
                {
                    case 0xF:
                    case 0x1F:
                        // Covox samples are widened to 16 bits by shifting left 8. Ports 0x0F and
                        // 0x1F feed the left channel, 0x4F and 0x5F the right and 0x3F both; 0x1F
                        // and 0x3F have also gone through the MHB handling above.
                        Audio.CovoxL = Value << 8;
                        break;
                    case 0x3F:
                        Audio.CovoxL = Value << 8;
                        Audio.CovoxR = Value << 8;
                        break;
                    case 0x4F:
                    case 0x5F:
                        Audio.CovoxR = Value << 8;
                        break;
                }
            }

            if (((DMA.DMA_enable) && (Port == 11)))
                DMA.WritePort(Value);

            // Vlastnost UlaPlus
            if (UlaPlusPaletteEnable)
            {
                // ULA+: 0xBF3B selects a register. With ULAplusVideoReg set, selecting one in the
                // 64-127 group also sets the Timex video mode from its low six bits.
                switch (MaskPort)
                {
                    //Zvoleni registru
                    case 0xBF3B:
                        UlaPlus_SelectedReg = Value;
                        if (ULAplusVideoReg && ((Value & 0xC0) == 64))
                            TimexVideoMode = Value & 0x3F;
                        break;
                    //Zapsani do pametoveho registru
                    case 0x3B:
                    case 0xFF3B:
                        // Data writes to 0xFF3B or 0x003B go to the enable flag for the 64-127
                        // group or to palette entry (register & 0x3F), then return so no other
                        // device sees them.
                        if ((UlaPlus_SelectedReg & 0xC0) == 64)
                            UlaPlus_Reg64 = (Value & 1) != 0;
                        else
                            UlaPlusColors[UlaPlus_SelectedReg & 0x3F] = Value;
                        return;
                }
            }

            if (RTC_enable || LMN128)
            {
                if (Port == RTC_PortL && RTC_PortH == (Mask & 0xF0))
                    RTC_Write((Mask & 0xF), Value);
            }

            if (LMN128 && (Port == 0x03))
                RTC_Write((Mask & 0xF), Value);

            if (DivIDE.Enable)
            {
                if (Port == 0xE3)
                    DivIDE.Port_ConReg(Value);

                if (Port == 0xA3)
                    IDE.RegW_163(Value);
                if (Port == 0xA7)
                    IDE.RegW_167(Value);
                if (Port == 0xAB)
                    IDE.RegW_171(Value);
                if (Port == 0xAF)
                    IDE.RegW_175(Value);
                if (Port == 0xB3)
                    IDE.RegW_179(Value);
                if (Port == 0xB7)
                    IDE.RegW_183(Value);
                if (Port == 0xBB)
                    IDE.RegW_187(Value);
                if (Port == 0xBF)
                    IDE.RegW_191(Value);
            }

            switch (SelectedModel)
            {
                case 4:
                    // The case labels are the model values 4 and 64. On the Gama, writes to 0x7F
                    // or 0x5F re-read MHB C bit 0, which switches slots 2 and 3 between pages 4/5
                    // and 2/3; Element applies the same rule in its mode 9.
                    if ((Port == 127) || (Port == 95))    // MHB C register   7F resp. 5F
                    {
                        if ((MHB_C & 1) == 1)
                        {
                            Z80.RamMap[2] = 4;
                            Z80.RamMap[3] = 5;
                        }
                        else
                        {
                            Z80.RamMap[2] = 2;
                            Z80.RamMap[3] = 3;
                        }
                    }
                    break;
                case ModelElement:
                    if (Element.eZXI_Ports[0] == 9)
                    {
                        if ((Port == 127) || (Port == 95))    // MHB C register   7F resp. 5F
                        {
                            if ((MHB_C & 1) == 1)
                            {
                                Z80.RamMap[2] = 4;
                                Z80.RamMap[3] = 5;
                            }
                            else
                            {
                                Z80.RamMap[2] = 2;
                                Z80.RamMap[3] = 3;
                            }
                        }
                    }
                    break;
                case 64:
                    if (Port == 0xD5)//0xD5
                    {
                        // Sparrow: port 0xD5 maps one of the ROM pages 0-7 into slot 0 by its low
                        // three bits.
                        Z80.RamMap[0] = (Value & 7);
                    }
                    break;
            }

            // MB03 and Element see every write that has not returned earlier, including ports
            // already handled above.
            if (MB03.Enable)
                MB03.WritePort(Mask, Port, Value);

            if (SelectedModel == ModelElement)
                Element.WritePort(Mask, Port, Value);




            if (GS_Z80.Enable)
            {
                if (Port == 0xBB)
                {
                    // A command byte sets bit 0 of the GS status byte, and every command except 50
                    // and 54 also wakes the GS CPU.
                    GS_Z80.IOport[1] = Value;
                    GS_Z80.IOport[4] |= 1;
                    switch (Value)
                    {
                        case 50:
                            {
                                break;
                            }
                        case 54:
                            {
                                break;
                            }
                        default:
                            {
                                GS_Z80.GS_Activate();
                                break;
                            }
                    }
                    return;
                }
                if (Port == 0xB3)
                {
                    GS_Z80.IOport[2] = Value;
                    GS_Z80.IOport[4] |= 128;
                    return;
                }
            }
        }

        public static void MemoryExpansionLamac(int Port253value)
        {
            LamacReg = Port253value;
            // Bit 7 clear maps ROM page 33 and video page 32 into the two low slots. With it set,
            // a 16K pair is chosen by bits 4-6 plus bit 3 as page bit 3: value 0x9A gives page 1 |
            // 8 = 9 and slots 18 and 19. Pages 0-15 reach banks 0-31, below 32 and 33.
            if ((Port253value & 128) == 0)
            {
                Z80.RamMap[0] = 33;
                Z80.RamMap[1] = 32;
            }
            else
            {
                RAMpage = (Port253value >> 4) & 7;
                RAMpage |= (Port253value & 8);
                Z80.RamMap[0] = RAMpage * 2;
                Z80.RamMap[1] = (RAMpage * 2) + 1;
            }
        }

        private static void RTC_Init()   // port 7,15
        {
            // Power-on state of registers 13-15; CF bit 2 set selects the 24-hour format in
            // RTC_Read.
            RTC_CD = 2;
            RTC_CE = 0;
            RTC_CF = 4;
        }

        private static void RTC_Write(int Register, int value)
        {
            // Register 13: writing bit 2 as 0 sets status bit 2. Bit 1 written as 1 keeps only
            // status bits 0, 2 and 3; written as 0 it sets status bit 1.
            if ((Register == 13) && ((value & 4) == 0))
                RTC_CD |= 4;

            if ((Register == 13) && ((value & 2) == 2))
                RTC_CD &= 0x0D;
            else if ((Register == 13) && ((value & 2) == 0))
                RTC_CD |= (2);
            else if (Register == 14)
                RTC_CE = (byte)value;
            else if (Register == 15)
                RTC_CF = (byte)value;
        }

        private static byte RTC_Read(int Register)
        {
            switch (Register)
            {
                case 0xD:
                    // Status bit 2 is raised only while CE bits 0-1 equal 2, once the period
                    // chosen by CE bits 2-3 has passed since the previous read: one second for 4,
                    // a minute for 8, an hour for 12 and 15 ms otherwise. Each such read restarts
                    // the period whether or not it had elapsed.
                    if ((RTC_CE & 0x3) == 2)
                    {
                        TimeSpan time = DateTime.Now - RTC_OldTime;

                        switch (RTC_CE & 0xC)
                        {
                            case 4:
                                if (time.Seconds >= 1)
                                    RTC_CD |= 4;
                                RTC_OldTime = DateTime.Now;
                                break;
                            case 8:
                                if (time.TotalMinutes >= 1)
                                    RTC_CD |= 4;
                                RTC_OldTime = DateTime.Now;
                                break;
                            case 12:
                                if (time.TotalHours >= 1)
                                    RTC_CD |= 4;
                                RTC_OldTime = DateTime.Now;
                                break;
                            default:
                                if (time.TotalMilliseconds >= 15)
                                    RTC_CD |= 4;
                                RTC_OldTime = DateTime.Now;
                                break;
                        }
                    }
                    return RTC_CD;
                case 0xE:
                    return RTC_CE;
                case 0xF:
                    return RTC_CF;
                //SEKUNDY
                case 0:
                    // Time registers hold one decimal digit each, units in even and tens in odd
                    // registers: at 47 seconds register 0 reads 7 and register 1 reads 4.
                    int SecD = DateTime.Now.Second;
                    int SecU = SecD / 10;
                    SecD -= SecU * 10;
                    return (byte)SecD;
                case 1:
                    int SecD2 = DateTime.Now.Second / 10;
                    return (byte)SecD2;
                //MINUTY
                case 2:
                    int MinD = DateTime.Now.Minute;
                    int MinU = MinD / 10;
                    MinD -= MinU * 10;
                    return (byte)MinD;
                case 3:
                    int MinD2 = DateTime.Now.Minute / 10;
                    return (byte)MinD2;
                //HODINY
                case 4:
                    int HourD = DateTime.Now.Hour;
                    // Without CF bit 2 the hour goes through the 12-hour table, where 0 and 12
                    // both become 12.
                    if ((RTC_CF & 4) == 0)
                        HourD = AmPm[HourD];
                    int HourU = HourD / 10;
                    HourD -= HourU * 10;
                    return (byte)HourD;
                case 5:
                    int HourD2 = DateTime.Now.Hour;
                    if ((RTC_CF & 4) == 4)
                        return (byte)(HourD2 / 10);
                    else
                    {
                        // In 12-hour mode bit 3 of the tens digit flags the afternoon: 15:00 gives
                        // register 4 = 3 and register 5 = 0 | 8 = 8.
                        byte val = (byte)(AmPm[HourD2] / 10);
                        if (HourD2 >= 12)
                            val |= 8;
                        return val;
                    }
                //DENV MESICI
                case 6:
                    int DayD = DateTime.Now.Day;
                    int DayU = DayD / 10;
                    DayD -= DayU * 10;
                    return (byte)DayD;
                case 7:
                    int DayD2 = DateTime.Now.Day / 10;
                    return (byte)DayD2;
                //MESICE
                case 8:
                    int MonthD = DateTime.Now.Month;
                    int MonthU = MonthD / 10;
                    MonthD -= MonthU * 10;
                    return (byte)MonthD;
                case 9:
                    int MonthD2 = DateTime.Now.Month / 10;
                    return (byte)MonthD2;
                //ROKY
                case 10:
                    int YearD = DateTime.Now.Year;
                    int YearU = YearD / 10;
                    YearD -= YearU * 10;
                    return (byte)YearD;
                case 11:
                    // Only the tens digit of the year is returned, so a year ending in 47 reads 7
                    // in register 10 and 4 in register 11.
                    int YearD2 = DateTime.Now.Year / 10;
                    int YearU2 = YearD2 / 10;
                    YearD2 -= YearU2 * 10;
                    return (byte)YearD2;
                //DNY V TYDNU
                case 12:
                    switch (DateTime.Now.DayOfWeek)
                    {
                        case DayOfWeek.Monday:
                            return 1;
                        case DayOfWeek.Tuesday:
                            return 2;
                        case DayOfWeek.Wednesday:
                            return 3;
                        case DayOfWeek.Thursday:
                            return 4;
                        case DayOfWeek.Friday:
                            return 5;
                        case DayOfWeek.Saturday:
                            return 6;
                    }
                    // Sunday has no case and reads as 0; Monday to Saturday read 1 to 6.
                    return 0x0;
            }
            return 0x0;
        }

        public static void TrollerRamChange()
        {
            if (Port255 == 0)
            {
                Z80.RamMap[0] = 0;
                Z80.RamMap[1] = 1;
            }
            else
            {
                Z80.RamMap[0] = 4;
                Z80.RamMap[1] = 5;
            }
        }

        public static void RecordSave_Start()
        {
            // Recording starts with an empty edge list and the mic level taken as low, so the
            // first high write counts as an edge.
            RecordedData = new List<int>(0);
            Save_DelkaHrany = 0;
            Save_Hrana = false;
            AudioRecord = true;
        }

        public static void RecordSave_Stop()
        {
            RecordedData = new List<int>(0);
            Save_DelkaHrany = 0;
            Save_Hrana = false;
            AudioRecord = false;
        }

        private static void RecordWorker()
        {
            // Edge lengths are in T-states. A gap above 2300 ends a block: the edges so far are
            // decoded and, if they form a block, appended to SaveRecord as TZX block ID 16, the
            // value of ModelSpectrumLamac528. A block that fails to decode is discarded.
            if (Save_DelkaHrany > 2300)
            {
                TzxDef TzxBlock = new TzxDef();

                TzxBlock.DataBlock = Hrany2Data();
                if (TzxBlock.DataBlock != null)
                {
                    TzxBlock.TzxBlockID = ModelSpectrumLamac528;
                    SaveRecord = SaveDialogs.SaveData.TzxAdd(SaveRecord, TzxBlock);
                    Z80.RecordChanged = true;
                }
                else
                {
                    RecordedData = new List<int>(0);
                }
            }
            else
                RecordedData.Add(Save_DelkaHrany);

            // The running length restarts after every edge and every closed block.
            Save_DelkaHrany = 0;
        }

        public static void Ulaplus_Reset()
        {
            UlaPlus_Reg64 = false;
            // Clears all 64 palette entries; ModelSpectrumSparrow48 is used only for its value 64.
            // UlaPlusColors is allocated in Reset, which must have run first.
            for (int i = 0; i < ModelSpectrumSparrow48; i++)
                UlaPlusColors[i] = 0;
        }

        private static byte[] Hrany2Data()
        {
            int ID = 0;

            // Decodes recorded edge lengths into bytes. Leading gaps of 2300 or more are skipped,
            // then the pilot run of edges in 2136-2200, then two sync edges that must lie in
            // 635-767 and 703-980. Running out of edges at any of these steps returns null.
            if (RecordedData.Count == 0)
                return null;

            while (RecordedData[ID] >= 2300)
            {
                ID++;
                if (RecordedData.Count == ID)
                    return null;
            }

            try
            {
                while ((RecordedData[ID] < 2136) || (RecordedData[ID] > 2200))
                {
                    ID++;
                    if (RecordedData.Count == ID)
                        return null;
                }

                while ((RecordedData[ID] >= 2136) && (RecordedData[ID] <= 2200))
                {
                    ID++;
                    if (RecordedData.Count == ID)
                        return null;
                }

                if ((RecordedData[ID] < 635) || (RecordedData[ID] > 767))
                    return null;
                ID++;

                if ((RecordedData[ID] < 703) || (RecordedData[ID] > 980))
                    return null;
                ID++;

                if ((RecordedData[(RecordedData.Count - 1) - ID] < 916) && (RecordedData[(RecordedData.Count - 1) - ID] > 980))
                    return null;

                // Two edges form one bit, so the edges left after the sync, less one and rounded
                // up to even, are divided by 16. 16,001 edges left give 16,000 and 1,000 bytes.
                int CalcSize = (RecordedData.Count - ID) - 1;

                if ((CalcSize & 1) == 1)
                    CalcSize++;

                byte[] TapSave = new byte[CalcSize / 16];

                int TapID = 0;
                byte ReadBit = 128;

                bool BitFinded = false;

                while (TapID < TapSave.Length)
                {
                    // A bit is two edges in the same band: 1300-1900 for a 1 and 700-1000 for a 0.
                    // Bits fill each byte from bit 7 down.
                    if ((RecordedData[ID] >= 1300) && (RecordedData[ID] <= 1900) && (RecordedData[ID + 1] >= 1300) && (RecordedData[ID + 1] <= 1900))
                    {
                        BitFinded = true;
                        TapSave[TapID] |= ReadBit;
                        ReadBit >>= 1;
                        if (ReadBit == 0)
                        {
                            ReadBit = 128;
                            TapID++;
                        }

                    }

                    if ((RecordedData[ID] >= 700) && (RecordedData[ID] <= 1000) && (RecordedData[ID + 1] >= 700) && (RecordedData[ID + 1] <= 1000))
                    {
                        BitFinded = true;
                        ReadBit >>= 1;
                        if (ReadBit == 0)
                        {
                            ReadBit = 128;
                            TapID++;
                        }
                    }

                    if (BitFinded)
                        ID += 2;
                    else
                        return null;
                }
                // The edge list is cleared only after a successful decode.
                RecordedData = new List<int>(0);
                return TapSave;
            }
            catch
            {
                // Indexing past the end of the list while checking a last pair throws, and the
                // block is then treated as undecodable.
                return null;
            }
        }

        public static void GamaRamPageChange(int page)
        {
            RAMpage = page;
            if (RAMpage == 1)
            {
                Z80.RamMap[2] = 4;
                Z80.RamMap[3] = 5;
            }
            else
            {
                Z80.RamMap[2] = 2;
                Z80.RamMap[3] = 3;
            }
        }

        public static void Reset()        // Celkovy Reset pocitace
        {
            // LMN128 follows the MB03 or Element choice and gates the port 0x03 clock, line
            // interrupts and the second video layer.
            LMN128 = MB03.Enable || (SelectedModel == ModelElement);
            FastDMA_PortAdr = 0x10000;
            FLDIR_LengthT = 0;
            FDMA_reg[0] = new FDMA_def();
            FDMA_reg[1] = new FDMA_def();
            FDMA_reg[2] = new FDMA_def();
            FDMA_reg[3] = new FDMA_def();

            DMA.DMA_Reset();
            Z80.CPU_pause = false;
            Audio.Reset();
            HGFX_Reset();
            WD2797.Reset();
            UlaPlus_Reg64 = false;
            // A fresh 64-entry ULA+ palette is allocated on every reset; Ulaplus_Reset and the
            // renderers index it.
            UlaPlusColors = [0x00, 0x02, 0x14, 0x16, 0xA0, 0xA2, 0xB4, 0xB6,
                                0x00, 0x02, 0x14, 0x16, 0xA0, 0xA2, 0xB4, 0xB6,
                                0x00, 0x03, 0x1C, 0x1F, 0xE0, 0xE3, 0xFC, 0xFF,
                                0x00, 0x03, 0x1C, 0x1F, 0xE0, 0xE3, 0xFC, 0xFF,
                                0x00, 0x01, 0x0C, 0x0D, 0x60, 0x61, 0x6C, 0x6D,
                                0x00, 0x01, 0x0C, 0x0D, 0x60, 0x61, 0x6C, 0x6D,
                                0xFF, 0xFD, 0xEB, 0xE9, 0x5F, 0x5D, 0x4B, 0x49,
                                0xFF, 0xFD, 0xEB, 0xE9, 0x5F, 0x5D, 0x4B, 0x49];
            RAMpage = 0;
            MHB_CWR = 0;
            MHB_C = 0;
            MHB_B = 0;
            MHB_A = 0;
            // Case labels are the model values: 2 and 128 are the Spectrum 128 and Element, 1 and
            // 4 the 48K and Gama, 8 the Gama 192, 16 Lamac, 32 Troller and 64 Sparrow.
            switch (SelectedModel)
            {
                case 2:
                case 128:
                    Z80.RamMap[0] = 8;		// page 8
                    Z80.RamMap[1] = 5;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 0;
                    VideoPage = 5;
                    // The lock is cleared first because WritePort ignores a 7FFD write while it is
                    // set. Replaying value 0 through WritePort rebuilds paging, ROM and screen
                    // from one place, and as a side effect selects AY register 0.
                    RamPage128Blocked = false;
                    WritePort(0xFD, 0, 0x7F);
                    break;
                case 1:
                case 4:
                    Z80.RamMap[0] = 0;
                    break;
                case 8:
                    Z80.RamMap[0] = 8;		// page 8
                    Z80.RamMap[1] = 5;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 0;
                    VideoPage = 5;
                    RamPage128Blocked = false;
                    WritePort(0xFD, 0, 0x7F);
                    Port255 = 0;
                    break;
                case 16:
                    Z80.RamMap[0] = 33;
                    // ModelSpectrumTroller80 is used only for its value 32, the Lamac video page.
                    Z80.RamMap[1] = ModelSpectrumTroller80;
                    Z80.RamMap[2] = 30;
                    Z80.RamMap[3] = 31;
                    LamacReg = 0;
                    HW_Enable(16);
                    break;
                case 32:
                    Z80.RamMap[0] = 0;
                    Z80.RamMap[1] = 1;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 3;
                    Port255 = 0;
                    HW_Enable(32);
                    DivIDE.Enable = false;
                    break;
                case 64:
                    Z80.RamMap[0] = 0;
                    BorderColor = 7;
                    break;
            }

            Audio.All_ShutUp();
            Audio.TurboSound_chip_sel = 0;
            RTC_Init();
            Radastan_Reset();
            TimexVideoMode = 0;
            TimexVideoEnable = false;
            TimexColPaper = 15;
            TimexColInk = 0;

            // Detaching the disks pauses the CPU; the pause is lifted at the end of this method.
            Remove_All_SD_IDE();

            // Devices that are disabled drop their buffers through Memory_dispose instead of being
            // reset.
            if (DivIDE.Enable)
                DivIDE.Reset(false);
            else
                DivIDE.Memory_dispose();		// murder heap 15K

            if (MB03.Enable)
                MB03.Reset(false);
            else
                MB03.Memory_dispose();		// murder heap 4M

            if (SelectedModel == ModelElement)
            {
                Element.Reset(false);
                Element.ResetCounterFram();
            }
            else
                Element.Memory_dispose();     //heap murder

            if (D80.Enable)
                D80.Reset();
            else
                D80.Memory_dispose();     //heap murder

            if (BT100controler.Enabled)
                BT100controler.PortReset();

            sDMA.Reset();  // softstyle DMA
            HGFX_WindowsEnable = false;
            WindowsRecalc();
            esp8266.Reset();
            Z80.CPU_pause = false;

            GraphicsMode = 0;

            ZXspectrumForm.EmuDebugClear();
            Port7FFD = 0; Last7FFD = 0;
            GS_Z80.Reset();
            // The CPU is reset after all devices, so it starts against their fresh state.
            Z80.Reset();
            XNA.KeyboardRead = false;       // the remote keyboard waits for the ROM again
            XNA.KeyboardReadFrames = 0;
            PortEFF7 = 0;
            Z80.Stop = false;
        }

        public static void Init()   //konstruktor
        {
            int i;
            int x = 0;

            for (i = 0; i < 3; i++)
            {
                for (int y = 0; y < 8; y++)
                    for (int l = 0; l < 8; l++)
                    {
                        // Maps a screen-address row to a display line. The index is address bits
                        // 5-12 (third, pixel line, character row, high to low) and the value is
                        // third * 64 + character row * 8 + pixel line. Index 9 gives 9 and index
                        // 65 gives 72; ModelSpectrumSparrow48 supplies the value 64.
                        LineTable[x++] = (byte)((i * ModelSpectrumSparrow48) + y + (l * 8));
                    }
            }
        }

        public static void Remove_All_SD_IDE()
        {
            // Sets the CPU pause and waits 100 ms before detaching; the pause stays set for the
            // caller to lift.
            Z80.CPU_pause = true;
            Thread.Sleep(100);
            DivIDE.Remove_HDD(true);
            DivIDE.Remove_HDD(false);
            IDE.Remove_HDD(true);
            IDE.Remove_HDD(false);
            IDE.Remove_SD(true);
            IDE.Remove_SD(false);
        }

        public static void ChangeHW(int Model, bool AfterReset)
        {
            Z80.CPU_pause = true;
            sDMA.ColdReset();

            // Wait for CPU to discover that it SHOULD PUSE
            for (int Timeout = 20; (!Z80.CPU_is_paused) && (Timeout > 0); Timeout--)
                Thread.Sleep(100);

            // The wait above gives the CPU at most 20 x 100 ms to acknowledge the pause, and the
            // switch goes on even if it never does.
            Remove_All_SD_IDE();

            // Eletment nastaveni DMA
            if (Model == ModelElement)
                DMA.DMA_enable = ((Element.eZXI_Ports[0x2e] & 1) == 1);
            else
                DMA.DMA_enable = Properties.Settings.Default.DMA;

            LnxCompiler.CompilerStop();
            Z80.Reset();
            Z80.ROM_Read_Only = true;
            Thread.Sleep(250);

            // Automaticke prepinani Elementeru
            if (Model == ModelElement)
            {
                Element.Div_MAPRAM = false;

                // If the Element setup fails the machine falls back to a 48K Spectrum.
                if (!Element.Reset(true))
                    Model = ModelSpectrum48;
            }

            switch (Model)
            {
                case ModelSpectrum48:
                    ChangeHZ(1);

                    // Each model fixes its count of 16K RAM pages, fills them with random bytes
                    // (RND.Next(255) yields 0-254), loads its ROM into chosen pages and sets the
                    // four slots and the screen page.
                    RAMpagesTotal = 4;
                    Z80.RAM = new MemArray(0x4000, RAMpagesTotal);
                    RNDfill();

                    RomLoad("spectrum48.rom", 0, 0);

                    Z80.RamMap[0] = 0;		// RAM page 0
                    Z80.RamMap[1] = 1;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 3;
                    VideoPage = 1;
                    break;
                case ModelSpectrum128:
                    ChangeHZ(1);

                    RAMpagesTotal = 10;
                    Z80.RAM = new MemArray(0x4000, RAMpagesTotal);
                    RNDfill();

                    RomLoad("spectrum128a.rom", 0, 8);
                    RomLoad("spectrum128b.rom", 0, 9);

                    Z80.RamMap[0] = 8;		// RAM page 0
                    Z80.RamMap[1] = 5;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 0;
                    VideoPage = 5;
                    RamPage128Blocked = false;
                    break;
                case ModelDidaktikGama:
                    ChangeHZ(1);

                    RAMpagesTotal = 6;
                    Z80.RAM = new MemArray(0x4000, RAMpagesTotal);
                    RNDfill();

                    RomLoad("gama.rom", 0, 0);

                    Z80.RamMap[0] = 0;		// RAM page 0
                    Z80.RamMap[1] = 1;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 3;
                    VideoPage = 1;
                    break;
                case ModelDidaktikGama192:
                    ChangeHZ(1);

                    RAMpagesTotal = 14;
                    Z80.RAM = new MemArray(0x4000, RAMpagesTotal);
                    RNDfill();

                    RomLoad("spectrum128a.rom", 0, 8);
                    RomLoad("spectrum128b.rom", 0, 9);

                    Z80.RamMap[0] = 8;		// RAM page 0
                    Z80.RamMap[1] = 5;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 0;
                    VideoPage = 5;

                    RamPage128Blocked = false;
                    break;
                case ModelSpectrumLamac528:
                    ChangeHZ(1);

                    RAMpagesTotal = 34;
                    Z80.RAM = new MemArray(0x4000, RAMpagesTotal);
                    RNDfill();

                    RomLoad("spectrum48.rom", 0, 33);

                    Z80.RamMap[0] = 33;		// RAM page 0
                    Z80.RamMap[1] = 32;
                    Z80.RamMap[2] = 30;
                    Z80.RamMap[3] = 31;

                    VideoPage = 32;
                    break;
                case ModelSpectrumTroller80:
                    ChangeHZ(1);

                    RAMpagesTotal = 6;
                    Z80.RAM = new MemArray(0x4000, RAMpagesTotal);
                    RNDfill();

                    RomLoad("spectrum48.rom", 0, 0);

                    Z80.RamMap[0] = 0;		// RAM page 0
                    Z80.RamMap[1] = 1;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 3;
                    VideoPage = 1;
                    break;
                case ModelSpectrumSparrow48:

                    ChangeHZ(1);

                    RAMpagesTotal = 11;
                    Z80.RAM = new MemArray(0x4000, RAMpagesTotal);
                    RNDfill();

                    // Sparrow keeps its eight ROM pages in RAM pages 0-7; pages 8, 9 and 10 are
                    // its RAM, and page 8 holds the screen.
                    byte[] SparrowRom = RomFile("sparrow.rom");
                    Array.Clear(ROM_Sparrow, 0, ROM_Sparrow.Length);
                    Buffer.BlockCopy(SparrowRom, 0, ROM_Sparrow, 0, Math.Min(SparrowRom.Length, ROM_Sparrow.Length));
                    for (int page = 0; page < 8; page++)
                        Z80.DirectRamWrite(ROM_Sparrow, page, page);


                    Z80.RamMap[0] = 0;		// RAM page 0
                    Z80.RamMap[1] = 8;
                    Z80.RamMap[2] = 9;
                    Z80.RamMap[3] = 10;
                    VideoPage = 8;
                    break;

                case ModelElement:
                    // Element does not call ChangeHZ, so the multiplier in force is kept.
                    RAMpagesTotal = 64;
                    Z80.RAM = new MemArray(0x4000, RAMpagesTotal);
                    RNDfill();
                    Element.LoadROMs();

                    Z80.RamMap[0] = 8;
                    Z80.RamMap[1] = 5;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 0;
                    VideoPage = 5;
                    RamPage128Blocked = false;
                    break;
            }

            // HW_Enable gets the model value; it acts on 32, 8 and 128 and leaves device flags as
            // they were for the other models.
            HW_Enable(Model);
            SelectedModel = Model;
            LnxCompiler.RamInfo_Clear();
            ZXspectrumForm.Refreshni_ZaskrtnutiVsehoMoznyho = true;
        }

        private static void RNDfill()
        {
            for (int i = 0; i < RAMpagesTotal; i++)
                for (int j = 0; j < 0x4000; j++)
                    Z80.RAM[j, i] = (byte)(RND.Next(255));
        }

        /// <summary>
        /// Redraw all screen, musi byt prekreslena kazda radka pokud je VideoPage=7
        /// </summary>
        public static void VideoRefresh()
        {
            // Each attribute write redraws its whole 8 x 8 cell, so rewriting the 768 attributes
            // repaints the screen.
            for (int i = 0x1800; i < 0x1b00; i++)
                WriteToVideoram(i, Z80.RAM[i, VideoPage]);

            if ((SelectedModel == ModelSpectrum128) || (SelectedModel == ModelDidaktikGama192) || (SelectedModel == ModelElement))
                for (int i = 0; i < 0x4000; i++)
                {
                    // 128K-type models keep both screen copies: VRAM[0] from page VR5 and VRAM[1]
                    // from page 7.
                    Z80.VRAM[0][i] = Z80.RAM[i, VR5];
                    Z80.VRAM[1][i] = Z80.RAM[i, 7];
                }
            else
                for (int i = 0; i < 0x4000; i++)
                    Z80.VRAM[0][i] = Z80.RAM[i, VideoPage];
        }

        /// <summary>
        /// Zapis do videoram (adress 0-6912)
        /// Redraw display memory byte on specific address.
        /// </summary>
        /// <param name="adress">point to (0-6912) video memory in 0x4000 page</param>
        public static void WriteToVideoram(int adress, byte value)
        {
            // Bitmap byte: redraws 8 pixels with the colours of its attribute cell. Every ZX pixel
            // becomes two output pixels, rows are 640 wide and the paper starts at row 24, column
            // 64 (15360 + 64), so address 0 lands at 15424.
            if (adress < 6144)  //if (Address < 0x1800)
            {
                int adrX = (adress & 0x1f);			//0001 1111 dohromady 0040 0000,0x1f
                int x = adrX << 3;					//Multiple.
                int y = LineTable[adress >> 5];				// screen line table 576/3=192 if 32=4096
                // (y & 0xF8) << 2 is the character row times 32.
                int adrAttr = (((y & 0xf8) << 2) + adrX + 0x1800);
                byte c1 = (byte)(Z80.RAM[adrAttr, VideoPage] & 7);                     //00000111 Ink
                byte c2 = (byte)((Z80.RAM[adrAttr, VideoPage] & 56) >> 3);             //00111000 Paper
                byte fl = (byte)(Z80.RAM[adrAttr, VideoPage] & 128);                   //10000000 BL Flag

                if ((Z80.RAM[adrAttr, VideoPage] & 64) != 0)		// 01000000 BRIGHT
                {
                    c2 += 8;
                    c1 += 8;
                }

                /// Address in 16bit virtual memory
                int adrLowB = ((y * 640) + 15360 + 64) + ((x << 1));
                /// Copy of displayed byte
                byte b = value;
                if ((fl & 128) == 0)	// no flash
                {
                    for (int n = 0; n < 16; n += 2)
                    {
                        XNA.colorData[adrLowB + n] = ((b & 128) == 0) ? ZXColorsUINT[c2] : ZXColorsUINT[c1];
                        XNA.colorData[adrLowB + n + 1] = ((b & 128) == 0) ? ZXColorsUINT[c2] : ZXColorsUINT[c1];
                        b = (byte)(b << 1);
                    }
                }
                else
                {
                    for (int n = 0; n < 16; n += 2)
                    {
                        XNA.colorData[adrLowB + n] = ((b & 128) == 0) ? ZXColorsUINT[c2] : ZXColorsUINT[c1];
                        XNA.colorData[adrLowB + n + 1] = ((b & 128) == 0) ? ZXColorsUINT[c2] : ZXColorsUINT[c1];
                        b = (byte)(b << 1);
                    }
                }
            }
            else
            {
                adress -= 0x1800;
                int adrX = (adress & 0x1f);			//0001 1111 dohromady 0040 0000,0x1f
                int x = adrX << 3;					//Multiple.
                int y = adress >> 5;				// screen line table 576/3=192 if 32=4096
                int y8 = y * 8;					//Multiple.
                int adr = 0;
                // Attribute byte: finds the cell's first bitmap byte by splitting the row into
                // third and row within third, then redraws its 8 pixel lines, 256 bytes apart.
                // Attribute offset 33 (row 1, column 1) starts at bitmap offset 33 and output 8 *
                // 640 + 15360 + 64 + 16.
                while (y > 7)
                {
                    y -= 8;
                    adr += 2048;
                }
                adr += (y << 5) + adrX;
                /// Address in 16bit virtual memory
                int adrLowB = (y8 * 640) + 15360 + 64 + ((x << 1));
                byte c1 = (byte)(value & 7);                     //00000111 Ink
                byte c2 = (byte)((value & 56) >> 3);             //00111000 Paper
                if ((value & 64) != 0)		// 01000000 BRIGHT
                {
                    c2 += 8;
                    c1 += 8;
                }
                if ((value & 128) == 0)	// no flash
                {
                    for (byte prom = 0; prom < 8; prom++)
                    {
                        byte b = Z80.RAM[adr + (prom << 8), VideoPage];

                        for (int n = 0; n < 16; n += 2)
                        {
                            XNA.colorData[adrLowB + n] = ((b & 128) == 0) ? ZXColorsUINT[c2] : ZXColorsUINT[c1];
                            XNA.colorData[adrLowB + n + 1] = ((b & 128) == 0) ? ZXColorsUINT[c2] : ZXColorsUINT[c1];
                            b = (byte)(b << 1);
                        }
                        adrLowB += 640;
                    }
                }
                else
                {
                    for (byte prom = 0; prom < 8; prom++)
                    {
                        byte b = Z80.RAM[adr + (prom << 8), VideoPage];
                        for (int n = 0; n < 16; n += 2)
                        {
                            XNA.colorData[adrLowB + n] = ((b & 128) == 0) ? ZXColorsUINT[c2] : ZXColorsUINT[c1];
                            XNA.colorData[adrLowB + n + 1] = ((b & 128) == 0) ? ZXColorsUINT[c2] : ZXColorsUINT[c1];
                            b = (byte)(b << 1);
                        }
                        adrLowB += 640;
                    }
                }
            }
        }
        /// <summary>
        /// Connects the cassette player
        /// </summary>
        /// <param name="Ticks"></param>
        private static void MicChangeU(int Ticks)
        {
            // Tape level high: Mic 64 and Ear 32 are ORed into port 0xFE reads. Ticks sets the CPU
            // cycles until the next wave step.
            Mic = 64;
            Ear = 32;
            Z80.TapeSimulatorTicksToCall = Ticks;
        }

        private static void MicChangeD(int Ticks)
        {
            Mic = 0;
            Ear = 0;
            Z80.TapeSimulatorTicksToCall = Ticks;
        }

        /// <summary>
        /// Returns the display name of the emulated model
        /// </summary>
        /// <param name="Model">model identifier</param>
        /// <returns></returns>
        public static string ModelName(int Model)
        {
            // The Gama 192 and Sparrow have no name here and show as unknown.
            switch (Model)
            {
                case 4:
                    return "Didaktik Gama";
                case 2:
                    return "ZX Spectrum 128K";
                case 1:
                    return "ZX Spectrum 48K";
                case 16:
                    return "ZX Spectrum Lamač 528";
                case 32:
                    return "ZX Spectrum Troller 80K";
                case 128:
                    return "eLeMeNt ZX";
                default:
                    return "unknown";
            }
        }

        public static int Get_Hz()
        {
            switch (SelectedModel)
            {
                case ModelSpectrum128:
                    return HZ_128 * Z80.Hz_multiplierX;
                case ModelElement:
                    {
                        // Element runs at the 128K clock only in port 0 mode 1.
                        if (Element.eZXI_Ports[0] == 1)
                            return HZ_128 * Z80.Hz_multiplierX;
                        else
                            return HZ_48 * Z80.Hz_multiplierX;
                    }
                default:
                    return HZ_48 * Z80.Hz_multiplierX;
            }
        }

        public static void UlaSync()
        {
            if (AutoPlay)
            {
                SecTimA -= 1;

                // Every 11 calls the clock is divided by the count of port 0xFE reads since the
                // last check. A ratio of 251-301 with the tape stopped counts as a loading loop,
                // and two such checks in a row start playback. At 3,500,000 Hz, 12,500 reads give
                // 280.
                if (SecTimA < 0)
                {
                    SecTimA = 10;
                    int ValueA = Get_Hz() / portCheckA;
                    bool play = (ValueA > 250) && (ValueA < 302) && (TapeState == 0);

                    if (play)
                    {
                        SecTimC += 1;
                        if (SecTimC > 1)
                        {
                            TapeControl_Play();
                        }
                    }
                    else
                        SecTimC = 0;

                    // The counters restart at 1, so the division never sees zero.
                    portCheckA = 1;
                }

                SecTimB -= 1;

                // A second check every 61 calls accepts ratios 44-49 and shares SecTimC with the
                // first. A ratio above 7000 means polling has stopped: turbo is cleared, and the
                // tape moves to the next block if one was in progress, or stops.
                if (SecTimB < 0)
                {
                    SecTimB = 60;
                    int Value = Get_Hz() / portCheckB;
                    if ((Value > 43) && (Value < 50) && (TapeState == 0))
                    {
                        SecTimC += 1;
                        if (SecTimC > 1)
                        {
                            TapeControl_Play();
                        }
                    }
                    else
                        SecTimC = 0;

                    if (Value > 7000)
                    {
                        Z80.MegaTurbo = false;
                        if (AutoPlay)
                        {
                            if (TapeBlockProcent != 0)
                            {
                                TapeControl_Forward();
                            }
                            else
                            {
                                TapeControl_Stop();
                            }
                        }
                    }
                    portCheckB = 1;
                }
            }

            XNA.Remote();
        }

        public static void TapeControl_Stop()
        {
            TapeState = TapeStop;
            TapeWaveGen = 0;
            Z80.MegaTurbo = false;
            TapeBlockProcent = 0;
        }

        public static void TapeControl_Play()
        {
            TapeState = TapePlay;
            TapeWaveGen = 0;
        }
        /// This method is called within Z80 core when IN is executed to port 254 and the number of CPU clocks counted is greater than TapeSimulatorInTicksToCall 

        public static void LoadSaveTapeWave()
        {
            // Without a tape the next call is put off by 1,000,000 CPU cycles.
            if (TapeBlocks == null)
            {
                Z80.TapeSimulatorTicksToCall = 1000000;
                return;
            }
            else if (TapeBlockNo >= TapeBlocks.Length)
            {
                // Past the last block the tape rewinds when auto-rewind is on; otherwise it idles.
                if (TapeAutoRewind)
                    TapeBlockNo = 0;
                else
                {
                    Z80.TapeSimulatorTicksToCall = 1000000;
                    return;
                }
            }

            switch (TapeWaveGen)
            {
                case 0:
                    {
                        if (FastLoadingEnabled)
                            Z80.MegaTurbo = true;

                        TapeBlockPosition = 0;
                        TapeBlockProcent = 0;
                        LoadTime = DateTime.Now;
                        // Pilot length by flag byte: values above 127 get 1500 pulses, the rest
                        // 4000. Each pulse is one high and one low step, so TapeTimer counts whole
                        // pulses. Byte 0 is read here, so a block with an empty DataBlock cannot
                        // be played.
                        if (TapeBlocks[TapeBlockNo].DataBlock[0] > 127)
                            TapeTimer = 1500;
                        else
                            TapeTimer = 4000;

                        TapeWaveGen = 2;
                        break;
                    }
                case 2:
                    MicChangeU(TapeBlocks[TapeBlockNo].Speed2168);
                    TapeWaveGen = 3;
                    break;
                case 3:
                    MicChangeD(TapeBlocks[TapeBlockNo].Speed2168);
                    TapeTimer--;
                    if (TapeTimer == 0)
                        TapeWaveGen = 4;
                    else
                        TapeWaveGen = 2;
                    break;
                case 4:
                    MicChangeU(TapeBlocks[TapeBlockNo].Speed667);
                    TapeWaveGen = 5;
                    break;
                case 5:
                    MicChangeD(TapeBlocks[TapeBlockNo].Speed735);
                    TapeWaveGen = 6;
                    // After the two sync steps the first byte is loaded with 9 bits to go, because
                    // state 6 decrements before it tests; eight bits are sent.
                    TapeSendByte = TapeBlocks[TapeBlockNo].DataBlock[TapeBlockPosition];
                    TapeBlockPosition++;
                    TapeBites = 9;
                    break;
                case 6:
                    TapeBites--;
                    if (TapeBites == 0)
                    {
                        // Byte done: go on at once, a step that sets no level must not hold the last one.
                        TapeWaveGen = 10;
                        goto case 10;
                    }
                    else
                    {
                        // Each bit is a high and a low step of equal length, shorter for 0 and
                        // longer for 1, sent from bit 7 down.
                        if ((TapeSendByte & 128) == 0)
                            MicChangeU(TapeBlocks[TapeBlockNo].Speed855);
                        else
                            MicChangeU(TapeBlocks[TapeBlockNo].Speed1710);
                        TapeWaveGen = 7;
                    }
                    break;
                case 7:
                    if ((TapeSendByte & 128) == 0)
                        MicChangeD(TapeBlocks[TapeBlockNo].Speed855);
                    else
                        MicChangeD(TapeBlocks[TapeBlockNo].Speed1710);
                    TapeSendByte = (byte)(TapeSendByte << 1);
                    TapeWaveGen = 6;
                    break;
                case 10:
                    if (TapeBlockPosition < TapeBlocks[TapeBlockNo].DataBlock.Length)
                    {
                        double TapFileSize = TapeBlocks[TapeBlockNo].DataBlock.Length;
                        // Progress in percent: 500 of 2,000 bytes gives 25.
                        TapeBlockProcent = TapeBlockPosition / (TapFileSize / 100);

                        TapeSendByte = (TapeBlocks[TapeBlockNo].DataBlock[TapeBlockPosition]);
                        TapeBlockPosition++;
                        TapeBites = 9;
                        TapeWaveGen = 6;

                        if (FastLoadingEnabled)
                            Z80.MegaTurbo = true;
                        goto case 6;
                    }
                    else
                    {
                        TapeWaveGen = 11;
                        // After the last byte comes a closing pulse of 4336 ticks each way, then a
                        // low pause of 350,000 ticks; the tape stops after every block and points
                        // at the next.
                        MicChangeU(4336);
                    }
                    break;
                case 11:
                    MicChangeD(4336);
                    TapeWaveGen = 12;
                    break;
                case 12:
                    MicChangeD(350000);
                    TapeBlockNo++;
                    TapeControl_Stop();
                    if (TapeBlockNo < TapeBlocks.Length)
                        break;

                    Z80.MegaTurbo = false;

                    if (TapeAutoRewind)
                        TapeBlockNo = 0;

                    TapeBlockProcent = 0;
                    break;
                // States 1, 8 and 9 are never set and do nothing.
                case 1:
                case 8:
                case 9:
                    break;
            }
        }

        public static void TapeControl_Forward()
        {
            TapeControl_Stop();
            // Forward never moves past the last block.
            if ((TapeBlocks != null) && (TapeBlockNo < TapeBlocks.Length - 1))
                TapeBlockNo += 1;
        }

        /// <summary>
        /// This method is called at end of every frame render in cpu - reset From Video, Params emulates the arrival point of the screen line.
        /// </summary>
        public static void VideoSyncReset()
        {
            if (SelectedModel == ModelElement)
                Sprites.FrameEnd();

            // Start of frame: beam and PAL pixel counters return to zero and the T-state remainder
            // is dropped.
            BeamCounter = 0;
            InterruptProbehl = false;
            BeamX = 0;
            BeamY = 0;
            Takts2 = 0;

            // Jestli zadne PAL okenko hraje (JIz JE registr okenka), tak se musi povest zapis do PAL
            PAL_PixelsWritten = 0;
            PAL_BeamX = 0;
            PAL_BeamY = 0;

            Z80.VideoTacts = 0;

            EINT.FrameStart();

            VideoSync();

            //Reset Ula Vidovych stavu
            HAMclr = 0;
            // Element uses 48K beam timing only while its port 0 mode is 0; any other mode uses
            // 128K timing.
            if (SelectedModel == ModelElement)
            {
                if (Element.eZXI_Ports[0] == 0)
                    TimingMachine = ModelSpectrum48;
                else
                    TimingMachine = ModelSpectrum128;
            }
            else
                TimingMachine = SelectedModel;

            //Blikani
            FlashTimer++;
            // Flash: ink and paper are swapped during frames 16-31 of each 32-frame cycle.
            if (FlashTimer == 16)
                XNA.Flash = true;

            if (FlashTimer > 31)
            {
                XNA.Flash = false;
                FlashTimer = 0;
            }
            if (SelectedModel == ModelElement)
                Copper.VBlank();
        }

        /// <summary>
        /// Border color in emulator, Index color is 8 bits.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static uint HGFX_BorderColor()
        {
            // HGFX_BorderOverride >= 0 vynuti konstantn barvu.
            if (HGFX_BorderOverride >= 0)
                return HGFX_IndexColors[HGFX_BorderOverride];
            // EFECTIVNE HLAVNI BARVA BORDERU, ale mono degraduje na sed, a base 0 urcuje prozratecku barvu - index
            return (HGFX_BorderInColorIndex0 ? HGFX_IndexColors[(int)BorderColor] : BorderCLR);
        }
        /// <summary>
        /// Vraci radkovy index a X pixelu pro HDMI emulaci displeje.
        /// Pouziva stejnou geometrii jako rendery kazdeho rezimu teto emulace.
        /// </summary>
        public static void HdmiBeam(out int Line, out int X)
        {
            switch (GraphicsMode)
            {
                case 6:
                    long LongCycles = (long)BeamCounter * 393120 / PAL_FrameTakts;
                    Line = (int)(LongCycles / 720) + 15;
                    X = (int)(LongCycles % 720);
                    break;
                case 7:
                case 8:
                case 9:
                    long LongCycles7 = (long)BeamCounter * PAL_TotalPixels / PAL_FrameTakts;
                    Line = (int)(LongCycles7 / 720);
                    X = (int)(LongCycles7 % 720);
                    break;
                default:
                {
                    bool t128 = (TimingMachine == ModelSpectrum128);
                    int beamY0 = t128 ? 63 : ModelSpectrumSparrow48;
                    int beamWrap = t128 ? 228 : 224;
                    // BeamX runs from -48 up to the wrap, so the line is rotated into
                    // 0..beamWrap-1 and each ULA line is split into two HDMI lines of 864 pixels
                    // per half. ModelSpectrumSparrow48 supplies 64, the first paper line on 48K
                    // timing. There BeamX 0 gives lXExt 48, the first half, and X = 48 * 864 / 112
                    // - 144 = 226.
                    int lXExt = BeamX + (beamWrap - 176);
                    if (lXExt < 0) lXExt += beamWrap; else if (lXExt >= beamWrap) lXExt -= beamWrap;
                    int half = beamWrap >> 1;
                    Line = (BeamY - (beamY0 - 48)) * 2 + (lXExt >= half ? 1 : 0);
                    X = (lXExt % half) * 864 / half - 144;
                    break;
                }
            }
        }

        private static int Sprites_HdmiLine()
        {
            switch (GraphicsMode)
            {
                case 6:
                    return (int)((long)BeamCounter * 546 / PAL_FrameTakts) + 15;
                case 7:
                case 8:
                case 9:
                    return (int)((long)BeamCounter * 576 / PAL_FrameTakts);
                default:
                    {
                        int y0 = (TimingMachine == ModelSpectrum128) ? 63 : ModelSpectrumSparrow48;
                        // Sprites always take the second HDMI line of each ULA line.
                        return ((BeamY - (y0 - 48)) * 2) + 1;
                    }
            }
        }

        private static int EINT_TvLine()
        {
            int lTv;

            if (GraphicsMode == 6 || GraphicsMode == 7)
            {
                lTv = PAL_BeamY - 18;
                if (lTv < 0) lTv += 576;
                return lTv;
            }

            // ULA modes shift by 9 lines modulo 313 and double to the 576-line scale: BeamY 310
            // gives (319 - 313) * 2 = 12.
            lTv = BeamY + 9;
            if (lTv > 312) lTv -= 313;
            return lTv * 2;
        }

        private static int EINT_ModeLine()
        {
            int lMode;
            int lBeamY0;
            int lMaxLine;

            if (GraphicsMode == 6 || GraphicsMode == 7)
                return PAL_BeamY;

            lBeamY0 = (TimingMachine == ModelSpectrum128) ? 63 : ModelSpectrumSparrow48;
            lMaxLine = (TimingMachine == ModelSpectrum128) ? 311 : 312;
            // Line relative to the mode's first line; modes 8 and 9 start 48 lines above the ULA
            // paper. Negative results wrap by the frame length of 311 or 312.
            lMode = BeamY - ((GraphicsMode == 8 || GraphicsMode == 9) ? (lBeamY0 - 48) : lBeamY0);
            return lMode >= 0 ? lMode : lMode + lMaxLine;
        }


        /// <summary>
        /// Interupt event is called - Videoram write - drawing event, timecounter over
        /// </summary>
        public static void Ula_Beam_Sync(float Takts)
        {
            // Precomputed: Takts/multiplier now via invHz multiply (FPU mult 3 cy vs div ~14 cy).
            Takts *= invHz;
            // Takts arrive in CPU cycles and are scaled above to base-clock T-states, so the beam
            // runs at the same speed under any multiplier. The border colour is refreshed on every
            // call, so a port 0xFE write shows from the next 4 T-state step.
            BorderCLR = GetBorderColor(BorderColor);
            if (AudioRecord)
            {
                // Silence also ends a recorded block: once the running edge passes 2300 T-states,
                // RecordWorker closes it without waiting for an edge.
                Save_DelkaHrany += (int)Takts;
                if (Save_DelkaHrany > 2300)
                    RecordWorker();
            }

            //50Hz pro Sparrow
            if (BeamY > 312)
                VideoSyncReset();

            // Beam Z80 RAM vstup
            if (EINT.Enabled && (SelectedModel == ModelElement))
            {
                // A frame ends once BeamY passes 312, so there are 313 lines. EINT is stepped per
                // line only when the ULA or PAL line changes. The frame length passed is 70,908
                // T-states on 128K timing (228 x 311) and 69,888 otherwise (224 x 312).
                if (BeamY != EINT_LastBeamY || PAL_BeamY != EINT_LastPalBeamY)
                {
                    EINT_LastBeamY = BeamY;
                    EINT_LastPalBeamY = PAL_BeamY;
                    EINT.LineStep(EINT_TvLine(),
                        GraphicsMode == 6 || GraphicsMode == 7,
                        EINT_ModeLine(),
                        TimingMachine == ModelSpectrum128 ? 70908 : PAL_FrameTakts);
                }
                EINT.Step(Takts, BeamCounter >= InterruptStart8);
            }
            else if (Z80.IFF1_ei)
            {

                if (LMN128)
                {
                    // radkovy interrupt: HGFX_LineInterrupt != 0 -> porovnej s aktualni TV radkou displeje.
                    //   rezim 7: radky PAL displeje (PAL_BeamY - 18)
                    //   ostatni rezimy: HGFX_BeamY = BeamY + 9 (TV radky 0..312), registr je v dvojnasobnem meritku
                    if (HGFX_LineInterrupt > 0 && !InterruptProbehl)
                    {
                        // Line interrupts fire at most once per frame; InterruptProbehl is cleared
                        // in VideoSyncReset. While a line interrupt is programmed this branch does
                        // not raise the frame-start interrupt. Mode 7 compares PAL lines directly.
                        if (GraphicsMode == 7) // HGFX 720x576 - detekce tik PAL beamem
                        {
                            int lY576 = PAL_BeamY - 18;
                            if (lY576 < 0) lY576 += 576;
                            if (HGFX_LastInterruptLine != lY576)
                            {
                                HGFX_LastInterruptLine = lY576;
                                if (HGFX_LineInterrupt == lY576)
                                {
                                    InterruptProbehl = true;
                                    Z80.Irq(0xFF);
                                }
                            }
                        }
                        else
                        {
                            HGFX_BeamY = BeamY + 9;
                            if (HGFX_BeamY > 312) HGFX_BeamY -= 313;

                            if (HGFX_LastInterruptLine != HGFX_BeamY)
                            {
                                HGFX_LastInterruptLine = HGFX_BeamY;
                                if ((HGFX_LineInterrupt >> 1) == HGFX_BeamY)
                                {
                                    InterruptProbehl = true;
                                    Z80.Irq(0xFF);
                                }
                            }
                        }
                    }
                    // common: INT v Frame Startu
                    else if (BeamCounter >= InterruptStart8 && !InterruptProbehl)
                    {
                        InterruptProbehl = true;
                        Z80.Irq(0xFF);
                    }
                }
                // casove zalozeny INT signal
                else
                {
                    // Without LMN128 the interrupt is requested on every call while BeamCounter
                    // lies within 32 T-states after InterruptStart8, 40-72 by default, except
                    // while DMA is busy. ModelSpectrumTroller80 supplies the 32.
                    if ((BeamCounter >= InterruptStart8) && (BeamCounter <= (InterruptStart8 + ModelSpectrumTroller80)) && (!DMA.DMA_Busy))
                        Z80.Irq(0xFF);
                }
            }

            // eLeMeNT Copper coprocessor 
            if (Copper.Running && (SelectedModel == ModelElement))
                Copper.Step();

            // eLeMeNT Sprites - scanline trigger
            if (Sprites.Enabled && (SelectedModel == ModelElement) && (Sprites.HgfxMode() >= 0))
            {
                int shdmi = Sprites_HdmiLine();
                if (shdmi >= 0) Sprites.Advance(shdmi);
            }


            // Render rastr pres obrazovku
            Takts2 += Takts;
            // The loop below draws 4 T-states per step, 8 ZX pixels or 16 output pixels, while
            // more than 16 are pending, so up to 16 carry over into the next call.
            Takts = 0;
            int TimexOffset = 0;
            bool TimexAttr = false;
            int VRa = 0;

            // VRa 1 selects the second screen, page 7: from 7FFD bit 3 under LMN128, or when page
            // 7 is displayed. Timex modes 1 and 5 read the bitmap at +0x2000, modes 2 and 3 read
            // one attribute per pixel line from +0x2000, and on 128K-type machines modes 3, 4, 5
            // and 7 also read page 7.
            if (LMN128 && ((Port7FFD & 8) == 8))
                VRa = 1;
            if (VideoPage == 7)
                VRa = 1;
            if (TimexVideoEnable)
            {
                switch (TimexVideoMode & 7)
                {
                    case 1:
                        TimexOffset = 0x2000;
                        break;
                    case 2:
                        TimexAttr = true;
                        break;
                    case 3:
                        if ((SelectedModel == ModelSpectrum128) || (SelectedModel == ModelDidaktikGama192))
                            VRa = 1;
                        TimexAttr = true;
                        break;
                    case 4:
                        if ((SelectedModel == ModelSpectrum128) || (SelectedModel == ModelDidaktikGama192))
                            VRa = 1;
                        break;
                    case 5:
                        if ((SelectedModel == ModelSpectrum128) || (SelectedModel == ModelDidaktikGama192))
                            VRa = 1;
                        TimexOffset = 0x2000;
                        break;
                    case 7:
                        if ((SelectedModel == ModelSpectrum128) || (SelectedModel == ModelDidaktikGama192))
                            VRa = 1;
                        break;
                }
            }

            int lHgfx = GraphicsMode;
            int lTiming = TimingMachine;

            // Locals = CPU registers; eliminuje field r-m-w overheady v HGFX vnitro while-loopu.
            while (Takts2 > 16)
            {
                // scroll_latch jen pri prechodu radky.
                if (BeamY != HGFX_ScrollLatchY && lHgfx < 6)
                {
                    // Scroll registers are latched once per ULA line in the 640-wide modes, so a
                    // write in mid-line takes effect on the next line.
                    HGFX_ScrollLatchY = BeamY;
                    HGFX_ScrollLatch();
                }
                // Radastan replaces the normal renderer only in graphics mode 0.
                if (RadasCtrl == 3 && lHgfx == 0)
                {
                    RadastanStep(lTiming == ModelSpectrum128, VRa);
                }
                else if (TimexVideoEnable && ((TimexVideoMode & 6) == 6))
                {
                    // Timex hi-res (mode bits 1 and 2 set): 512 pixels per line, 8 from the bitmap
                    // address and 8 from +0x2000, one output pixel each, in the ink and paper set
                    // through port 0xFF.
                    if (UlaPlusPaletteEnable && UlaPlus_Reg64)
                    {
                        C1Paper = UlaPlusColorB2UINT(UlaPlusColors[TimexColPaper]);
                        C1Ink = UlaPlusColorB2UINT(UlaPlusColors[TimexColInk]);
                    }
                    else
                    {
                        C1Paper = ZXColorsUINT[TimexColPaper];
                        C1Ink = ZXColorsUINT[TimexColInk];
                    }
                    if ((BeamCounter > 14335) && (BeamCounter < 57343) && (BeamX >= 16) && (BeamX < 144))
                    {
                        LastByteUlaReading = 0;
                        if ((BeamX >= 0) && (BeamY >= 64))
                        {
                            int Tx6 = (BeamX - 24 + 8) * 2;
                            int lTy3 = BeamY - 64;
                            int Lz5 = (lTy3 * 640) + (Tx6 * 2) + 15360 + 64;
                            if ((Lz5 >= 0) && (Lz5 < colorData.Length) && (lTy3 < 192))
                            {
                                int Va4 = Z80.VRAM[VRa][VideoAdressTable[lTy3] + (Tx6 / 8)];
                                for (int e = 0; e < 8; e++)
                                {
                                    colorData[Lz5 + e] = (Va4 & 0x80) == 0x80 ? C1Ink : C1Paper;
                                    Va4 = Va4 << 1;
                                }
                                Va4 = Z80.VRAM[VRa][0x2000 + VideoAdressTable[lTy3] + (Tx6 / 8)];
                                for (int e = 8; e < 16; e++)
                                {
                                    colorData[Lz5 + e] = (Va4 & 0x80) == 0x80 ? C1Ink : C1Paper;
                                    Va4 = Va4 << 1;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (BeamX >= 0)
                        {
                            int x2 = BeamX * 2;
                            int y2 = (BeamY - 40) * 640 + (x2 * 2);
                            if ((y2 >= 0) && (y2 < colorData.Length))
                            {
                                int offset = 0;
                                while (offset < 16)
                                    colorData[y2 + offset++] = C1Paper;
                            }
                        }
                    }
                    Takts2 -= 4;
                    BeamX += 4;                                                 // Sync to X
                    BeamCounter += 4;

                    if (BeamX >= 176)
                    {
                        BeamX = BeamX - 224; BeamY += 1;
                    }
                }
                else
                {
                    switch (lHgfx)
                    {
                        default:

                            // MAIN !TimexAttr NO HGFX,  !TimexAttr HGFX.
                            if (lTiming != ModelSpectrum128)		// 48K
                            {
                                // 48K timing: paper runs from T-state 14,336 to 57,342 and from
                                // BeamX 16 to 143, 128 T-states for 32 bytes. Lines are 224
                                // T-states, and BeamX wraps from 176 to -48.
                                if ((BeamCounter > 14335) && (BeamCounter < 57343) && (BeamX >= 16) && (BeamX < 144))
                                {
                                    LastByteUlaReading = 0;

                                    if ((BeamX >= 0) && (BeamY >= 64))
                                    {
                                        // Tx is the ZX pixel column, (BeamX - 16) * 2, so each 4
                                        // T-state step moves 8 pixels and BeamX 20 reads byte
                                        // column 1.
                                        int Tx = ((BeamX - 24 + 8) * 2);

                                        int PageToUse = VRa;
                                        // GigaScreen 1 reads the page given by Multicolor_pageB on
                                        // every fetch; mode 3 switches pages only after a 7FFD
                                        // screen change.
                                        switch (GigaScreen)
                                        {
                                            case 1:
                                                if (Multicolor_pageB) PageToUse = 1; else PageToUse = 0;
                                                Multicolor_change = true;
                                                break;
                                            case 3:
                                                if (VRAM_Change == true)
                                                {
                                                    if (Multicolor_pageB) PageToUse = 1; else PageToUse = 0;
                                                    VRAM_Change = false;
                                                }
                                                break;
                                        }

                                        int Ty = BeamY - 64;

                                        GetAttrColors(Tx, Ty, TimexAttr, TimexOffset, PageToUse);

                                        int AdrI = VideoAdressTable[Ty] + (Tx / 8) + TimexOffset;
                                        int Va = Z80.VRAM[PageToUse][AdrI];
                                        int Va2 = Z80.VRAM[PageToUse ^ 1][AdrI];
                                        Tx = BeamX * 2;
                                        Ty = BeamY - 40;
                                        int Lz = Ty * 640 + Tx * 2;

                                        if ((Lz >= 0) && (Lz < colorData.Length))
                                        {
                                            if (!((HGFX_enable_Version != SelDevMB03) && (HGFX_On)))
                                            {
                                                for (int Lo = 0; Lo < 8; Lo++)
                                                {
                                                    uint ColL = (Va & 0x80) == 0x80 ? C1Ink : C1Paper;

                                                    // The alpha byte marks key colours. GetAttrColors
                                                    // clears it for the key index, and such a pixel
                                                    // takes the other screen page's colour instead.
                                                    if ((ColL & 0xFF000000) != 0xFF000000)
                                                        ColL = (Va2 & 0x80) == 0x80 ? C2Ink : C2Paper;

                                                    colorData[Lz] = ColL; Lz++;
                                                    colorData[Lz] = ColL; Lz++;
                                                    BgCover[Lz - 2] = (byte)((Va & 0x80) >> 7);
                                                    BgCover[Lz - 1] = (byte)((Va & 0x80) >> 7);
                                                    Va <<= 1;
                                                    Va2 <<= 1;
                                                }
                                            }
                                            else
                                            {
                                                for (int Bz6 = 0; Bz6 < 16; Bz6++)
                                                {
                                                    int sIdx = Lz + Bz6;
                                                    int sIdx0 = HGFX_ScrollOn ? HGFX_Scroll640(sIdx) : sIdx;
                                                    uint ColL = (Va & 0x80) == 0x80 ? C1Ink : C1Paper;

                                                    if ((ColL & 0xFF000000) != 0xFF000000)
                                                        ColL = (Va2 & 0x80) == 0x80 ? C2Ink : C2Paper;

                                                    // HGFX overlay: index 0 keeps the ZX pixel unless
                                                    // HGFX_ZX2Index0 is off. In HAM 1 the bits in
                                                    // HGFX_FillMask set a fill colour that persists
                                                    // along the line until replaced, and the other bits
                                                    // give a paper index that overrides it. HAM 2 uses
                                                    // the HAM8 decoder.
                                                    switch (HGFX_HAM)
                                                    {
                                                        case 0:
                                                            if (HGFXVideo[HGFX_VisibleVideoram, sIdx0] != 0)
                                                            {
                                                                ColL = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, sIdx0]];
                                                            }
                                                            else
                                                            {
                                                                if (!HGFX_ZX2Index0)
                                                                    ColL = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, sIdx0]];
                                                            }
                                                            break;
                                                        case 1:
                                                            {
                                                                byte hamByte = HGFXVideo[HGFX_VisibleVideoram, sIdx0];
                                                                int hamToFill = hamByte & HGFX_FillMask;
                                                                int hamToPaper = hamByte & (HGFX_FillMask ^ 0xFF);
                                                                if (hamToFill != 0)
                                                                    FILLclr = hamToFill;
                                                                if (hamToPaper != 0)
                                                                    ColL = HGFX_IndexColors[hamToPaper];
                                                                else
                                                                    ColL = HGFX_IndexColors[FILLclr];
                                                            }
                                                            break;
                                                        case 2:
                                                            ColL = HGFX_HAM8_Color(sIdx0);
                                                            break;
                                                    }

                                                    int plane0Color = HGFXVideo[HGFX_VisibleVideoram, sIdx0];
                                                    if (HGFX_HAM == 1 && (plane0Color & (HGFX_FillMask ^ 0xFF)) == 0)
                                                        plane0Color = FILLclr;
                                                    // BgCover is 1 where the overlay holds a non-zero
                                                    // index, counting a persisting fill colour in HAM 1.
                                                    BgCover[sIdx] = (plane0Color != 0) ? (byte)1 : (byte)0;

                                                    colorData[sIdx] = ColL;
                                                    if ((Bz6 & 1) == 1)
                                                    {
                                                        Va <<= 1;
                                                        Va2 <<= 1;
                                                    }
                                                }
                                            }
                                        }
                                    }


                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        int x2 = BeamX * 2;
                                        int y2 = (BeamY - 40) * 640 + (x2 * 2);

                                        if ((y2 >= 0) && (y2 < colorData.Length))
                                        {
                                            for (int offset = 0; offset < 16; offset++)
                                            {
                                                int sIdx = y2 + offset;
                                                uint ColL = HGFX_BorderInColorIndex0 ? HGFX_IndexColors[0] : BorderCLR;
                                                if (HGFX_enable_Version != SelDevMB03 && HGFX_On)
                                                {
                                                    if (HGFXVideo[HGFX_VisibleVideoram, sIdx] != 0)
                                                        ColL = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, sIdx]];
                                                    else
                                                        ColL = HGFX_BorderColor();
                                                }
                                                BgCover[sIdx] = (HGFX_enable_Version == SelDevMB03 || !HGFX_On || HGFXVideo[HGFX_VisibleVideoram, sIdx] == 0) ? (byte)0 : (byte)1;
                                                colorData[sIdx] = ColL;
                                            }
                                        }
                                    }
                                    // Border: the floating bus reads 0xFF and the HAM colour
                                    // restarts.
                                    LastByteUlaReading = 0xFF;
                                    HAMclr = 0xFF000000;    //Change Ham mode


                                }

                                Takts2 -= 4;
                                BeamX += 4;                                                 // Sync to X
                                BeamCounter += 4;

                                if (BeamX >= 176)
                                {
                                    BeamX = BeamX - 224; BeamY += 1;
                                }
                            }
                            else
                            {
                                if ((BeamCounter >= 14364) && (BeamCounter < 58140) && (BeamX >= 16) && (BeamX < 144))
                                {
                                    LastByteUlaReading = 0;
                                    if ((BeamX >= 0) && (BeamY >= 63) && (BeamY < 255))
                                    {
                                        int Tx = (BeamX - 24 + 8) * 2;
                                        int Ty = BeamY - 63;
                                        int PageToUse = VRa;
                                        if (GigaScreen == 1)
                                        {
                                            if (Multicolor_pageB) PageToUse = 1; else PageToUse = 0;
                                        }

                                        GetAttrColors(Tx, Ty, TimexAttr, TimexOffset, PageToUse);
                                        int AdrI = VideoAdressTable[Ty] + (Tx / 8) + TimexOffset;
                                        int Va = Z80.VRAM[PageToUse][AdrI];
                                        int Va2 = Z80.VRAM[PageToUse ^ 1][AdrI];

                                        Tx = BeamX * 2;
                                        Ty = BeamY - 39;
                                        int Lz = Ty * 640 + Tx * 2;

                                        if ((Lz >= 0) && (Lz < colorData.Length))
                                        {
                                            if (!((HGFX_enable_Version != SelDevMB03) && (HGFX_On)))
                                            {
                                                for (int Lo = 0; Lo < 8; Lo++)
                                                {
                                                    uint ColL = (Va & 0x80) == 0x80 ? C1Ink : C1Paper;

                                                    if ((ColL & 0xFF000000) != 0xFF000000)
                                                        ColL = (Va2 & 0x80) == 0x80 ? C2Ink : C2Paper;

                                                    colorData[Lz] = ColL; Lz++;
                                                    colorData[Lz] = ColL; Lz++;
                                                    BgCover[Lz - 2] = (byte)((Va & 0x80) >> 7);
                                                    BgCover[Lz - 1] = (byte)((Va & 0x80) >> 7);
                                                    Va <<= 1;
                                                    Va2 <<= 1;
                                                }
                                            }
                                            else
                                            {
                                                for (int Bz6 = 0; Bz6 < 16; Bz6++)
                                                {
                                                    int sIdx = Lz + Bz6;
                                                    int sIdx0 = HGFX_ScrollOn ? HGFX_Scroll640(sIdx) : sIdx;
                                                    uint ColL = (Va & 0x80) == 0x80 ? C1Ink : C1Paper;

                                                    if ((ColL & 0xFF000000) != 0xFF000000)
                                                        ColL = (Va2 & 0x80) == 0x80 ? C2Ink : C2Paper;

                                                    switch (HGFX_HAM)
                                                    {
                                                        case 0:
                                                            if (HGFXVideo[HGFX_VisibleVideoram, sIdx0] != 0)
                                                            {
                                                                ColL = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, sIdx0]];
                                                            }
                                                            else
                                                            {
                                                                if (!HGFX_ZX2Index0)
                                                                    ColL = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, sIdx0]];
                                                            }
                                                            break;
                                                        case 1:
                                                            {
                                                                byte hamByte = HGFXVideo[HGFX_VisibleVideoram, sIdx0];
                                                                int hamToFill = hamByte & HGFX_FillMask;
                                                                int hamToPaper = hamByte & (HGFX_FillMask ^ 0xFF);
                                                                if (hamToFill != 0)
                                                                    FILLclr = hamToFill;
                                                                if (hamToPaper != 0)
                                                                    ColL = HGFX_IndexColors[hamToPaper];
                                                                else
                                                                    ColL = HGFX_IndexColors[FILLclr];
                                                            }
                                                            break;
                                                        case 2:
                                                            ColL = HGFX_HAM8_Color(sIdx0);
                                                            break;
                                                    }

                                                    int plane0Color = HGFXVideo[HGFX_VisibleVideoram, sIdx0];
                                                    if (HGFX_HAM == 1 && (plane0Color & (HGFX_FillMask ^ 0xFF)) == 0)
                                                        plane0Color = FILLclr;
                                                    BgCover[sIdx] = (plane0Color != 0) ? (byte)1 : (byte)0;

                                                    colorData[sIdx] = ColL;
                                                    if ((Bz6 & 1) == 1)
                                                    {
                                                        Va <<= 1;
                                                        Va2 <<= 1;
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        int x2 = BeamX * 2;
                                        int y2 = (BeamY - 39) * 640 + (x2 * 2);

                                        if ((y2 >= 0) && (y2 < colorData.Length))
                                        {
                                            if (HGFX_enable_Version != SelDevMB03 && HGFX_On)
                                            {
                                                for (int offset = 0; offset < 16; offset++)
                                                {
                                                    int sIdx = y2 + offset;
                                                    uint ColL = BorderCLR;
                                                    if (HGFXVideo[HGFX_VisibleVideoram, sIdx] != 0)
                                                    {
                                                        ColL = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, sIdx]];
                                                    }
                                                    else
                                                        ColL = HGFX_BorderColor();
                                                    BgCover[sIdx] = (HGFX_enable_Version == SelDevMB03 || !HGFX_On || HGFXVideo[HGFX_VisibleVideoram, sIdx] == 0) ? (byte)0 : (byte)1;
                                                    colorData[sIdx] = ColL;
                                                }
                                            }
                                            else
                                            {
                                                Array.Fill(colorData, BorderCLR, y2, 16);
                                                Array.Fill(BgCover, (byte)0, y2, 16);
                                            }
                                        }
                                    }
                                    LastByteUlaReading = 0xFF;
                                    HAMclr = 0xFF000000;    //Change Ham mode

                                }

                                Takts2 -= 4;
                                BeamX += 4;                                                 // Sync to X
                                BeamCounter += 4;

                                if (BeamX >= 180)
                                {
                                    BeamX = BeamX - 228; BeamY += 1;
                                }
                            }
                            break;

                        case 1:
                        case 2:
                            int page = VRa;
                            switch (GigaScreen)
                            {
                                case 1:
                                    if (Multicolor_pageB) page = 1; else page = 0;
                                    break;
                            }

                            if (lTiming != ModelSpectrum128)		// 48K
                            {
                                if ((BeamCounter > 14335) && (BeamCounter < 57343) && (BeamX >= 16) && (BeamX < 144))
                                {
                                    LastByteUlaReading = 0;
                                    if ((BeamX >= 0) && (BeamY >= 64))
                                    {
                                        // Hi-res modes 1 and 2: 64 bytes per line for 512 pixels,
                                        // two bytes and 16 single-width pixels per 4 T-states.
                                        int Tx6 = (BeamX - 24 + 8) * 4;
                                        int Ty = BeamY - 64;
                                        GetAttrColorsHiRes(Tx6, Ty, page, VRa);
                                        int AdrI = (Ty * 64) + (Tx6 / 8);
                                        int Va = Z80.VRAM[page][AdrI];
                                        int Va2 = Z80.VRAM[page ^ 1][AdrI++];
                                        int Tx = BeamX * 2;
                                        int Lz = (BeamY - 40) * 640 + Tx * 2;
                                        if ((Lz >= 0) && (Lz < colorData.Length))
                                        {
                                            for (int Bz6 = 0; Bz6 < 8; Bz6++)
                                            {
                                                uint ColL = (Va & 0x80) == 0x80 ? C1Ink : C1Paper;
                                                if ((ColL & 0xFF000000) != 0xFF000000)
                                                    ColL = (Va2 & 0x80) == 0x80 ? C2Ink : C2Paper;
                                                colorData[Lz++] = ColL;
                                                Va <<= 1;
                                                Va2 <<= 1;
                                            }
                                        }

                                        GetAttrColorsHiRes(Tx6 + 8, Ty, page, VRa);
                                        Va = Z80.VRAM[page][AdrI];
                                        Va2 = Z80.VRAM[page ^ 1][AdrI++];
                                        if ((Lz >= 0) && (Lz < colorData.Length))
                                        {
                                            for (int Bz6 = 0; Bz6 < 8; Bz6++)
                                            {
                                                uint ColL = (Va & 0x80) == 0x80 ? C1Ink : C1Paper;
                                                if ((ColL & 0xFF000000) != 0xFF000000)
                                                    ColL = (Va2 & 0x80) == 0x80 ? C2Ink : C2Paper;
                                                colorData[Lz++] = ColL;
                                                Va <<= 1;
                                                Va2 <<= 1;
                                            }
                                        }

                                    }
                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        int x2 = BeamX * 2;
                                        int y2 = (BeamY - 40) * 640 + (x2 * 2);
                                        uint borderColor;

                                        if (GraphicsMode == 2)
                                        {
                                            // Mode 2 border reads the paper palette at 0x3C00 +
                                            // 48, three bytes per entry, packed under an alpha
                                            // byte of 0xFF in the order read.
                                            int PaletteIdx = 0x3C00 + 48 + (3 * BorderColor);
                                            borderColor = 0xFF00;
                                            borderColor |= Z80.VRAM[page][PaletteIdx++];
                                            borderColor <<= 8;
                                            borderColor |= Z80.VRAM[page][PaletteIdx++];
                                            borderColor <<= 8;
                                            borderColor |= Z80.VRAM[page][PaletteIdx++];
                                        }
                                        else
                                            borderColor = ZXColorsUINT[BorderColor];

                                        if ((y2 >= 0) && (y2 < colorData.Length))
                                        {
                                            Array.Fill(colorData, borderColor, y2, 16);
                                        }
                                    }
                                    LastByteUlaReading = 0xFF;
                                }

                                Takts2 -= 4;
                                BeamX += 4;                                                 // Sync to X
                                BeamCounter += 4;

                                if (BeamX >= 176)
                                {
                                    BeamX = BeamX - 224; BeamY += 1;
                                }
                            }
                            else
                            {
                                if ((BeamCounter >= 14364) && (BeamCounter < 58140) && (BeamX >= 16) && (BeamX < 144))
                                {
                                    LastByteUlaReading = 0;
                                    if ((BeamX >= 0) && (BeamY >= 63) && (BeamY < 255))
                                    {
                                        int Tx6 = BeamX - 24 + 8;
                                        int Ty = BeamY - 63;
                                        int Tx24 = Tx6 * 4;

                                        GetAttrColorsHiRes(Tx24, Ty, page, VRa);
                                        int AdrI = (Ty * 64) + (Tx24 / 8);
                                        int Va = Z80.VRAM[page][AdrI];
                                        int Va2 = Z80.VRAM[page ^ 1][AdrI++];

                                        Tx6 = BeamX * 2;
                                        int Lz = (BeamY - 39) * 640 + Tx6 * 2;

                                        if ((Lz >= 0) && (Lz < colorData.Length))
                                        {
                                            for (int Bz6 = 0; Bz6 < 8; Bz6++)
                                            {
                                                uint ColL = (Va & 0x80) == 0x80 ? C1Ink : C1Paper;
                                                if ((ColL & 0xFF000000) != 0xFF000000)
                                                    ColL = (Va2 & 0x80) == 0x80 ? C2Ink : C2Paper;
                                                colorData[Lz++] = ColL;
                                                Va <<= 1;
                                                Va2 <<= 1;
                                            }
                                        }

                                        GetAttrColorsHiRes(Tx24 + 8, Ty, page, VRa);
                                        Va = Z80.VRAM[page][AdrI];
                                        Va2 = Z80.VRAM[page ^ 1][AdrI++];
                                        if ((Lz >= 0) && (Lz < colorData.Length))
                                        {
                                            for (int Bz6 = 0; Bz6 < 8; Bz6++)
                                            {
                                                uint ColL = (Va & 0x80) == 0x80 ? C1Ink : C1Paper;
                                                if ((ColL & 0xFF000000) != 0xFF000000)
                                                    ColL = (Va2 & 0x80) == 0x80 ? C2Ink : C2Paper;
                                                colorData[Lz++] = ColL;
                                                Va <<= 1;
                                                Va2 <<= 1;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        int x2 = BeamX * 2;
                                        int y2 = (BeamY - 39) * 640 + (x2 * 2);
                                        uint borderColor;

                                        if (GraphicsMode == 2)
                                        {
                                            int PaletteIdx = 0x3C00 + 48 + (3 * BorderColor);
                                            borderColor = 0xFF00;
                                            borderColor |= Z80.VRAM[page][PaletteIdx++];
                                            borderColor <<= 8;
                                            borderColor |= Z80.VRAM[page][PaletteIdx++];
                                            borderColor <<= 8;
                                            borderColor |= Z80.VRAM[page][PaletteIdx++];
                                        }
                                        else
                                            borderColor = ZXColorsUINT[BorderColor];

                                        if ((y2 >= 0) && (y2 < colorData.Length))
                                        {
                                            Array.Fill(colorData, borderColor, y2, 16);
                                        }
                                    }
                                    LastByteUlaReading = 0xFF;
                                }
                                Takts2 -= 4;
                                BeamX += 4;                                                 // Sync to X
                                BeamCounter += 4;

                                if (BeamX >= 180)
                                {
                                    BeamX = BeamX - 228; BeamY += 1;
                                }
                            }

                            break;

                        case 5:
                            if (lTiming != ModelSpectrum128)		// 48K
                            {
                                if ((BeamCounter > 14335) && (BeamCounter < 57343) && (BeamX >= 16) && (BeamX < 144))
                                {
                                    LastByteUlaReading = 0;
                                    if ((BeamX >= 0) && (BeamY >= 64))
                                    {
                                        //Jump to VRAM display byte begin  /2  1/2 horizontal pixels = byte (8pixels)
                                        int Tx = BeamX * 2;
                                        int Ty = BeamY - 40;
                                        int Lz = Ty * 640 + Tx * 2;
                                        int Lz1 = Ty * 1280 + Tx * 2;
                                        // Mode 5 draws two output lines per ULA line into a
                                        // 1280-stride buffer, plane 1 on the lower line and plane
                                        // 0 on the upper, 4 bits per pixel. The bound keeps room
                                        // for Lz1 + 640.
                                        int HGFX5size = colorDataUHD.Length - 640;

                                        for (int Bv4 = 0; Bv4 < 16; Bv4++)
                                        {
                                            if ((Lz1 >= 0) && (Lz1 < HGFX5size))
                                            {
                                                colorDataUHDtemp[Lz1 + 640] = HGFX_IndexColors[HGFX_Pix5(Lz, 1) & 0xF] | (0xFF000000);
                                                BgCover[Lz1 + 640] = (byte)(((HGFX_Pix5(Lz, 1) & 0xF)) != 0 ? 1 : 0);
                                                colorDataUHDtemp[Lz1] = HGFX_IndexColors[HGFX_Pix5(Lz, 0) & 0xF] | (0xFF000000);
                                                BgCover[Lz1] = (byte)(((HGFX_Pix5(Lz, 0) & 0xF)) != 0 ? 1 : 0);
                                                Lz++;
                                                Lz1++;
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        int Tx = BeamX * 2;
                                        int Ty = BeamY - 40;
                                        int Lz = Ty * 640 + Tx * 2;
                                        int Lz1 = Ty * 1280 + Tx * 2;
                                        int HGFX5size = colorDataUHD.Length - 640;
                                        uint ColorN = HGFX_BorderOverride >= 0 ? HGFX_BorderColor() | 0xFF000000
                                            : HGFX_BorderInColorIndex0 ? HGFX_IndexColors[(int)BorderColor] | 0xFF000000
                                            : BorderCLR;

                                        for (int Bv4 = 0; Bv4 < 16; Bv4++)
                                        {
                                            if ((Lz1 >= 0) && (Lz1 < HGFX5size))
                                            {
                                                colorDataUHDtemp[Lz1 + 640] = ColorN; BgCover[Lz1 + 640] = 0;
                                                colorDataUHDtemp[Lz1] = ColorN; BgCover[Lz1] = 0;
                                                Lz++;
                                                Lz1++;
                                            }
                                        }
                                    }
                                    LastByteUlaReading = 0xFF;

                                }
                                Takts2 -= 4;
                                BeamX += 4;                                                 // Sync to X
                                BeamCounter += 4;

                                if (BeamX >= 176)
                                {
                                    BeamX = BeamX - 224; BeamY += 1;
                                }
                            }
                            else
                            {
                                if ((BeamCounter >= 14364) && (BeamCounter < 58140) && (BeamX >= 16) && (BeamX < 144))
                                {
                                    int Tx = BeamX * 2;
                                    int Ty = BeamY - 39;
                                    int Lz = Ty * 640 + Tx * 2;
                                    int Lz1 = Ty * 1280 + Tx * 2;
                                    int HGFX5size = colorDataUHD.Length - 640;

                                    for (int Bv4 = 0; Bv4 < 16; Bv4++)
                                    {
                                        if ((Lz1 >= 0) && (Lz1 < HGFX5size))
                                        {
                                            colorDataUHDtemp[Lz1 + 640] = HGFX_IndexColors[HGFX_Pix5(Lz, 1) & 0xF] | (0xFF000000);
                                            BgCover[Lz1 + 640] = (byte)(((HGFX_Pix5(Lz, 1) & 0xF)) != 0 ? 1 : 0);
                                            colorDataUHDtemp[Lz1] = HGFX_IndexColors[HGFX_Pix5(Lz, 0) & 0xF] | (0xFF000000);
                                            BgCover[Lz1] = (byte)(((HGFX_Pix5(Lz, 0) & 0xF)) != 0 ? 1 : 0);
                                            Lz++;
                                            Lz1++;
                                        }
                                    }
                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        int Tx = BeamX * 2;
                                        int Ty = (BeamY - 39) * 1280 + (Tx * 2);
                                        int HGFX5size = colorDataUHD.Length - 640;
                                        uint ColorN = HGFX_BorderOverride >= 0 ? HGFX_BorderColor() | 0xFF000000
                                            : HGFX_BorderInColorIndex0 ? HGFX_IndexColors[(int)BorderColor] | 0xFF000000
                                            : BorderCLR;

                                        for (int Bc4 = 0; Bc4 < 16; Bc4++)
                                        {
                                            if ((Ty >= 0) && (Ty < HGFX5size))
                                            {
                                                colorDataUHDtemp[Ty + 640] = ColorN; BgCover[Ty + 640] = 0;
                                                colorDataUHDtemp[Ty++] = ColorN; BgCover[Ty - 1] = 0;
                                            }
                                        }
                                    }
                                    LastByteUlaReading = 0xFF;
                                }
                                Takts2 -= 4;
                                BeamX += 4;                                                 // Sync to X
                                BeamCounter += 4;

                                if (BeamX >= 176)
                                {
                                    BeamX = BeamX - 228; BeamY += 1;
                                }
                            }
                            break;

                        case 6:
                            // PAL modes catch up with the beam: every pixel up to BeamCounter *
                            // 393,120 / 69,888 is drawn in one pass, capped at the frame size. The
                            // ratio is exactly 5.625 pixels per T-state, so BeamCounter 1,000
                            // brings the frame to pixel 5,625.
                            long DotClk_prepocet = (long)BeamCounter * 393120 / PAL_FrameTakts;
                            if (DotClk_prepocet > 393120) DotClk_prepocet = 393120;

                            // HAM decoding in the PAL modes is used only with GraphicsModeEmul;
                            // otherwise every byte is a palette index.
                            bool HGFXplanarHAM = GraphicsModeEmul && HGFX_HAM != 0;

                            while (PAL_PixelsWritten < DotClk_prepocet)
                            {
                                // Scroll is latched at the start of each 720-pixel line.
                                if ((PAL_PixelsWritten % 720) == 0)
                                    HGFX_ScrollLatch();
                                byte src6 = HGFXVideoPAL[HGFX_ScrollOn ? HGFX_ScrollPAL(PAL_PixelsWritten, 720, 546) : PAL_PixelsWritten];
                                uint pixel6;
                                if (HGFXplanarHAM)
                                {
                                    if (HGFX_HAM == 1)
                                    {
                                        int toFill = src6 & HGFX_FillMask;
                                        int toPaper = src6 & (HGFX_FillMask ^ 0xFF);
                                        if (toFill != 0)
                                            FILLclr = toFill;
                                        pixel6 = toPaper != 0 ? HGFX_IndexColors[toPaper] : HGFX_IndexColors[FILLclr];
                                    }
                                    else
                                    {
                                        pixel6 = HGFX_HAM8_ColorFromByte(src6);
                                    }
                                }
                                else
                                {
                                    pixel6 = HGFX_IndexColors[src6];
                                }
                                pixel6 |= 0xFF000000;
                                colorDataPALtemp[PAL_PixelsWritten] = pixel6;
                                BgCover[PAL_PixelsWritten] = (byte)(((HGFXplanarHAM && HGFX_HAM == 1 && (src6 & (HGFX_FillMask ^ 0xFF)) == 0) ? FILLclr : src6) != 0 ? 1 : 0);
                                PAL_PixelsWritten += 1;
                            }
                            PAL_BeamX = (int)(DotClk_prepocet % 720);
                            PAL_BeamY = (int)(DotClk_prepocet / 720);
                            Takts2 -= 4;
                            BeamX += 4;                                                 // Sync to X
                            BeamCounter += 4;

                            if (BeamX >= 176)
                            {
                                BeamX = BeamX - 224; BeamY += 1;
                            }

                            break;

                        case 7:
                            // Mode 7 needs 414,720 pixels per frame, about 5.93 per T-state.
                            long DotClk_prepocet7 = (long)BeamCounter * 414720 / PAL_FrameTakts;
                            if (DotClk_prepocet7 > 414720) DotClk_prepocet7 = 414720;

                            bool HGFXplanarHAM7 = GraphicsModeEmul && HGFX_HAM != 0;

                            while (PAL_PixelsWritten < DotClk_prepocet7)
                            {
                                if ((PAL_PixelsWritten % 720) == 0)
                                    HGFX_ScrollLatch();
                                byte src7 = HGFXVideoPAL[HGFX_ScrollOn ? HGFX_ScrollPAL(PAL_PixelsWritten, 720, 576) : PAL_PixelsWritten];
                                uint pixel7;
                                if (HGFXplanarHAM7)
                                {
                                    if (HGFX_HAM == 1)
                                    {
                                        int toFill = src7 & HGFX_FillMask;
                                        int toPaper = src7 & (HGFX_FillMask ^ 0xFF);
                                        if (toFill != 0)
                                            FILLclr = toFill;
                                        pixel7 = toPaper != 0 ? HGFX_IndexColors[toPaper] : HGFX_IndexColors[FILLclr];
                                    }
                                    else
                                    {
                                        pixel7 = HGFX_HAM8_ColorFromByte(src7);
                                    }
                                }
                                else
                                {
                                    pixel7 = HGFX_IndexColors[src7];
                                }
                                pixel7 |= 0xFF000000;
                                colorDataPALtemp[PAL_PixelsWritten] = pixel7;
                                BgCover[PAL_PixelsWritten] = (byte)(((HGFXplanarHAM7 && HGFX_HAM == 1 && (src7 & (HGFX_FillMask ^ 0xFF)) == 0) ? FILLclr : src7) != 0 ? 1 : 0);
                                PAL_PixelsWritten += 1;
                            }
                            PAL_BeamX = (int)(DotClk_prepocet7 % 720);
                            PAL_BeamY = (int)(DotClk_prepocet7 / 720);
                            Takts2 -= 4;
                            BeamX += 4;                                                 // Sync to X
                            BeamCounter += 4;

                            if (BeamX >= 176)
                            {
                                BeamX = BeamX - 224; BeamY += 1;
                            }

                            break;

                        case 8:
                        case 9:
                            // CHUNKY: 360x288, frame v jedne plane
                            long cDotClk = (long)BeamCounter * 103680 / PAL_FrameTakts;
                            if (cDotClk > 103680) cDotClk = 103680;
                            // Chunky frames are 360 x 288 = 103,680 bytes. Mode 8 shows the plane
                            // at HGFX_VisibleVideoram * 103,680; mode 9 always shows plane 0.
                            int ThisPlane = (lHgfx == 8) ? (HGFX_VisibleVideoram * 103680) : 0;
                            // Planar HAM pri PAL: aktivuj pri Mode=9 (CHUNKY) nebo Mode=8 s GraphicsModeEmul
                            bool chunkyHAM = (HGFX_HAM == 1);
                            bool chunkyHAM8 = (lHgfx == 9 || GraphicsModeEmul) && (HGFX_HAM == 2);
                            while (PAL_PixelsWritten < cDotClk)
                            {
                                int tX = PAL_PixelsWritten / 360;
                                int tP = PAL_PixelsWritten % 360;

                                // Scroll latch jednou per radek
                                if (tP == 0)
                                    HGFX_ScrollLatch();

                                byte src = HGFXVideoPAL[ThisPlane + (HGFX_ScrollOn ? HGFX_ScrollPAL(PAL_PixelsWritten, 360, 288) : PAL_PixelsWritten)];

                                // Pro HAM pouzij byte bitfieldy: spodni HGFX_FillMask = barva vyplne,
                                // horni = transparent.
                                uint pixel;
                                if (chunkyHAM)
                                {
                                    int crFill = src & HGFX_FillMask;
                                    int crBord = src & (HGFX_FillMask ^ 0xFF);
                                    if (crFill != 0)
                                        FILLclr = crFill;
                                    pixel = crBord != 0 ? HGFX_IndexColors[crBord] : HGFX_IndexColors[FILLclr];
                                } else if (chunkyHAM8)
                                {
                                    pixel = HGFX_HAM8_ColorFromByte(src);
                                }
                                else
                                {
                                    pixel = HGFX_IndexColors[src];
                                }
                                pixel |= 0xFF000000;
                                // Chunky pixels land in the left 360 columns of the 720-wide
                                // output, on row tX.
                                colorDataPALtemp[tX * 720 + tP] = pixel;
                                BgCover[tX * 720 + tP] = (byte)(((chunkyHAM && (src & (HGFX_FillMask ^ 0xFF)) == 0) ? FILLclr : src) != 0 ? 1 : 0);
                                PAL_PixelsWritten += 1;
                            }
                            PAL_BeamX = (int)(cDotClk % 360);
                            PAL_BeamY = (int)(cDotClk / 360);
                            Takts2 -= 4;
                            BeamX += 4;
                            BeamCounter += 4;
                            if (BeamX >= 176)
                            {
                                BeamX = BeamX - 224; BeamY += 1;
                            }
                            break;
                    }
                }
            }
        }

        // Zavolat jednou per radek smycky pres Takts.
        private static void HGFX_ScrollLatch()
        {
            // Scroll is active only when an X or Y offset is set; a width or height alone changes
            // nothing.
            HGFX_SX = HGFX_ScrollXr; HGFX_SY = HGFX_ScrollYr;
            HGFX_SW = HGFX_ScrollWr; HGFX_SH = HGFX_ScrollHr;
            HGFX_ScrollOn = HGFX_SX != 0 || HGFX_SY != 0;
        }

        public static void HGFX_ScrollReset()
        {
            HGFX_ScrollHr = 0; HGFX_ScrollWr = 0; HGFX_ScrollYr = 0; HGFX_ScrollXr = 0; HGFX_ScrollLatch();
        }

        /// <summary>Per-mode okenko + modulo scroll. true pokud pixel lezi ve viewportu
        /// (jinak scroll neovlivni; caller drzi edge color). Transformuje X i Y.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool HGFX_ScrollMap(ref int X, ref int Y, int ModeW, int ModeH)
        {
            // Viewport size is the scroll width or height, or the mode size when that is 0 or
            // larger than the mode. Pixels outside it are returned unmoved. Inside it offsets
            // wrap: width 256, offset 10 and X 250 map to 4.
            int PW = (HGFX_SW == 0 || HGFX_SW > ModeW) ? ModeW : HGFX_SW;
            int PH = (HGFX_SH == 0 || HGFX_SH > ModeH) ? ModeH : HGFX_SH;
            if (X < 0 || Y < 0 || X >= PW || Y >= PH) return false;
            X = (X + HGFX_SX) % PW;
            Y = (Y + HGFX_SY) % PH;
            return true;
        }

        // Idx (z Z80 loopu, row-stride 640). Jen caller guard: ScrollOn.
        private static int HGFX_Scroll640(int Idx)
        {
            // Converts a 640-stride output index to coordinates from the paper origin (64, 24) and
            // back again. In low-res one source pixel spans two output pixels, so the odd half is
            // kept in off and added back.
            int zY = Idx / 640;
            int zXpx = Idx - zY * 640;   // absolutni display pixel
            int Y = zY - 24;
            int zXp = zXpx - 64;
            if (zXp < 0 || Y < 0) return Idx;
            if (HGFX_HiRes)
            {
                int X = zXp; // 1 pix/byte
                if (!HGFX_ScrollMap(ref X, ref Y, 512, 192)) return Idx;
                return (24 + Y) * 640 + 64 + X;
            }
            else
            {
                int X = zXp >> 1;      // 2 pix/byte
                int off = zXp & 1;
                if (!HGFX_ScrollMap(ref X, ref Y, 256, 192)) return Idx;
                return (24 + Y) * 640 + 64 + X * 2 + off;
            }
        }

        // Cte jeden HGFXVideo plane pres video aperture (noscroll shortcut).
        private static byte HGFX_Pix5(int Idx, int Plane)
        {
            if (!HGFX_ScrollOn) return HGFXVideo[Plane, Idx];
            int zY = Idx / 640;
            int zp = Idx - zY * 640 - 64;
            // Mode 5 interleaves the planes by line: virtual line (row - 24) * 2 + plane spans 384
            // lines, and after scrolling its low bit picks the plane again.
            int Yw = (zY - 24) * 2 + Plane;
            if (zp < 0 || Yw < 0 || !HGFX_ScrollMap(ref zp, ref Yw, 512, 384))
                return HGFXVideo[Plane, Idx];
            return HGFXVideo[Yw & 1, (24 + (Yw >> 1)) * 640 + 64 + zp];
        }

        // PAL linearni index; scroll uvnitr W/H stranky.
        private static int HGFX_ScrollPAL(int Idx, int ModeW, int ModeH)
        {
            int Yp = Idx / ModeW;
            int Xp = Idx - Yp * ModeW;
            if (!HGFX_ScrollMap(ref Xp, ref Yp, ModeW, ModeH)) return Idx;
            return Yp * ModeW + Xp;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static uint HGFX_HAM8_Color(int FD0)
        {
            return HGFX_HAM8_ColorFromByte(HGFXVideo[HGFX_VisibleVideoram, FD0]);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static uint HGFX_HAM8_ColorFromByte(byte Clr)
        {
            // HAM8: top bits 00 load a palette colour. 10, 11 and 01 replace the low, middle and
            // high colour byte with the 6-bit value shifted left 2 (0-252) and keep the other
            // bytes. 0x9F sets the low byte to 0x7C. The result carries to the following pixels
            // until the border resets HAMclr.
            switch (Clr & 0xC0)
            {
                case 0x00:
                    HAMclr = HGFX_IndexColors[Clr];
                    break;
                case 0x80:
                    HAMclr &= 0xFFFF00;
                    HAMclr += ((uint)Clr & 0x3F) << 2;
                    HAMclr |= 0xFF000000;
                    break;
                case 0xC0:
                    HAMclr &= 0xFF00FF;
                    HAMclr += ((uint)Clr & 0x3F) << 10;
                    HAMclr |= 0xFF000000;
                    break;
                case 0x40:
                    HAMclr &= 0x00FFFF;
                    HAMclr += ((uint)Clr & 0x3F) << 18;
                    HAMclr |= 0xFF000000;
                    break;
            }
            return HAMclr;
        }

        private static uint GetBorderColor(int index)
        {
            // ULA+ border colours come from entries 8-15, the paper half of the first group.
            if (UlaPlusPaletteEnable && UlaPlus_Reg64)
                return UlaPlusColorB2UINT(UlaPlusColors[index + 8]);

            return ZXColorsUINT[index];
        }

        private static void RadastanStep(bool Timing128, int VideoPageOffset)
        {
            // Radastan: 128 x 96 at 4 bits per pixel. Each pair of ULA lines shows one source
            // line, and each 4 T-state step two bytes, four pixels of four output pixels each.
            int BeamY0 = Timing128 ? 63 : 64;
            int BeamWrap = Timing128 ? 228 : 224;
            bool Visible = Timing128
                ? BeamCounter >= 14364 && BeamCounter < 58140
                : BeamCounter > 14335 && BeamCounter < 57343;
            Visible = Visible && BeamX >= 16 && BeamX < 144 && BeamY >= BeamY0 && BeamY < BeamY0 + 192;

            if (BeamX >= 0)
            {
                int DstX = (BeamY - 40) * 640 + (BeamX << 2);
                if (DstX >= 0 && DstX + 16 <= colorData.Length)
                {
                    // Palette bank bits 0-1 select one of four 16-entry ULA+ groups; bank bit 2
                    // moves the border to entries 8-15 of that group.
                    int PalBase = (RadasPalBank & 3) << 4;
                    if (Visible)
                    {
                        int LineY = (BeamY - BeamY0) >> 1;
                        int ByteX = (BeamX - 16) >> 1;
                        // Source lines are 64 + RadasPadding bytes apart from RadasOffset, in the
                        // second bitmap half when port 0xFF bit 0 is set, wrapped to 16K. Ten
                        // lines below the top at BeamX 20 with no padding reads offset + 5 * 64 +
                        // 2.
                        int SrcAddress = ((LastValPort255 & 1) != 0 ? 0x2000 : 0x0000)
                            + RadasOffset + (LineY * (64 + RadasPadding)) + ByteX;
                        byte[] Src = Z80.VRAM[VideoPageOffset];
                        for (int k = 0; k < 2; k++)
                        {
                            int Value = Src[(SrcAddress + k) & 0x3FFF];
                            int Idx1 = Value >> 4;
                            int Idx2 = Value & 0xF;
                            uint Color1 = UlaPlusColorB2UINT(UlaPlusColors[PalBase | Idx1]);
                            uint Color2 = UlaPlusColorB2UINT(UlaPlusColors[PalBase | Idx2]);
                            int Dst = DstX + (k << 3);
                            for (int b = 0; b < 4; b++)
                            {
                                colorData[Dst + b] = Color1;
                                colorData[Dst + 4 + b] = Color2;
                                BgCover[Dst + b] = (byte)(Idx1 != 0 ? 1 : 0);
                                BgCover[Dst + 4 + b] = (byte)(Idx2 != 0 ? 1 : 0);
                            }
                        }
                        LastByteUlaReading = 0;
                    }
                    else
                    {
                        uint Border = UlaPlusColorB2UINT(UlaPlusColors[PalBase | ((RadasPalBank & 4) << 1) | (BorderColor & 7)]);
                        Array.Fill(colorData, Border, DstX, 16);
                        Array.Fill(BgCover, (byte)0, DstX, 16);
                        LastByteUlaReading = 0xFF;
                    }
                }
            }

            HAMclr = 0xFF000000;
            Takts2 -= 4;
            BeamX += 4;
            BeamCounter += 4;
            // Wraps at 176 or 180 like the main loop, so BeamX returns to -48 either way.
            if (BeamX >= BeamWrap - 48)
            {
                BeamX -= BeamWrap;
                BeamY += 1;
            }
        }


		/// <summary>
		/// ULA+ barva je jeden bajt GGGRRRBB.
		/// Tato metoda prevadi pametovou barvu na UINT kterou emulator umi spravne renderovat
		/// </summary>
		/// <param name="CLR">byte ze systemu ULA+</param>
		/// <returns></returns>
		public static uint UlaPlusColorB2UINT(byte CLR)
        {
            // Bits 5-7 and bits 2-4 are moved to the top of a byte, and bits 0-1 to its top two
            // bits with 32 added when bit 1 is set. Scaling by 1.1383928 takes the 3-bit maximum
            // 224 to 255, and 192 + 32 from the 2-bit field also to 255. The bits 0-1 value ends
            // in result bits 16-23, bits 5-7 in bits 8-15 and bits 2-4 in bits 0-7.
            float R3 = (CLR & 0xE0);
            float G3 = ((CLR & 0x1C) << 3);
            float B2 = ((CLR & 0x3) << 6);

            if ((CLR & 0x2) == 0x2)
                B2 += 32;

            R3 *= 1.1383928f;
            G3 *= 1.1383928f;
            B2 *= 1.1383928f;

            int Result;
            // Monochrome colour mode mixes the three into one grey level.
            if (SelectedColorMode == 2)
            {
                R3 *= 0.39f;
                G3 *= 0.82f;
                B2 *= 0.16f;
                R3 += G3 + B2;
                Result = (((int)R3) << 16) | (((int)R3) << 8) | ((int)R3);
            }
            else
                Result = (((int)B2) << 16) | (((int)R3) << 8) | ((int)G3);

            return (uint)(Result | 0xFF000000);
        }

        private static uint VideoSync3(int pX, int pY)
        {
            //X=0-31,Y=0-191
            int X = pX;
            int Y = pY;
            // pX is a pixel column 0-255: X / 8 picks the byte and X & 7 the bit.
            int Adr = VideoAdressTable[Y] + (X / 8);						//line,pos
            int AttrAdr = 0x1800 + ((Y / 8) * 32) + (X / 8);
            byte screen = Z80.RAM[Adr, VideoPage];
            byte attr = Z80.RAM[AttrAdr, VideoPage];
            X &= 7;

            int veta = 128 >> X;

            int c;
            if (UlaPlusPaletteEnable && UlaPlus_Reg64)
            {
                // ULA+ index: attribute bits 6-7 pick a 16-entry group, ink is entry 0-7 and paper
                // 8-15. Attribute 0xC5 gives ink 53 and paper 56.
                if ((veta & screen) == 0)
                    c = ((attr & 0x38) >> 3) | ((attr & 0xC0) >> 2) | 8;
                else
                    c = (attr & 0x7) | ((attr & 0xC0) >> 2);
                return UlaPlusColorB2UINT(UlaPlusColors[c]);
            }

            if ((veta & screen) == 0)
            {
                c = ((attr & 0x38) >> 3);
                X = (attr & 0x07);
            }
            else
            {
                c = (attr & 0x07);
                X = ((attr & 0x38) >> 3);
            }

            if ((attr & 0x40) != 0)
            {
                c |= 0x8;
                X |= 0x8;
            }

            // While flash is on, the swapped colour in X is returned.
            if (((attr & 0x80) != 0) && XNA.Flash)
                return ZXColorsUINT[X];
            else
                return ZXColorsUINT[c];
        }

        /// <summary>
        /// Pro rezim multicoloru, ziskani videoram pointeru u aktualnim X a Y
        /// </summary>
        /// <param name="pX"></param>
        /// <param name="pY"></param>
        /// <returns></returns>
        private static byte GetVideoByte(int pX, int pY)
        {
            int Adr = VideoAdressTable[pY] + (pX / 8);						//line,pos
            return Z80.RAM[Adr, VideoPage];
        }

        private static void GetAttrColors(int pX, int pY, bool TimexAttr, int TimexOffset, int VideoPageTmp)
        {
            C1Paper = 0;
            C1Ink = 0;

            // Timex hi-colour reads one attribute per pixel line at 0x2000 in bitmap layout;
            // otherwise one per 8 x 8 cell at 0x1800, moved by TimexOffset for the second screen.
            int AttrAdr = (TimexAttr) ? (0x2000 + VideoAdressTable[pY] + (pX >> 3)) : (TimexOffset + 0x1800 + ((pY & 0xF8) << 2) + (pX >> 3));
            byte attr = Z80.VRAM[VideoPageTmp][AttrAdr];

            if (UlaPlusPaletteEnable && UlaPlus_Reg64)
            {
                C1Paper = UlaPlusColorB2UINT(UlaPlusColors[((attr & 0x38) >> 3) | ((attr & 0xC0) >> 2) | 8]);
                C1Ink = UlaPlusColorB2UINT(UlaPlusColors[(attr & 0x7) | ((attr & 0xC0) >> 2)]);
                return;
            }

            int c, d;
            if (((attr & 0x80) != 0) && XNA.Flash)
            {
                d = (attr & 0x38) >> 3; c = (attr & 0x07);		// in FLASH funcion
            }
            else
            {
                c = (attr & 0x38) >> 3; d = (attr & 0x07);
            }
            if ((attr & 0x40) != 0)				// detekce pro BRIGHT
            {
                d |= 0x8; c |= 0x8;
            }

            C1Paper = ZXColorsUINT[c];
            C1Ink = ZXColorsUINT[d];

            if (LMN128 && KeyLayerEnable)
            {
                int c2 = 0, d2 = 0;
                byte attr2 = Z80.VRAM[VideoPageTmp ^ 1][AttrAdr];
                if (((attr2 & 0x80) != 0) && XNA.Flash)
                {
                    d2 = (attr2 & 0x38) >> 3; c2 = (attr2 & 0x07);		// in FLASH funcion
                }
                else
                {
                    c2 = (attr2 & 0x38) >> 3; d2 = (attr2 & 0x07);
                }
                if ((attr2 & 0x40) != 0)				// detekce pro BRIGHT
                {
                    d2 |= 0x8; c2 |= 0x8;
                }

                C2Paper = ZXColorsUINT[c2];
                C2Ink = ZXColorsUINT[d2];

                // Bright black (8) counts as black when compared with KeyLayerIndex. A matching
                // colour loses its alpha byte, which makes the renderer show the other page there.
                if (c == 8) c = 0;
                if (d == 8) d = 0;

                if (VideoPageTmp == 0)
                {
                    if (KeyLayerIndex == c)
                        C1Paper &= 0x00FFFFFF;
                    if (KeyLayerIndex == d)
                        C1Ink &= 0x00FFFFFF;
                }
                else
                {
                    if (KeyLayerIndex == c)
                        C1Paper &= 0x00FFFFFF;
                    if (KeyLayerIndex == d)
                        C1Ink &= 0x00FFFFFF;
                }
            }
        }

        private static void GetAttrColorsHiRes(int pX, int pY, int VideoPageTmp, int KeyLayer)
        {
            // Hi-res attributes: one per 8 x 4 cell, 64 per row from 0x3000.
            int AttrAdr = 0x3000 + ((pY / 4) * 64) + (pX / 8);
            byte attr = Z80.VRAM[VideoPageTmp][AttrAdr];
            if (GraphicsMode == 1)
            {
                int c, d;
                if (((attr & 0x80) != 0) && XNA.Flash)
                {
                    d = (attr & 0x38) >> 3; c = (attr & 0x07);		// in FLASH funcion
                }
                else
                {
                    c = (attr & 0x38) >> 3; d = (attr & 0x07);
                }
                if ((attr & 0x40) != 0)				// detekce pro BRIGHT
                {
                    d |= 0x8; c |= 0x8;
                }

                C1Paper = ZXColorsUINT[c];
                C1Ink = ZXColorsUINT[d];

                if (KeyLayerEnable)
                {
                    int c2 = 0, d2 = 0;
                    byte attr2 = Z80.VRAM[VideoPageTmp ^ 1][AttrAdr];
                    if (((attr2 & 0x80) != 0) && XNA.Flash)
                    {
                        d2 = (attr2 & 0x38) >> 3; c2 = (attr2 & 0x07);		// in FLASH funcion
                    }
                    else
                    {
                        c2 = (attr2 & 0x38) >> 3; d2 = (attr2 & 0x07);
                    }
                    if ((attr2 & 0x40) != 0)				// detekce pro BRIGHT
                    {
                        d2 |= 0x8; c2 |= 0x8;
                    }

                    C2Paper = ZXColorsUINT[c2];
                    C2Ink = ZXColorsUINT[d2];

                    int ck = c;
                    if (ck == 8) ck = 0;
                    int ki = d;
                    if (ki == 8) ki = 0;

                    if (KeyLayerIndex == ck)
                        C1Paper &= 0x00FFFFFF;
                    if (KeyLayerIndex == ki)
                        C1Ink &= 0x00FFFFFF;
                }
            }
            else
            {
                HRTCpaper = ((attr & 0xF0) >> 4);
                HRTCink = (attr & 0xF);

                // Mode 2: the attribute's high nibble is paper and low nibble ink, each picking
                // three bytes from the palette at 0x3C00 (ink) or 0x3C00 + 48 (paper). Bytes 0x12,
                // 0x34, 0x56 give 0xFF123456.
                int tmpPal = 0x3C00 + (3 * HRTCink);

                C1Ink = 0xFF00;
                C1Ink |= Z80.VRAM[VideoPageTmp][tmpPal++];
                C1Ink <<= 8;
                C1Ink |= Z80.VRAM[VideoPageTmp][tmpPal++];
                C1Ink <<= 8;
                C1Ink |= Z80.VRAM[VideoPageTmp][tmpPal++];

                tmpPal = 0x3C00 + (48) + (3 * HRTCpaper);
                C1Paper = 0xFF00;
                C1Paper |= Z80.VRAM[VideoPageTmp][tmpPal++];
                C1Paper <<= 8;
                C1Paper |= Z80.VRAM[VideoPageTmp][tmpPal++];
                C1Paper <<= 8;
                C1Paper |= Z80.VRAM[VideoPageTmp][tmpPal++];

                if (KeyLayerEnable)
                {
                    byte attr2 = Z80.VRAM[VideoPageTmp ^ 1][AttrAdr];
                    int hrtc2Paper = (attr2 & 0xF0) >> 4;
                    int hrtc2Ink = (attr2 & 0xF);

                    tmpPal = 0x3C00 + (3 * hrtc2Ink);
                    C2Ink = 0xFF00;
                    C2Ink |= Z80.VRAM[VideoPageTmp ^ 1][tmpPal++];
                    C2Ink <<= 8;
                    C2Ink |= Z80.VRAM[VideoPageTmp ^ 1][tmpPal++];
                    C2Ink <<= 8;
                    C2Ink |= Z80.VRAM[VideoPageTmp ^ 1][tmpPal++];

                    tmpPal = 0x3C00 + (48) + (3 * hrtc2Paper);
                    C2Paper = 0xFF00;
                    C2Paper |= Z80.VRAM[VideoPageTmp ^ 1][tmpPal++];
                    C2Paper <<= 8;
                    C2Paper |= Z80.VRAM[VideoPageTmp ^ 1][tmpPal++];
                    C2Paper <<= 8;
                    C2Paper |= Z80.VRAM[VideoPageTmp ^ 1][tmpPal++];

                    // KeyLayerIndex 16-31 keys the paper colour by its low nibble; 0-15 keys the
                    // ink.
                    if ((KeyLayerIndex >= 16) && ((KeyLayerIndex & 0xF) == HRTCpaper))
                        C1Paper &= 0x00FFFFFF;
                    if ((KeyLayerIndex < 16) && (KeyLayerIndex == HRTCink))
                        C1Ink &= 0x00FFFFFF;
                }
            }
        }

        public static void HGFX_ReadByte(int adr, int ReadedByte)
        {
            // Reads are captured only in HGFX mode 3. The pixels under the address go to
            // ColorCache and the byte read to ColorCacheB, so a following write of that same byte
            // copies them back as a blit.
            if ((!HGFX_On) || (HGFX_Mode != 3))  // Write only mode
                return;

            adr = adr - HGFX_VidAdr;

            if ((adr >= 0) && (adr < 6144))	// video aperture
            {
                HGFX_MT_byteRead = HGFX_MT_PlanarSpeed;
                ColorCacheB = ReadedByte;
                if (GraphicsMode == 6 || GraphicsMode == 7)   // forced to HGFX_PAL_MODE
                {
                    // PAL mapping: 8-bit HGFXVideoPAL, read (ctene) zpet ve stejnem rezimu
                    int tblHgfxPAL = (GraphicsMode == 6) ? 546 : 576;
                    // PAL modes use 90 bytes per 720-pixel line and chunky modes 45 bytes per
                    // 360-pixel line. Pixels outside the mode read as 0.
                    int readY6 = adr / 90;
                    int readX6 = (adr % 90) << 3;
                    // Offsets are 16-bit two's complement: 65,535 means -1 and 0xFFF0 means -16.
                    if (HGFX_ReadOffsetX < 32768) readX6 += HGFX_ReadOffsetX; else readX6 -= (65536 - HGFX_ReadOffsetX);
                    if (HGFX_ReadOffsetY < 32768) readY6 += HGFX_ReadOffsetY; else readY6 -= (65536 - HGFX_ReadOffsetY);
                    int readW6 = 8;
                    for (int Bz6 = 0, Bzm = readW6; Bz6 < Bzm; Bz6++)
                    {
                        if ((Bz6 + readX6) >= 0 && (Bz6 + readX6) < 720 && readY6 < tblHgfxPAL && readY6 >= 0)
                            ColorCache[Bz6] = HGFXVideoPAL[readX6 + Bz6 + (readY6 * 720)];
                        else
                            ColorCache[Bz6] = 0;
                    }
                }
                else if (GraphicsMode == 8 || GraphicsMode == 9)    // Mode=8|9 CHUNKY: 360x288
                {
                    int readY9 = adr / 45;
                    int readX9 = (adr % 45) << 3;
                    if (HGFX_ReadOffsetX < 32768) readX9 += HGFX_ReadOffsetX; else readX9 -= (65536 - HGFX_ReadOffsetX);
                    if (HGFX_ReadOffsetY < 32768) readY9 += HGFX_ReadOffsetY; else readY9 -= (65536 - HGFX_ReadOffsetY);
                    int readW9 = 8;
                    int planeR9 = HGFX_WriteVideoram;
                    if (HGFX_CopyUnselectedVideoram) planeR9 ^= 1;
                    int bankOffR9 = (GraphicsMode == 8) ? (planeR9 * 103680) : 0;
                    for (int Bz9 = 0; Bz9 < readW9; Bz9++)
                    {
                        if ((Bz9 + readX9) >= 0 && (Bz9 + readX9) < 360 && readY9 < 288 && readY9 >= 0)
                            ColorCache[Bz9] = HGFXVideoPAL[bankOffR9 + readX9 + Bz9 + (readY9 * 360)];
                        else
                            ColorCache[Bz9] = 0;
                    }
                }
                else
                {
                    int readY = 0, readX = 0;
                    if (!HGFX_LineMode)
                    {
                        // ZX address layout gives row = third * 64 + character row * 8 + pixel
                        // line, so address 0x0120 is row 9. Line mode uses 32 bytes per row in
                        // low-res and 64 in hi-res.
                        readY = (adr & 0x1800) >> 5;
                        readY += (adr & 0xE0) >> 2;
                        readY += (adr & 0x700) >> 8;
                    }
                    else
                    {
                        if (HGFX_HiRes)
                            readY = adr >> 6;		//640
                        else
                            readY = (adr)>>5;		// 320
                    }

                    if (HGFX_HiRes)
                        readX = (adr & 0x3F) << 3;		//640
                    else
                        readX = (adr & 0x1F) << 3;		// 320

                    if (HGFX_ReadOffsetX < 32768)
                        readX += HGFX_ReadOffsetX;
                    else
                        readX -= (65536 - HGFX_ReadOffsetX);
                    if (HGFX_ReadOffsetY < 32768)
                        readY += HGFX_ReadOffsetY;
                    else
                        readY -= (65536 - HGFX_ReadOffsetY);

                    int readW = 16;
                    if (HGFX_HiRes)
                    {
                        // HGFX_AdvPos00 puts address 0 at the paper origin: 64 pixels in (32
                        // before doubling in low-res) and 24 lines down.
                        if (HGFX_AdvPos00)
                        {
                            readX += 64;
                            readY += 24;
                        }
                        readW = 8;
                    }
                    else
                    {
                        if (HGFX_AdvPos00)
                        {
                            readX += 32;
                            readY += 24;
                        }
                        readX *= 2;
                    }

                    int plane = HGFX_WriteVideoram;
                    if (HGFX_CopyUnselectedVideoram)
                        plane ^= 1;


                    if (GraphicsMode == 5)
                    {
                        plane = readY & 1;
                        readY = readY >> 1;
                        readY += 12;
                    }


                    for (int Bz6 = 0, Bzm = readW; Bz6 < Bzm; Bz6++)
                    {
                        if ((Bz6 + readX) >= 0 && (Bz6 + readX) < 640 && readY < 240 && readY >= 0)
                            ColorCache[Bz6] = HGFXVideo[plane, readX + Bz6 + (readY * 640)];
                        else
                            ColorCache[Bz6] = 0;
                    }
                }
            }
        }

        public static void HGFX_WriteByte(int adr, int Value)
        {
            if ((!HGFX_On) || (!HGFX_WriteToMemEnable)) // write enable
                return;

            // Value is cut to a byte before any path uses it.
            uint val = (uint)(Value = Value & 0xff);

            int planar4adr = adr - HGFX_VidAdr;
            if ((planar4adr >= 0) && (planar4adr < 6144))	// video aperture
            {
                HGFX_MT_byteWrite = HGFX_MT_PlanarSpeed;
                if (GraphicsMode == 6 || GraphicsMode == 7)		// 720x576 (and 720x546)
                {
                    int tblHgfxPAL = (GraphicsMode == 6) ? 546 : 576;
                    if (!GraphicsModeEmul)
                    {
                        // Without GraphicsModeEmul the PAL modes keep only 2 bits of the ink and
                        // paper colour, and mode 8 keeps 4. The registers themselves are cut, not
                        // just this write.
                        HGFX_SelIndexColor &= 0x3;
                        HGFX_SelPaperIndexColor &= 0x3;
                    }
                    int writeY6 = planar4adr / 90;
                    int writeX6 = (planar4adr % 90) << 3;
                    if (HGFX_OffsetX < 32768) writeX6 += HGFX_OffsetX; else writeX6 -= (65536 - HGFX_OffsetX);
                    if (HGFX_OffsetY < 32768) writeY6 += HGFX_OffsetY; else writeY6 -= (65536 - HGFX_OffsetY);
                    int writeW6 = 8;
                    if (writeX6 < 720 && writeY6 < tblHgfxPAL)
                    {
                        switch (HGFX_Mode)
                        {
                            default:
                                return;
                            // Mode 1 plots ink for set bits and leaves clear bits alone; modes 3
                            // and 4 plot ink for set bits and paper for clear ones.
                            case 1:
                                for (int Bz6 = writeX6; Bz6 < (writeX6 + writeW6); Bz6++)
                                {
                                    if (Bz6 < 720)
                                    {
                                        if ((Value & 0x80) != 0)
                                        {
                                            if (Bz6 >= HGFX_WinX && Bz6 < (HGFX_WinX + HGFX_WinW) && writeY6 >= HGFX_WinY && writeY6 < (HGFX_WinY + HGFX_WinH))
                                            {
                                                // Only bits set in HGFX_PlanarMask change: existing
                                                // 0xA3 with mask 0x0F and colour 0x05 gives 0xA5.
                                                // Pixels outside the window are skipped.
                                                HGFXVideoPAL[Bz6 + (720 * writeY6)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                HGFXVideoPAL[Bz6 + (720 * writeY6)] |= (byte)(HGFX_SelIndexColor & HGFX_PlanarMask);
                                            }
                                        }
                                        Value <<= 1;
                                    }
                                }
                                break;
                            case 3:
                            case 4:
                                // optimal write
                                if (Value == ColorCacheB && HGFX_Mode == 3)
                                {
                                    // A mode 3 write of the byte just read copies the cached
                                    // pixels instead of expanding bits. ColorCacheB is then set to
                                    // -1, so each read serves one write.
                                    for (int Bz6 = 0; Bz6 < writeW6; Bz6++)
                                    {
                                        int tmp = writeX6 + Bz6;
                                        if (Bz6 < 720 && tmp >= HGFX_WinX && tmp < (HGFX_WinX + HGFX_WinW) &&
                                            writeY6 >= HGFX_WinY && writeY6 < (HGFX_WinY + HGFX_WinH))
                                        {
                                            HGFXVideoPAL[tmp + (720 * writeY6)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                            HGFXVideoPAL[tmp + (720 * writeY6)] |= (byte)(ColorCache[Bz6] & HGFX_PlanarMask);
                                        }
                                    }
                                    ColorCacheB = -1;
                                }
                                else
                                {
                                    for (int Bz6 = writeX6; Bz6 < (writeX6 + writeW6); Bz6++)
                                    {
                                        if (Bz6 < 720)
                                        {
                                            if ((Value & 0x80) != 0)
                                            {
                                                if (Bz6 >= HGFX_WinX && Bz6 < (HGFX_WinX + HGFX_WinW) && writeY6 >= HGFX_WinY && writeY6 < (HGFX_WinY + HGFX_WinH))
                                                {
                                                    HGFXVideoPAL[Bz6 + (720 * writeY6)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                    HGFXVideoPAL[Bz6 + (720 * writeY6)] |= (byte)(HGFX_SelIndexColor & HGFX_PlanarMask);
                                                }
                                            }
                                            else
                                            {
                                                if (Bz6 >= HGFX_WinX && Bz6 < (HGFX_WinX + HGFX_WinW) && writeY6 >= HGFX_WinY && writeY6 < (HGFX_WinY + HGFX_WinH))
                                                {
                                                    HGFXVideoPAL[Bz6 + (720 * writeY6)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                    HGFXVideoPAL[Bz6 + (720 * writeY6)] |= (byte)(HGFX_SelPaperIndexColor & HGFX_PlanarMask);
                                                }
                                            }
                                            Value <<= 1;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
                else if (GraphicsMode == 8 || GraphicsMode == 9)		// Mode=8|9: CHUNKY, 360x288, plane = WriteVideoram (8) nebo 0 (9)
                {
                    // bez GraphicsModeEmul mask na 4-bit
                    if (GraphicsMode == 8 && !GraphicsModeEmul)
                    {
                        HGFX_SelIndexColor &= 0xF;
                        HGFX_SelPaperIndexColor &= 0xF;
                    }
                    int planeW = (GraphicsMode == 8) ? HGFX_WriteVideoram : 0;
                    // Mode 8 writes the plane chosen by HGFX_WriteVideoram, 103,680 bytes per
                    // plane; mode 9 always writes plane 0.
                    int bankOff = planeW * (360 * 288);
                    int writeY9 = planar4adr / 45;
                    int writeX9 = (planar4adr % 45) << 3;
                    if (HGFX_OffsetX < 32768) writeX9 += HGFX_OffsetX; else writeX9 -= (65536 - HGFX_OffsetX);
                    if (HGFX_OffsetY < 32768) writeY9 += HGFX_OffsetY; else writeY9 -= (65536 - HGFX_OffsetY);
                    int writeW9 = 8;
                    if (writeX9 < 360 && writeY9 < 288)
                    {
                        switch (HGFX_Mode)
                        {
                            default:
                                return;
                            case 1:
                                for (int Bz9 = writeX9; Bz9 < (writeX9 + writeW9); Bz9++)
                                {
                                    if (Bz9 < 360)
                                    {
                                        if ((Value & 0x80) != 0)
                                        {
                                            if (Bz9 >= HGFX_WinX && Bz9 < (HGFX_WinX + HGFX_WinW) && writeY9 >= HGFX_WinY && writeY9 < (HGFX_WinY + HGFX_WinH))
                                            {
                                                HGFXVideoPAL[bankOff + Bz9 + (360 * writeY9)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                HGFXVideoPAL[bankOff + Bz9 + (360 * writeY9)] |= (byte)(HGFX_SelIndexColor & HGFX_PlanarMask);
                                            }
                                        }
                                        Value <<= 1;
                                    }
                                }
                                break;
                            case 3:
                            case 4:
                                if (Value == ColorCacheB && HGFX_Mode == 3)
                                {
                                    for (int Bz9 = 0; Bz9 < writeW9; Bz9++)
                                    {
                                        int sx9 = writeX9 + Bz9;
                                        if (Bz9 < 360 && sx9 >= HGFX_WinX && sx9 < (HGFX_WinX + HGFX_WinW) &&
                                            writeY9 >= HGFX_WinY && writeY9 < (HGFX_WinY + HGFX_WinH))
                                        {
                                            HGFXVideoPAL[bankOff + sx9 + (360 * writeY9)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                            HGFXVideoPAL[bankOff + sx9 + (360 * writeY9)] |= (byte)(ColorCache[Bz9] & HGFX_PlanarMask);
                                        }
                                    }
                                    ColorCacheB = -1;
                                }
                                else
                                {
                                    for (int Bz9 = writeX9; Bz9 < (writeX9 + writeW9); Bz9++)
                                    {
                                        if (Bz9 < 360)
                                        {
                                            if ((Value & 0x80) != 0)
                                            {
                                                if (Bz9 >= HGFX_WinX && Bz9 < (HGFX_WinX + HGFX_WinW) && writeY9 >= HGFX_WinY && writeY9 < (HGFX_WinY + HGFX_WinH))
                                                {
                                                    HGFXVideoPAL[bankOff + Bz9 + (360 * writeY9)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                    HGFXVideoPAL[bankOff + Bz9 + (360 * writeY9)] |= (byte)(HGFX_SelIndexColor & HGFX_PlanarMask);
                                                }
                                            }
                                            else
                                            {
                                                if (Bz9 >= HGFX_WinX && Bz9 < (HGFX_WinX + HGFX_WinW) && writeY9 >= HGFX_WinY && writeY9 < (HGFX_WinY + HGFX_WinH))
                                                {
                                                    HGFXVideoPAL[bankOff + Bz9 + (360 * writeY9)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                    HGFXVideoPAL[bankOff + Bz9 + (360 * writeY9)] |= (byte)(HGFX_SelPaperIndexColor & HGFX_PlanarMask);
                                                }
                                            }
                                            Value <<= 1;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
                else								// Klasicky multivideobit rezim
                {
                    int writeY = 0;
                    int writeX = 0;
                    int writeW = 16;
                    if (HGFX_HiRes)
                    {
                        // Hi-res uses 64 bytes per line and one output pixel per bit.
                        writeY = (planar4adr >> 6);
                        writeX = (planar4adr & 0x3F) << 3;
                        if (HGFX_OffsetX < 32768) writeX += HGFX_OffsetX; else writeX -= (65536 - HGFX_OffsetX);
                        if (HGFX_OffsetY < 32768) writeY += HGFX_OffsetY; else writeY -= (65536 - HGFX_OffsetY);
                        if (HGFX_AdvPos00)
                        {
                            writeX += 64;
                            writeY += 24;
                        };
                        writeW = 8;
                    }
                    else
                    {
                        // Low-res uses the ZX layout or, in line mode, 32 bytes per line. X is
                        // doubled and each bit covers two output pixels, so Value shifts only on
                        // odd columns.
                        if (!HGFX_LineMode)
                        {
                            writeY = (planar4adr & 0x1800) >> 5;
                            writeY += (planar4adr & 0xE0) >> 2;
                            writeY += (planar4adr & 0x700) >> 8;
                        }
                        else
                        {
                            writeY = planar4adr >> 5;
                        }
                        writeX = (planar4adr & 0x1F) << 3;
                        if (HGFX_OffsetX < 32768) writeX += HGFX_OffsetX; else writeX -= (65536 - HGFX_OffsetX);
                        if (HGFX_OffsetY < 32768) writeY += HGFX_OffsetY; else writeY -= (65536 - HGFX_OffsetY);
                        if (HGFX_AdvPos00)
                        {
                            writeX += 32;
                            writeY += 24;
                        };
                        writeX *= 2;
                    }

                    int plane = HGFX_WriteVideoram;
                    int tmp = writeY;

                    if (GraphicsMode == 5)
                    {
                        // tmp keeps the full-height line, offset to match the 48-line window
                        // origin of mode 5, while writeY becomes the half-height row within its
                        // plane.
                        tmp = writeY + 24;
                        plane = writeY & 1;
                        writeY = writeY >> 1;
                        writeY += 12;
                    }

                    if (writeX < 640 && writeY < 240)
                    {
                        switch (HGFX_Mode)
                        {
                            default:    // pixel plot
                                return;
                            case 1:     // Write
                                for (int Bz6 = writeX; Bz6 < (writeX + writeW); Bz6++)
                                {
                                    if (Bz6 < 640)
                                    {
                                        if ((Value & 0x80) != 0)
                                        {
                                            if (Bz6 >= HGFX_WinX && Bz6 < (HGFX_WinX + HGFX_WinW) && tmp >= HGFX_WinY && tmp < (HGFX_WinY + HGFX_WinH))
                                            {
                                                HGFXVideo[plane, Bz6 + (640 * writeY)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                HGFXVideo[plane, Bz6 + (640 * writeY)] |= (byte)(HGFX_SelIndexColor & HGFX_PlanarMask);
                                            }
                                        }
                                        if (HGFX_HiRes)
                                            Value <<= 1;
                                        else
                                        {
                                            if ((Bz6 & 1) == 1)
                                                Value <<= 1;
                                        }
                                    }
                                }
                                break;
                            case 3:     // optimal writing
                            case 4:
                                if (Value == ColorCacheB && HGFX_Mode == 3)
                                {
                                    for (int Bz6 = 0; Bz6 < writeW; Bz6++)
                                    {
                                        int ttmp = writeX + Bz6;
                                        if (Bz6 < 640 && ttmp >= HGFX_WinX && ttmp < (HGFX_WinX + HGFX_WinW) &&
                                            tmp >= HGFX_WinY && tmp < (HGFX_WinY + HGFX_WinH))
                                        {
                                            HGFXVideo[plane, ttmp + (640 * writeY)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                            HGFXVideo[plane, ttmp + (640 * writeY)] |= (byte)(ColorCache[Bz6] & HGFX_PlanarMask);
                                        }
                                    }
                                    ColorCacheB = -1;
                                }
                                else
                                {

                                    for (int Bz6 = writeX; Bz6 < (writeX + writeW); Bz6++)
                                    {
                                        if (Bz6 < 640)
                                        {
                                            if ((Value & 0x80) != 0)
                                            {
                                                if (Bz6 >= HGFX_WinX && Bz6 < (HGFX_WinX + HGFX_WinW) && tmp >= HGFX_WinY && tmp < (HGFX_WinY + HGFX_WinH))
                                                {
                                                    HGFXVideo[plane, Bz6 + (640 * writeY)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                    HGFXVideo[plane, Bz6 + (640 * writeY)] |= (byte)(HGFX_SelIndexColor & HGFX_PlanarMask);
                                                }
                                            }
                                            else	// 0
                                            {
                                                if (Bz6 >= HGFX_WinX && Bz6 < (HGFX_WinX + HGFX_WinW) && tmp >= HGFX_WinY && tmp < (HGFX_WinY + HGFX_WinH))
                                                {
                                                    HGFXVideo[plane, Bz6 + (640 * writeY)] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                    HGFXVideo[plane, Bz6 + (640 * writeY)] |= (byte)(HGFX_SelPaperIndexColor & HGFX_PlanarMask);
                                                }
                                            }
                                        }
                                        if (HGFX_HiRes)
                                            Value <<= 1;
                                        else
                                        {
                                            if ((Bz6 & 1) == 1)
                                                Value <<= 1;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
                return;
            }
            adr -= HGFX_IndexesAdr;
            if ((adr >= 0) && (adr < (256 * 3)))	// Indexes
            {
                // Palette: three bytes per index, so index 2 takes offsets 6-8. With
                // HGFX_RGB_palette, byte 0 goes to the low byte of the colour and byte 2 to the
                // high byte; otherwise the order is reversed.
                int index = adr / 3;
                if (HGFX_RGB_palette)
                {
                    switch (adr % 3)
                    {
                        case 0:
                            HGFX_IndexColors[index] = (HGFX_IndexColors[index] & 0xFFFF00) | ((uint)val);
                            break;
                        case 1:
                            HGFX_IndexColors[index] = (HGFX_IndexColors[index] & 0xFF00FF) | (((uint)val) << 8);
                            break;
                        case 2:
                            HGFX_IndexColors[index] = (HGFX_IndexColors[index] & 0x00FFFF) | (((uint)val) << 16);
                            break;
                    }
                }
                else
                {
                    switch (adr % 3)
                    {
                        case 2:
                            HGFX_IndexColors[index] = (HGFX_IndexColors[index] & 0xFFFF00) | ((uint)val);
                            break;
                        case 1:
                            HGFX_IndexColors[index] = (HGFX_IndexColors[index] & 0xFF00FF) | (((uint)val) << 8);
                            break;
                        case 0:
                            HGFX_IndexColors[index] = (HGFX_IndexColors[index] & 0x00FFFF) | (((uint)val) << 16);
                            break;
                    }
                }
                return;
            }
            // After the two subtractions adr is the offset from HGFX_RegAdr. With the defaults the
            // aperture is 0x4000-0x57FF, the registers 0x5B00-0x5B1F and the palette
            // 0x5C00-0x5EFF, and palette addresses are handled first.
            adr -= (HGFX_RegAdr - HGFX_IndexesAdr);
            if (adr >= 0)						//  Registers
            {
                switch (adr)
                {
                    case (0x0):		// select visible and write page, copy non-selected
                        // Bit 0 picks the shown plane, bit 1 the written plane, bit 2 the source,
                        // bit 3 enables the window and bit 4 chunky transparency. Hi-res has one
                        // plane, so the plane settings are forced to 0 there.
                        if (!HGFX_HiRes)
                        {
                            HGFX_VisibleVideoram = ((Value & 1) == 1) ? 1 : 0;
                            HGFX_WriteVideoram = ((Value & 2) == 2) ? 1 : 0;
                            HGFX_CopyUnselectedVideoram = ((Value & 4) == 0) ? (HGFX_WriteVideoram != 0) : (HGFX_WriteVideoram == 0);
                            HGFX_SourceVideoram = ((Value & 4) == 4) ? 1 : 0;
                            HGFX_WindowsEnable = (Value & 0x8) == 0x8;
                            HGFX_ChunkyTransparency = (Value & 0x10) == 0x10;
                            WindowsRecalc();
                        }
                        else
                        {
                            HGFX_VisibleVideoram = 0;		// always 0
                            HGFX_WriteVideoram = 0;
                            HGFX_CopyUnselectedVideoram = false;
                            HGFX_SourceVideoram = 0;
                            HGFX_WindowsEnable = (Value & 0x8) == 0x8;
                            HGFX_ChunkyTransparency = (Value & 0x10) == 0x10;
                            WindowsRecalc();
                        }
                        break;
                    case (0x1):
                        // Low two bits: 0 selects mode 1, 1 mode 3 and 2 mode 4; 3 leaves the mode
                        // unchanged.
                        switch (Value & 3)
                        {
                            default:
                                return;
                            case 0:
                                HGFX_Mode = 1;
                                break;
                            case 1:
                                HGFX_Mode = 3;
                                break;
                            case 2:
                                HGFX_Mode = 4;
                                break;
                        }
                        break;
                    case (0x2):
                        // Only values 1 and 2 act. Both restart HGFX_ResetBuffer_Pos from 0 and
                        // save the planar mask; 1 sets fast mode 3 and 2 sets fast mode 0.
                        switch (Value)
                        {
                            default:
                                return;
                            case 1:
                                Z80.HGFX_FastMode = 3;
                                HGFX_PlanarMaskTemp = HGFX_PlanarMask;
                                HGFX_ResetBuffer_Pos = 0;
                                break;
                            case 2:
                                Z80.HGFX_FastMode = 0;
                                HGFX_PlanarMaskTemp = HGFX_PlanarMask;
                                HGFX_ResetBuffer_Pos = 0;
                                break;
                        }
                        break;
                    case (0x3):
                        HGFX_SelIndexColor = Value;
                        break;
                    case (0x4):
                        // Mode 5 has 4-bit pixels, so the mask is cut to the low nibble.
                        HGFX_PlanarMask = (GraphicsMode == 5) ? Value & 0xF : Value;
                        break;
                    // Offsets
                    case (0x5): HGFX_OffsetX = (HGFX_OffsetX & 0xFF00) | (Value & 0xFF); break;
                    // Each 16-bit register spans two addresses, low byte first; writing one half
                    // keeps the other.
                    case (0x6): HGFX_OffsetX = (HGFX_OffsetX & 0xFF) | ((Value & 0xFF) << 8); break;
                    case (0x7): HGFX_OffsetY = (HGFX_OffsetY & 0xFF00) | (Value & 0xFF); break;
                    case (0x8): HGFX_OffsetY = (HGFX_OffsetY & 0xFF) | ((Value & 0xFF) << 8); break;
                    // ReadOffsets
                    case (0x9): HGFX_ReadOffsetX = (HGFX_ReadOffsetX & 0xFF00) | (Value & 0xFF); break;
                    case (0x0A): HGFX_ReadOffsetX = (HGFX_ReadOffsetX & 0xFF) | ((Value & 0xFF) << 8); break;
                    case (0x0B): HGFX_ReadOffsetY = (HGFX_ReadOffsetY & 0xFF00) | (Value & 0xFF); break;
                    case (0x0C): HGFX_ReadOffsetY = (HGFX_ReadOffsetY & 0xFF) | ((Value & 0xFF) << 8); break;
                    // HAM
                    case (0x0D): HGFX_HAM = Value & 3; break;
                    // paper
                    case (0x0E):
                        HGFX_SelPaperIndexColor = Value;
                        break;
                    case (0x0F): HGFX_FillMask = Value; break;
                    // Windows
                    case (0x10): HGFX_WinXraw = (HGFX_WinXraw & 0xFF00) + Value; WindowsRecalc(); break;
                    // Window writes recompute the effective window at once; scroll writes wait for
                    // the next line latch.
                    case (0x11): HGFX_WinXraw = (HGFX_WinXraw & 0xFF) + (Value << 8); WindowsRecalc(); break;
                    case (0x12): HGFX_WinYraw = (HGFX_WinYraw & 0xFF00) + Value; WindowsRecalc(); break;
                    case (0x13): HGFX_WinYraw = (HGFX_WinYraw & 0xFF) + (Value << 8); WindowsRecalc(); break;
                    case (0x14): HGFX_WinWraw = (HGFX_WinWraw & 0xFF00) + Value; WindowsRecalc(); break;
                    case (0x15): HGFX_WinWraw = (HGFX_WinWraw & 0xFF) + (Value << 8); WindowsRecalc(); break;
                    case (0x16): HGFX_WinHraw = (HGFX_WinHraw & 0xFF00) + Value; WindowsRecalc(); break;
                    case (0x17): HGFX_WinHraw = (HGFX_WinHraw & 0xFF) + (Value << 8); WindowsRecalc(); break;
                    // Scroll (surove): HGFX_LineMode nedotknut; latch na radku v Ula_Beam_Sync.
                    case (0x18): HGFX_ScrollXr = (HGFX_ScrollXr & 0xFF00) | Value; break;
                    case (0x19): HGFX_ScrollXr = (HGFX_ScrollXr & 0x00FF) | (Value << 8); break;
                    case (0x1A): HGFX_ScrollYr = (HGFX_ScrollYr & 0xFF00) | Value; break;
                    case (0x1B): HGFX_ScrollYr = (HGFX_ScrollYr & 0x00FF) | (Value << 8); break;
                    case (0x1C): HGFX_ScrollWr = (HGFX_ScrollWr & 0xFF00) | Value; break;
                    case (0x1D): HGFX_ScrollWr = (HGFX_ScrollWr & 0x00FF) | (Value << 8); break;
                    case (0x1E):
                        HGFX_ScrollHr = (HGFX_ScrollHr & 0xFF00) | Value; break;
                    case (0x1F):
                        HGFX_ScrollHr = (HGFX_ScrollHr & 0x00FF) | (Value << 8); break;

                    default:
                        return;
                }
            }

        }

        public static void WindowsRecalc()
        {
            // PAL and chunky windows are taken in mode pixels as written. In the 640-wide modes X
            // and width are doubled in low-res, X moves by 64 and Y by 24, or 48 in mode 5. Raw X
            // 10 in low-res gives 84.
            if (GraphicsMode == 6 || GraphicsMode == 7)			// forced to HGFX_PAL_MODE
            {
                if (HGFX_WindowsEnable)
                {
                    HGFX_WinX = HGFX_WinXraw;
                    HGFX_WinY = HGFX_WinYraw;
                    HGFX_WinW = HGFX_WinWraw;
                    HGFX_WinH = HGFX_WinHraw;
                }
                else
                {
                    HGFX_WinX = 0;
                    HGFX_WinY = 0;
                    HGFX_WinW = (GraphicsMode == 6) ? 720 : 720;
                    HGFX_WinH = (GraphicsMode == 6) ? 546 : 576;
                }
            }
            else if (GraphicsMode == 8 || GraphicsMode == 9)	// CHUNKY: windows v 360x288 coords
            {
                if (HGFX_WindowsEnable)
                {
                    HGFX_WinX = HGFX_WinXraw;
                    HGFX_WinY = HGFX_WinYraw;
                    HGFX_WinW = HGFX_WinWraw;
                    HGFX_WinH = HGFX_WinHraw;
                }
                else
                {
                    HGFX_WinX = 0;
                    HGFX_WinY = 0;
                    HGFX_WinW = 360;
                    HGFX_WinH = 288;
                }
            }
            else
            {
                if (HGFX_WindowsEnable)
                {
                    HGFX_WinX = ((HGFX_HiRes) ? HGFX_WinXraw : HGFX_WinXraw * 2) + 64;
                    HGFX_WinW = (HGFX_HiRes) ? HGFX_WinWraw : HGFX_WinWraw * 2;

                    HGFX_WinY = HGFX_WinYraw + ((GraphicsMode == 5) ? 48 : 24);
                    HGFX_WinH = HGFX_WinHraw;
                }
                else
                {
                    HGFX_WinX = 64;
                    HGFX_WinY = (GraphicsMode == 5) ? 48 : 24; ;
                    HGFX_WinW = 512;
                    HGFX_WinH = (GraphicsMode == 5) ? 384 : 192;
                }
            }
        }

        public static void FDMA_WriteByte(int adr, int Value)
        {
            // Two channel sets of 32 registers start at FastDMA_PortAdr, and set 1 answers only
            // when FDMA_ActiveChans is above 1. With the default base 0x10000, any address up to
            // 0xFFFF gives a negative offset and is ignored.
            int FDMA_Port = adr - FastDMA_PortAdr;
            if ((FDMA_Port >= 0) && (FDMA_Port < 64))
            {
                FDMA_Sada = FDMA_Port / 32;
                if (FDMA_Sada < FDMA_ActiveChans)
                {
                    FDMA_Port = FDMA_Port & 0x1F;	            // 0xFF1F xo 32
                    FDMA_def FDMA0 = FDMA_reg[FDMA_Sada];       // Reseni restartu DMA

                    switch (FDMA_Port)
                    {
                        default:
                            return;

                        case 0:     // 0xFF00	//kontrolni registr pro casovani nasledujcy operace
                            FLDIR_Prefs = Value;
                            FDMA_LastSada = FDMA_Sada;
                            // Register 0 starts a transfer from the working copies. 24-bit mode
                            // comes from bit 0 of register 16, so register 16 must be written
                            // before this one. Prefs bits 0 and 1 keep the source or destination
                            // position from the previous run instead of reloading the base.
                            FDMA24_active = (FDMA0.FLDIR_Prefs2 & 1) != 0;
                            FDMA0.FLDIR_Actived = FDMA24_active;

                            if ((FLDIR_Prefs & 1) == 0)
                            {
                                if (FDMA0.FLDIR_Actived)
                                    FDMA0.FLDIR_S_Adr24T = FDMA0.FLDIR_S_Adr24;
                                else
                                    FDMA0.FLDIR_S_Adr16T = FDMA0.FLDIR_S_Adr16;
                                FDMA0.FDMA_SfloatModeC = 0;
                            }
                            if ((FLDIR_Prefs & 2) == 0)
                            {
                                if (FDMA0.FLDIR_Actived)
                                    FDMA0.FLDIR_D_Adr24T = FDMA0.FLDIR_D_Adr24;
                                else
                                    FDMA0.FLDIR_D_Adr16T = FDMA0.FLDIR_D_Adr16;
                                FDMA0.FDMA_DfloatModeC = 0;
                            }
                            FDMA0.FillMode = (FLDIR_Prefs & 32) != 0;
                            FDMA0.FLDIR_S_CopyT = FDMA0.FLDIR_S_Copy;
                            FDMA0.FLDIR_D_CopyT = FDMA0.FLDIR_D_Copy;
                            if (FDMA24_active)
                            {
                                FLDIR_LengthT = FDMA0.FLDIR_Length24;
                            }
                            else
                            {
                                // A 16-bit length of 0 means 65,536 bytes.
                                FLDIR_LengthT = (FDMA0.FLDIR_Length16 == 0) ? 0x10000 : FDMA0.FLDIR_Length16 & 0xFFFF;    // min. 1 byte copy
                            }
                            FDMA0.FDMA_SfloatMode = (FLDIR_Prefs & 8) != 0;                  // sparse floatbus1 relative
                            FDMA0.FDMA_DfloatMode = (FLDIR_Prefs & 16) != 0;                 // sparse floatbus2 relative
                            XNA.FDMA_indicatorTimer = 2;		// DMA2 zaostrovaci hodiny 50Hz/2
                            break;

                        // porty menene pri provadeni
                        case 1: FDMA0.FLDIR_Length16 = (FDMA0.FLDIR_Length16 & 0xFF00) | (Value & 0xFF); break; 	 					        // 0xFF01
                        case 2: FDMA0.FLDIR_Length16 = (FDMA0.FLDIR_Length16 & 0xFF) | ((Value & 0xFF) << 8); break;

                        // Address and copy registers set both the base and the working copy, so a
                        // new value takes effect even on a continued transfer.
                        case 3: FDMA0.FLDIR_S_Adr16 = FDMA0.FLDIR_S_Adr16T = (FDMA0.FLDIR_S_Adr16 & 0xFF00) | (Value & 0xFF); break; 		// 0xFF03
                        case 4: FDMA0.FLDIR_S_Adr16 = FDMA0.FLDIR_S_Adr16T = (FDMA0.FLDIR_S_Adr16 & 0xFF) | ((Value & 0xFF) << 8); break;

                        case 5: FDMA0.FLDIR_S_Copy = FDMA0.FLDIR_S_CopyT = (FDMA0.FLDIR_S_CopyT & 0xFF00) | (Value & 0xFF); break;		// 0xFF05
                        case 6: FDMA0.FLDIR_S_Copy = FDMA0.FLDIR_S_CopyT = (FDMA0.FLDIR_S_CopyT & 0xFF) | ((Value & 0xFF) << 8); break;

                        case 7: FDMA0.FLDIR_S_Modulo = (FDMA0.FLDIR_S_Modulo & 0xFF00) | (Value & 0xFF); break;
                        case 8: FDMA0.FLDIR_S_Modulo = (FDMA0.FLDIR_S_Modulo & 0xFF) | ((Value & 0xFF) << 8); break;

                        case 9: FDMA0.FLDIR_D_Adr16 = FDMA0.FLDIR_D_Adr16T = (FDMA0.FLDIR_D_Adr16 & 0xFF00) | (Value & 0xFF); break; 		// 0xFF09
                        case 10: FDMA0.FLDIR_D_Adr16 = FDMA0.FLDIR_D_Adr16T = (FDMA0.FLDIR_D_Adr16 & 0xFF) | ((Value & 0xFF) << 8); break;

                        case 11: FDMA0.FLDIR_D_Copy = FDMA0.FLDIR_D_CopyT = (FDMA0.FLDIR_D_CopyT & 0xFF00) | (Value & 0xFF); break;		// 0xFF0B
                        case 12: FDMA0.FLDIR_D_Copy = FDMA0.FLDIR_D_CopyT = (FDMA0.FLDIR_D_CopyT & 0xFF) | ((Value & 0xFF) << 8); break;

                        case 13: FDMA0.FLDIR_D_Modulo = (FDMA0.FLDIR_D_Modulo & 0xFF00) | (Value & 0xFF); break;
                        case 14: FDMA0.FLDIR_D_Modulo = (FDMA0.FLDIR_D_Modulo & 0xFF) | ((Value & 0xFF) << 8); break;

                        //Registry aktovace 24bit rezimu
                        case 15: break;

                        case 16:	// pokud je aktivan, pak se meni i continuity reference floatbusy, (pokud neexistuje vnejsi HW logika)
                            // Bit 0 with bit 1 makes the source 24-bit and bit 0 with bit 2 the
                            // destination; value 7 sets both.
                            FDMA0.FDMA_S_24b = (Value & 3) == 3;
                            FDMA0.FDMA_D_24b = (Value & 5) == 5;
                            FDMA0.View24b = (Value & 1) != 0;
                            FDMA0.FLDIR_Prefs2 = Value;
                            break;

                        case 17: FDMA0.FLDIR_S_Adr24 = FDMA0.FLDIR_S_Adr24T = (FDMA0.FLDIR_S_Adr24 & 0xFFFF00) | (Value & 0xFF); break;
                        case 18: FDMA0.FLDIR_S_Adr24 = FDMA0.FLDIR_S_Adr24T = (FDMA0.FLDIR_S_Adr24 & 0xFF00FF) | ((Value & 0xFF) << 8); break;
                        case 19: FDMA0.FLDIR_S_Adr24 = FDMA0.FLDIR_S_Adr24T = (FDMA0.FLDIR_S_Adr24 & 0xFFFF) | ((Value & 0xFF) << 16); break;

                        case 20: FDMA0.FLDIR_D_Adr24 = FDMA0.FLDIR_D_Adr24T = (FDMA0.FLDIR_D_Adr24 & 0xFFFF00) | (Value & 0xFF); break;
                        case 21: FDMA0.FLDIR_D_Adr24 = FDMA0.FLDIR_D_Adr24T = (FDMA0.FLDIR_D_Adr24 & 0xFF00FF) | ((Value & 0xFF) << 8); break;
                        case 22: FDMA0.FLDIR_D_Adr24 = FDMA0.FLDIR_D_Adr24T = (FDMA0.FLDIR_D_Adr24 & 0xFFFF) | ((Value & 0xFF) << 16); break;

                        case 23: FDMA0.FLDIR_Length24 = (FDMA0.FLDIR_Length24 & 0xFFFF00) | (Value & 0xFF); break;
                        case 24: FDMA0.FLDIR_Length24 = (FDMA0.FLDIR_Length24 & 0xFF00FF) | ((Value & 0xFF) << 8); break;
                        case 25: FDMA0.FLDIR_Length24 = (FDMA0.FLDIR_Length24 & 0xFFFF) | ((Value & 0xFF) << 16); break;
                    }
                }
            }
        }

        //NextZXOS reset komand
        public static void MinReset()
        {
            HGFX_Reset();
        }

        /// <summary>
        /// Nahrati romu 16K na stranku v RAM
        /// </summary>
        /// <param name="RomName">relativni cesta a nazev romu</param>
        /// <param name="Position">pozice od ktere se nahrava</param>
        /// <param name="RamPage">kam se nahrava</param>
        public static void RomLoad(string RomName, int Position, int RamPage)
        {
            foreach (byte RomByte in RomFile(RomName))
                Z80.RAM[Position++, RamPage] = RomByte;
        }

        /// <summary>The bytes of a ROM: a file under Content\Roms\Customs takes precedence over the
        /// built-in one in the archive, which is read when there is none or reading it throws.</summary>
        public static byte[] RomFile(string RomName)
        {
            try
            {
                string loadfromFile = ZXspectrumForm.AppPath + @"Content\Roms\Customs\" + RomName;
                if (File.Exists(loadfromFile))
                    return File.ReadAllBytes(loadfromFile);
            }
            catch
            {
            }
            LnxArchive.LnxCompressor loadInRom = new LnxArchive.LnxCompressor();
            loadInRom.ArchiveData = File.ReadAllBytes(ZXspectrumForm.AppPath + @"Content\instr.lnx");
            return loadInRom.ExtractFile(RomName);
        }

        /// <summary>
        /// Porty HW LMN
        /// </summary>
        /// <param name="HW_ID">MB03 = 10003 puvodni hardwarove zapojeni LMN </param>
        public static void HW_Enable(int HW_ID)
        {
            switch (HW_ID)
            {
                // HW_ID is a device identifier (10001-10009) or a model value: 32 Troller, 8 Gama
                // 192, 128 Element. MB03, DivIDE and D80 exclude one another.
                case 10003:
                    MB03.Enable = true;
                    DivIDE.Enable = false;
                    D80.Enable = false;
                    break;
                case 10008:
                    MB03.Enable = false;
                    DivIDE.Enable = false;
                    D80.Enable = false;
                    break;
                case 10001:
                    DivIDE.Enable = true;
                    byte[] Firmware = RomFile("divide.rom");
                    Buffer.BlockCopy(Firmware, 0, ROM_DivIDE = new byte[0x2000], 0, Math.Min(Firmware.Length, 0x2000));
                    D80.Enable = false;
                    MB03.Enable = false;
                    break;
                case 10004:
                    D80.Enable = true;
                    DivIDE.Enable = false;
                    MB03.Enable = false;
                    break;
                case 32:
                    DivIDE.Enable = false;
                    D80.Enable = false;
                    MB03.Enable = false;
                    Audio.SAA_Enable = false;
                    break;
                case 8:
                    Audio.SAA_Enable = false;
                    break;
                case 10005:
                    {
                        // SAA is refused on the Gama 192 and the Troller, whose ports it collides
                        // with.
                        int Machine = SelectedModel;
                        if ((Machine == ModelDidaktikGama192) || (Machine == ModelSpectrumTroller80))
                        {
                            XNA.Message = "SAA HW Ports collide";
                            Audio.SAA_Enable = false;
                        }
                        else
                        {
                            Audio.SAA_Enable = true;
                        }
                        break;
                    }
                case 128:
                    {
                        MB03.Enable = false;
                        MB03.Memory_dispose();
                        DivIDE.Enable = false;
                        D80.Enable = false;
                        break;
                    }
                default:
                    break;
            }
            ZXspectrumForm.Refreshni_ZaskrtnutiVsehoMoznyho = true;
        }
    }
}
