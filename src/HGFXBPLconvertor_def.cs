using System.Drawing;

namespace LordeNo
{
    /// <summary>
    /// A #bpl image converted to HGFX bit-planes, keyed by File and PalKey (the #bpl parameters).
    /// </summary>
    public class HGFXBPLconvertor_def
    {
        public string File, PalKey;
        public int BPL, Transparency, SpriteW, SpriteH;
        public bool Mask, hFill256, CompressBpl, ReverseBPL;
        public byte[] Data;
        public Color[] Palette;
    }
}
