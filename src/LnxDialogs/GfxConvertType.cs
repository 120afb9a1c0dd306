/*
 * Modal dialog for editing the conversion settings of a picture include. The caller sets OBR,
 * Mode, DarkerFirst and CompressData after construction; Load copies them into the controls, and
 * OK copies the controls back and sets OK. Cancel or the close box leaves every field with the
 * caller's values, so the caller reads them only when OK is true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LordeNo.LnxDialogs
{
	/// <summary>
	/// Conversion settings of a .png/.jpg include: Mode 0 pixels + attributes, 1 pixels only,
	/// 2 attributes only; darker colour as ink; compressed data. Shows the picture (OBR).
	/// </summary>
	public class GfxConvertType : Form
	{
		public Image OBR;
		public short Mode;
		public bool DarkerFirst, CompressData;
		/// <summary>
		/// OK is set only in button_OK_Click; it stays false when the dialog is closed any other
		/// way.
		/// </summary>
		public bool OK;

		private readonly ComboBox comboBox_Mode = new ComboBox();
		private readonly CheckBox checkBox_DarkerFirst = new CheckBox();
		private readonly CheckBox checkBox_Compress = new CheckBox();
		private readonly PictureBox pictureBox_Image = new PictureBox();

		public GfxConvertType()
		{
			Text = "Picture conversion";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			ClientSize = new Size(480, 230);

			pictureBox_Image.Location = new Point(12, 12);
			pictureBox_Image.Size = new Size(256, 192);
			pictureBox_Image.SizeMode = PictureBoxSizeMode.Zoom;
			pictureBox_Image.BackColor = Color.Black;
			comboBox_Mode.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBox_Mode.Items.AddRange(new object[] { "Pixels + attributes", "Pixels only", "Attributes only" });
			comboBox_Mode.Location = new Point(280, 12);
			comboBox_Mode.Width = 188;
			checkBox_DarkerFirst.Text = "Darker colour as ink";
			checkBox_DarkerFirst.Location = new Point(280, 44);
			checkBox_DarkerFirst.AutoSize = true;
			checkBox_Compress.Text = "Compress data";
			checkBox_Compress.Location = new Point(280, 68);
			checkBox_Compress.AutoSize = true;
			var button_OK = new Button { Text = "OK", Location = new Point(312, 196), Width = 75 };
			// Cancel closes through its own DialogResult and has no handler, so nothing is copied
			// back to the fields.
			var button_Cancel = new Button { Text = "Cancel", Location = new Point(393, 196), Width = 75, DialogResult = DialogResult.Cancel };
			button_OK.Click += button_OK_Click;
			// The OK button has no DialogResult of its own: the dialog closes only when its Click
			// handler assigns one.
			AcceptButton = button_OK;
			CancelButton = button_Cancel;
			Controls.AddRange(new Control[] { pictureBox_Image, comboBox_Mode, checkBox_DarkerFirst, checkBox_Compress, button_OK, button_Cancel });
			Load += GfxConvertType_Load;
		}

		// The fields are set by the caller between construction and ShowDialog.
		private void GfxConvertType_Load(object sender, EventArgs e)
		{
			pictureBox_Image.Image = OBR;
			// A Mode outside the three items falls back to index 0; Mode 5 or -1 both show "Pixels
			// + attributes".
			comboBox_Mode.SelectedIndex = Mode >= 0 && Mode < comboBox_Mode.Items.Count ? Mode : 0;
			checkBox_DarkerFirst.Checked = DarkerFirst;
			checkBox_Compress.Checked = CompressData;
		}

		private void button_OK_Click(object sender, EventArgs e)
		{
			// The items are listed in Mode order, so the selected index is the Mode number itself.
			Mode = (short)comboBox_Mode.SelectedIndex;
			DarkerFirst = checkBox_DarkerFirst.Checked;
			CompressData = checkBox_Compress.Checked;
			OK = true;
			DialogResult = DialogResult.OK;
		}
	}
}
