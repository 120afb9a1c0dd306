namespace LordeNo
{
    /// <summary>
    /// An error, warning or notice (Priority 0, 1, 2) at a 1-based line of a module (-1 = none).
    /// Regions and the JR-to-JP list reuse it.
    /// </summary>
    public class ErrorDef
    {
        public int Line = -1;
        public string Module = "", Description = "";
        public int Priority;
    }
}
