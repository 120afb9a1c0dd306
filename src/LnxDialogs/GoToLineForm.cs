/*
 * Modal dialog that asks for a line number. The caller passes the current line and the line count,
 * and reads LineNumber only when OK is true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LordeNo.LnxDialogs
{
	/// <summary>
	/// Asks for a line number (1-based) between 1 and the line count.
	/// </summary>
	public class GoToLineForm : Form
	{
		public bool OK;
		public int LineNumber;

		private readonly NumericUpDown numeric_Line = new NumericUpDown();

		public GoToLineForm(int currentLine, int lineCount)
		{
			Text = "Go To Line";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			ClientSize = new Size(240, 90);

			var label_Line = new Label { Text = "Line number (1 - " + lineCount + "):", Location = new Point(12, 10), AutoSize = true };
			numeric_Line.Location = new Point(12, 30);
			numeric_Line.Width = 216;
			numeric_Line.Minimum = 1;
			// With a line count of 0 the maximum is kept at 1, so Minimum never exceeds Maximum.
			numeric_Line.Maximum = Math.Max(1, lineCount);
			numeric_Line.Value = Math.Min(Math.Max(1, currentLine), numeric_Line.Maximum);
			var button_OK = new Button { Text = "OK", Location = new Point(72, 58), Width = 75 };
			var button_Cancel = new Button { Text = "Cancel", Location = new Point(153, 58), Width = 75, DialogResult = DialogResult.Cancel };
			button_OK.Click += button_OK_Click;
			AcceptButton = button_OK;
			CancelButton = button_Cancel;
			Controls.AddRange(new Control[] { label_Line, numeric_Line, button_OK, button_Cancel });
			// Focus and selection are set on Shown, so the first keystroke replaces the number.
			Shown += (s, e) => { numeric_Line.Focus(); numeric_Line.Select(0, numeric_Line.Text.Length); };
		}

		private void button_OK_Click(object sender, EventArgs e)
		{
			// DecimalPlaces keeps its default of 0, so the decimal value converts to int without
			// loss.
			LineNumber = (int)numeric_Line.Value;
			OK = true;
			DialogResult = DialogResult.OK;
		}
	}
}
