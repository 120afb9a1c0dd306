using System.Windows.Forms;

namespace LordeNo
{
    /// <summary>
    /// A PictureBox that takes the focus, so the editor drawn on it gets the keys.
    /// </summary>
    public class SelectablePictureBox : PictureBox
    {
        public SelectablePictureBox()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }
    }
}
