namespace LordeNo
{
    /// <summary>
    /// One undo step: the whole text with caret, scroll and selection.
    /// </summary>
    public class Undo_def
    {
        public int CursorPosition;
        public string TXT;
        public int VisPosition;
        public int SelectionStart;
        public int SelectionLenght;

        public Undo_def(int cursorPosition, string txt, int visPosition, int selectionStart, int selectionLenght)
        {
            CursorPosition = cursorPosition;
            TXT = txt;
            VisPosition = visPosition;
            SelectionStart = selectionStart;
            SelectionLenght = selectionLenght;
        }
    }
}
