namespace LordeNo
{
    /// <summary>
    /// Source map entry of one assembled byte. type 0 = nothing, 1..5 = byte n of an instruction,
    /// 128 DEFB, 129/130 DEFW low/high, 131 text. A struct, so the map arrays need no allocation.
    /// </summary>
    public struct RamInfoDef
    {
        public byte type;
        public string Module;
        public int LineInAsm; // 1-based
        public int RamPage, RealAdress, RoutineId;
        public string InstrUseLabel;
        public bool Protected;
    }
}
