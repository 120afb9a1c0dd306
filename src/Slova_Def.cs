namespace LordeNo
{
    /// <summary>
    /// One item of a split line: text, char offset, pixel start and width, and whether it lies in a comment.
    /// </summary>
    class Slova_Def
    {
        public string Text;
        public int Pos;
        public int PosPx;
        public int WidthPx;
        public bool Comment;
    }
}
