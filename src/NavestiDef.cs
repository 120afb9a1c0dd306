namespace LordeNo
{
    /// <summary>
    /// One label or EQU of the assembled project.
    /// </summary>
    public class NavestiDef
    {
        public string Name, NameLow, DefinedInModule;
        public string ParentLabel = "";
        public int Value, Line, RamPage, Device, LinePass1, UsedCounter, JumpRefs, JumpRefsWork;
        public bool IsEQU, PriorityH, IfUsed;
    }
}
