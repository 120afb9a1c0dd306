namespace LordeNo
{
    /// <summary>
    /// Result of the editor's hit test: line, caret and the word under the point. Word_Len stays -1
    /// when no word was hit.
    /// </summary>
    class Position_Def
    {
        public int CursorLine;
        public int CursorXPositionInLine;
        public int TextCursorPosition;
        public int LineWidth;
        public int Word_CursorPos;
        public int Word_Start;
        public int Word_End;
        public int Word_Len = -1;
    }
}
