namespace LordeNo
{
    /// <summary>
    /// Caret and undo history of a module while another one is edited.
    /// </summary>
    public class CursorPositionArchive_def
    {
        public string ASM_filename;
        public Undo_def[] UndoMem;
        public int UndoActualPos;
        public int UndoLastHistory;
        public int UndoRedo;
        public int CursorPosition;
    }
}
