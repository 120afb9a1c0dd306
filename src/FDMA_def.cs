namespace LordeNo
{
    /// <summary>
    /// Register set of one fast-DMA channel, written by ULA.FDMA_WriteByte: 16/24-bit source and
    /// destination addresses (with their latched copies, suffix T), copy counters, modulo, length
    /// and mode flags.
    /// </summary>
    public class FDMA_def
    {
        public int FLDIR_Prefs2 = 0;
        public int FLDIR_S_Adr16 = 0, FLDIR_S_Adr16T = 0, FLDIR_D_Adr16 = 0, FLDIR_D_Adr16T = 0;
        public int FLDIR_S_Adr24 = 0, FLDIR_S_Adr24T = 0, FLDIR_D_Adr24 = 0, FLDIR_D_Adr24T = 0;
        public int FLDIR_S_Copy = 0, FLDIR_S_CopyT = 0, FLDIR_D_Copy = 0, FLDIR_D_CopyT = 0;
        public int FLDIR_S_Modulo = 0, FLDIR_D_Modulo = 0;
        public int FLDIR_Length16 = 0, FLDIR_Length24 = 0;
        public int FDMA_SfloatModeC = 0, FDMA_DfloatModeC = 0;
        public bool FLDIR_Actived = false, FillMode = false;
        public bool FDMA_SfloatMode = false, FDMA_DfloatMode = false;
        public bool FDMA_S_24b = false, FDMA_D_24b = false, View24b = false;
    }
}
