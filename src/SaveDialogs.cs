using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace LordeNo.SaveDialogs
{
    /// <summary>
    /// Saving data of the emulated machine: tape blocks recorded from SAVE, and a memory range of
    /// the CPU's 64 KB written to a binary file.
    /// </summary>
    public static class SaveData
    {
        /// <summary>Returns a new array with Block appended; a null array counts as empty.</summary>
        public static TzxDef[] TzxAdd(TzxDef[] Blocks, TzxDef Block)
        {
            int n = Blocks == null ? 0 : Blocks.Length;
            TzxDef[] r = new TzxDef[n + 1];
            if (n > 0) Array.Copy(Blocks, r, n);
            r[n] = Block;
            return r;
        }

        /// <summary>
        /// Asks for a start address and a length (decimal, or hex with # / 0x / h), then for a file,
        /// and writes those bytes as the CPU sees them now.
        /// </summary>
        public static void SaveBinary()
        {
            int Start, Length;
            using (Form f = new Form { Text = "Save binary", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent, ClientSize = new System.Drawing.Size(260, 100) })
            {
                TextBox tbStart = new TextBox { Left = 90, Top = 10, Width = 150, Text = "32768" };
                TextBox tbLen = new TextBox { Left = 90, Top = 38, Width = 150, Text = "6912" };
                Button ok = new Button { Text = "OK", Left = 90, Top = 68, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", Left = 170, Top = 68, DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { new Label { Text = "Start:", Left = 10, Top = 13, Width = 70 }, tbStart,
                    new Label { Text = "Length:", Left = 10, Top = 41, Width = 70 }, tbLen, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                if (f.ShowDialog() != DialogResult.OK) return;
                if (!ParseNumber(tbStart.Text, out Start) || !ParseNumber(tbLen.Text, out Length) || Start < 0 || Length < 1 || Start + Length > 0x10000)
                {
                    MessageBox.Show("The range must lie within 0-65535.", "Save binary");
                    return;
                }
            }
            using (SaveFileDialog d = new SaveFileDialog { Filter = "Binary (*.bin)|*.bin|All files (*.*)|*.*", DefaultExt = "bin" })
            {
                if (d.ShowDialog() != DialogResult.OK) return;
                byte[] data = new byte[Length];
                for (int i = 0; i < Length; i++) data[i] = Z80.peekB_Fast(Start + i);
                File.WriteAllBytes(d.FileName, data);
            }
        }

        private static bool ParseNumber(string s, out int v)
        {
            s = s.Trim();
            if (s.StartsWith("#")) return int.TryParse(s.Substring(1), NumberStyles.HexNumber, null, out v);
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return int.TryParse(s.Substring(2), NumberStyles.HexNumber, null, out v);
            if (s.EndsWith("h", StringComparison.OrdinalIgnoreCase)) return int.TryParse(s.Substring(0, s.Length - 1), NumberStyles.HexNumber, null, out v);
            return int.TryParse(s, out v);
        }
    }
}
