namespace LordeNo
{
    /// <summary>
    /// One line of the prepared source that the passes after Pass 1 read. Line is 1-based in Module.
    /// </summary>
    public class CodeLineDef
    {
        public string Text, Module;
        public int Line;
        public bool IfUsed = true;
    }
}
