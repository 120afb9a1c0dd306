namespace LordeNo
{
    /// <summary>
    /// The #ExtMem Start request: Len pages from RPG mapped into Zone/Area, GID handed in HL.
    /// </summary>
    public class ExtMem_def
    {
        public int Zone = -1, Area, RPG, Len, GID;
    }
}
