namespace LordeNo
{
    /// <summary>
    /// One tape block: the raw block bytes, its TZX block id and the pulse lengths in T-states the
    /// player uses (pilot 2168, sync 667/735, bit 0 855, bit 1 1710).
    /// </summary>
    public class TzxDef
    {
        public byte[] DataBlock;
        public int TzxBlockID = 0x10;
        public int Speed2168 = 2168;
        public int Speed667 = 667;
        public int Speed735 = 735;
        public int Speed855 = 855;
        public int Speed1710 = 1710;
    }
}
