/*
 * Shows a window that polls LCU registers on each timer tick and whenever the HEX box changes, and
 * lets the user overwrite the editable ones. The static Regs table drives all of this. Each entry
 * must sit at the same index as its label in valLabels, because each label stores that index in
 * its Tag. Clicking an editable value opens LCUNewValueForm with the current value. On OK, the new
 * value is written back through Element.LCU2_MonSet and the display is refreshed.
 */
using System;
using System.Windows.Forms;
using LordeNo.LnxDialogs;

namespace LordeNo
{
	/// <summary>
	/// Non-modal LCU register monitor: reads every LCU register via Element.LCU2_MonGet.
	/// </summary>
	public partial class LCU_monitor : Form
	{
		private struct RegDef
		{
			public string Name;
			public int Off;
			public int Len;
			public bool Editable;

			public RegDef(string name, int off, int len, bool editable)
			{
				Name = name;
				Off = off;
				Len = len;
				Editable = editable;
			}
		}

		/// <summary>
		/// Off is the byte offset and Len the width (4 or 8) passed to the monitor calls; Len also
		/// picks the hex width in Format.
		/// </summary>
		private static readonly RegDef[] Regs = new RegDef[] {
			new RegDef("A (h00, 4 B)", 0x00, 4, true),
			new RegDef("B (h04, 4 B)", 0x04, 4, true),
			new RegDef("C (h08, 4 B)", 0x08, 4, true),
			new RegDef("D (h0C, 4 B)", 0x0C, 4, true),
			new RegDef("M (h10, 8 B)", 0x10, 8, true),
			new RegDef("Q (h18, 4 B)", 0x18, 4, true),
			new RegDef("R (h1C, 4 B)", 0x1C, 4, true),
			new RegDef("Z (h18, 8 B)", 0x18, 8, true),
			new RegDef("CPL Z (h28, 8 B)", 0x28, 8, false),
			new RegDef("SUB (h30, 4 B)", 0x30, 4, false)
		};

		private readonly Label[] valLabels;

		public LCU_monitor()
		{
			InitializeComponent();

			valLabels = new Label[] {
				label_RegA_val, label_RegB_val, label_RegC_val, label_RegD_val,
				label_RegM_val, label_RegQ_val, label_RegR_val,
				label_RegZ_val, label_RegCPLZ_val, label_RegSUB_val
			};

			// Click on an editable register value to set a new value.
			for (int i = 0; i < valLabels.Length; i++)
			{
				// The index stored in Tag lets one click handler find the matching Regs entry.
				valLabels[i].Tag = i;
				if (Regs[i].Editable)
				{
					valLabels[i].Cursor = Cursors.Hand;
					valLabels[i].Click += label_val_Click;
				}
			}

			// Fills the labels once so the window is not blank before the first timer tick.
			UpdateValues();
		}

		/// <summary>Hex (8/16 hex digits + "h") or decimal.</summary>
		private static string Format(long v, int len, bool hex)
		{
			if (!hex) return v.ToString();
			// Example: v = -1 with len 4 is cast to uint and shows FFFFFFFFh; with len 8 it shows
			// sixteen F digits followed by h.
			return len == 4 ? ((uint)v).ToString("X8") + "h" : ((ulong)v).ToString("X16") + "h";
		}

		private void UpdateValues()
		{
			// Status line + window base
			int regCtrl = ULA.gZXI_Ports[0x60];
			int baseByte = ULA.gZXI_Ports[0x61];
			// Bit 0 of port 60h enables LCU2, and bit 7 only changes the status wording; port 61h
			// is the window's high byte, so 5Ch shows 5C00h-5CFFh.
			if ((regCtrl & 0x01) == 0)
				label_State.Text = "LCU2 disabled";
			else
				label_State.Text = "LCU2: " + ((regCtrl & 0x80) != 0 ? "ON, register write disabled" : "ON")
					+ "   window: " + baseByte.ToString("X2") + "00h-" + baseByte.ToString("X2") + "FFh";

			bool hex = checkBox1.Checked;
			for (int i = 0; i < Regs.Length; i++)
			{
				long v = Element.LCU2_MonGet(Regs[i].Off, Regs[i].Len);
				valLabels[i].Text = Format(v, Regs[i].Len, hex);
			}
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			UpdateValues();
		}

		private void checkBox1_CheckedChanged(object sender, EventArgs e)
		{
			UpdateValues();
		}

		private void label_val_Click(object sender, EventArgs e)
		{
			int idx = (int)((Label)sender).Tag;
			var r = Regs[idx];
			if (!r.Editable) return;

			long cur = Element.LCU2_MonGet(r.Off, r.Len);
			// The dialog is prefilled in the same hex or decimal form as the label, and using
			// disposes it after ShowDialog returns.
			using (var dlg = new LnxDialogs.LCUNewValueForm(r.Name, r.Len, Format(cur, r.Len, checkBox1.Checked)))
			{
				dlg.ShowDialog(this);
				// Nothing is written on cancel; after a write the labels refresh at once instead
				// of waiting for the timer.
				if (dlg.OK)
				{
					Element.LCU2_MonSet(r.Off, r.Len, dlg.NewValue);
					UpdateValues();
				}
			}
		}
	}
}
