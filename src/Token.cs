using System.Drawing;

namespace LordeNo
{
    /// <summary>
    /// One highlighted word of the editor: its text, colour, font and kind (1 instruction, 2 register,
    /// 4 flag, 8 directive).
    /// </summary>
    public class Token
    {
        public string Text;
        public Color Color;
        public Font Font;
        public int Type;

        public Token(string text, Color color, Font font, int type)
        {
            Text = text;
            Color = color;
            Font = font;
            Type = type;
        }
    }
}
