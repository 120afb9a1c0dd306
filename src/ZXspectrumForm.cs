using System;
using System.IO;
using System.Windows.Forms;

namespace LordeNo
{
    public partial class ZXspectrumForm : Form
    {
        public static string AppPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/') + "\\";
        public static string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LordeNo") + "\\";

        public ZXspectrumForm()
        {
            Text = "LordeNo";
        }
    }
}
