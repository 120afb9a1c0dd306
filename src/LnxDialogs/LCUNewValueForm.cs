/*
 * Modal dialog that asks for a new value of one register lenBytes bytes wide. OK parses the
 * trimmed text. A value that does not parse or does not fit keeps the dialog open and shows a red
 * error. Otherwise the value goes to NewValue and OK is set.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace LordeNo.LnxDialogs
{
	/// <summary>
	/// Asks for a new value of one LCU register: decimal (may be signed) or hex ending in "h".
	/// </summary>
	public class LCUNewValueForm : Form
	{
		public bool OK;
		public long NewValue;

		/// <summary>
		/// Register width in bytes; it limits both the hex and the decimal range, and 8 or more
		/// turns off the range check.
		/// </summary>
		private readonly int lenBytes;
		private readonly TextBox textBox_Value = new TextBox();
		private readonly Label label_Error = new Label();

		public LCUNewValueForm(string regName, int lenBytes, string currentText)
		{
			this.lenBytes = lenBytes;
			Text = "New value";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			ClientSize = new Size(300, 110);

			var label_Reg = new Label { Text = regName + "  (decimal or hex with h)", Location = new Point(12, 10), AutoSize = true };
			textBox_Value.Location = new Point(12, 32);
			textBox_Value.Width = 276;
			textBox_Value.Text = currentText;
			label_Error.Location = new Point(12, 56);
			label_Error.AutoSize = true;
			label_Error.ForeColor = Color.Red;
			var button_OK = new Button { Text = "OK", Location = new Point(132, 78), Width = 75 };
			var button_Cancel = new Button { Text = "Cancel", Location = new Point(213, 78), Width = 75, DialogResult = DialogResult.Cancel };
			button_OK.Click += button_OK_Click;
			AcceptButton = button_OK;
			CancelButton = button_Cancel;
			Controls.AddRange(new Control[] { label_Reg, textBox_Value, label_Error, button_OK, button_Cancel });
		}

		private void button_OK_Click(object sender, EventArgs e)
		{
			// NewValue is the out target, so a rejected entry can leave the parsed number in it;
			// only OK tells the caller the value is valid.
			if (!TryParse(textBox_Value.Text.Trim(), out NewValue))
			{
				label_Error.Text = "Bad value for " + lenBytes + " B register.";
				textBox_Value.Focus();
				return;
			}
			OK = true;
			DialogResult = DialogResult.OK;
		}

		private bool TryParse(string s, out long value)
		{
			value = 0;
			// The suffix test ignores case, so "1Fh" and "1FH" are both hex; "h" alone leaves an
			// empty string, which fails the parse.
			if (s.EndsWith("h", StringComparison.OrdinalIgnoreCase))
			{
				// Hex is taken as the raw register bits: FFFFFFFFh in a 4 B register is all ones.
				if (!ulong.TryParse(s.Substring(0, s.Length - 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong u)
					|| (lenBytes < 8 && u >> (lenBytes * 8) != 0))
					return false;
				// For an 8 B register, hex above 7FFFFFFFFFFFFFFFh becomes a negative long in an
				// unchecked context: FFFFFFFFFFFFFFFFh gives -1.
				value = (long)u;
				return true;
			}
			if (!long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
				return false;
			// Decimal accepts both the signed and the unsigned range of the width: for 2 B that is
			// -32768 to 65535, so 65536 and -32769 are rejected.
			return lenBytes >= 8 || (value >= -(1L << (lenBytes * 8 - 1)) && value < (1L << (lenBytes * 8)));
		}
	}
}
