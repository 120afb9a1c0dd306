using System.Drawing;

namespace LordeNo
{
    /// <summary>
    /// A coloured block of the text; Kind 0 = #region, 1 = #color.
    /// </summary>
    public class RegionColor_def
    {
        public Color Color;
        public int Start;
        public int End;
        public int Kind;

        public RegionColor_def(Color color, int start, int end, int kind)
        {
            Color = color;
            Start = start;
            End = end;
            Kind = kind;
        }
    }
}
