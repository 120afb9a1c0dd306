namespace LordeNo
{
    /// <summary>
    /// One entry of the edit history (View > Last / Previous Edited Line).
    /// </summary>
    public class LastEditedPos_def
    {
        public int LastCursorPosition;
        public int LastVisiblePosition;
        public int LastLine;
        public string LastEditedModule;
    }
}
