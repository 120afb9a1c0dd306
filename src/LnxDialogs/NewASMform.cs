/*
 * Modal dialog that asks for a file name. OK trims the text and checks it. An empty name, or one
 * with a character not allowed in Windows file names, keeps the dialog open without a message.
 * Otherwise the name goes to Name and OK is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LordeNo.LnxDialogs
{
	/// <summary>
	/// Asks for a file name (new ASM file or rename). Name hides Control.Name and holds the typed name.
	/// </summary>
	public class NewASMform : Form
	{
		public bool OK;
		/// <summary>
		/// Until OK is accepted, Name keeps the name passed to the constructor, so after Cancel it
		/// still holds that value.
		/// </summary>
		public new string Name;

		private readonly TextBox textBox_Name = new TextBox();

		public NewASMform(string title, string name)
		{
			Text = title;
			Name = name;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			ClientSize = new Size(300, 90);

			var label_Name = new Label { Text = "File name:", Location = new Point(12, 10), AutoSize = true };
			textBox_Name.Location = new Point(12, 30);
			textBox_Name.Width = 276;
			textBox_Name.Text = name;
			var button_OK = new Button { Text = "OK", Location = new Point(132, 58), Width = 75 };
			var button_Cancel = new Button { Text = "Cancel", Location = new Point(213, 58), Width = 75, DialogResult = DialogResult.Cancel };
			button_OK.Click += button_OK_Click;
			AcceptButton = button_OK;
			CancelButton = button_Cancel;
			Controls.AddRange(new Control[] { label_Name, textBox_Name, button_OK, button_Cancel });
		}

		private void button_OK_Click(object sender, EventArgs e)
		{
			// Trimming makes "  a.asm " into "a.asm", and it turns a name of only spaces into an
			// empty one.
			string n = textBox_Name.Text.Trim();
			// The name becomes a file in the project folder.
			if (n == "" || n.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) != -1)
			{
				// No message is shown: focus goes back to the box so the name can be corrected.
				textBox_Name.Focus();
				return;
			}
			Name = n;
			OK = true;
			DialogResult = DialogResult.OK;
		}
	}
}
