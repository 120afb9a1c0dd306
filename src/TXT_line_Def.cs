using System.Drawing;

namespace LordeNo
{
    /// <summary>
    /// One line of the editor text (ending in "\n") with its offset in the whole text.
    /// </summary>
    class TXT_line_Def
    {
        public string Text;
        public int FirstChar;
        /// <summary>
        /// Inside a /* */ block comment.
        /// </summary>
        public bool IsPoznamka;
        public bool ErrorLine;
        public Color RegionColor;
    }
}
