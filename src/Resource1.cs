using System.Drawing;

namespace LordeNo
{
    /// <summary>
    /// The editor's images. No image file exists, so each is a blank (transparent) placeholder.
    /// </summary>
    internal static class Resource1
    {
        static readonly Image Blank136 = new Bitmap(136, 40);
        static readonly Image Blank16 = new Bitmap(16, 16);

        // Rotate/shift diagrams shown beside the hovered instruction.
        internal static Image r01 => Blank136;
        internal static Image r02 => Blank136;
        internal static Image r03 => Blank136;
        internal static Image r04 => Blank136;
        internal static Image r05 => Blank136;
        internal static Image r06 => Blank136;
        internal static Image r07 => Blank136;
        internal static Image r08 => Blank136;

        // Project tree icons.
        internal static Image Ikona_nic_16 => Blank16;
        internal static Image Ikona_ASM_16 => Blank16;
        internal static Image Ikona_bin_16 => Blank16;
        internal static Image Ikona_oth_16 => Blank16;
        internal static Image Ikona_gfx_16 => Blank16;
        internal static Image play => Blank16;
    }
}
