namespace LordeNo
{
    /// <summary>
    /// Debugger entry. BreakPointType 1 = PC breakpoint (ValueRangeFrom..ValueRangeTo), 5 = watched register,
    /// 6 = watched result, 7 = watched memory (addressRangeFrom). Device 0 = Z80 RAM page, 1 = MB03 page, 2 = Element page.
    /// </summary>
    public class BreakPointDef
    {
        public bool ByCompiler;
        public Z80.RegisterType RegisterId;
        public int ValueRangeFrom, ValueRangeTo, addressRangeFrom;
        public int BreakPointType;
        public int RamPage, Device;
        public int WatchID;
        public string Name;
    }
}
