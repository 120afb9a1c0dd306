namespace LordeNo
{
	partial class LCU_monitor
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LCU_monitor));
			this.label_RegA = new System.Windows.Forms.Label();
			this.label_RegA_val = new System.Windows.Forms.Label();
			this.label_RegB = new System.Windows.Forms.Label();
			this.label_RegB_val = new System.Windows.Forms.Label();
			this.label_RegC = new System.Windows.Forms.Label();
			this.label_RegC_val = new System.Windows.Forms.Label();
			this.label_RegD = new System.Windows.Forms.Label();
			this.label_RegD_val = new System.Windows.Forms.Label();
			this.label_RegM = new System.Windows.Forms.Label();
			this.label_RegM_val = new System.Windows.Forms.Label();
			this.label_RegQ = new System.Windows.Forms.Label();
			this.label_RegQ_val = new System.Windows.Forms.Label();
			this.label_RegR = new System.Windows.Forms.Label();
			this.label_RegR_val = new System.Windows.Forms.Label();
			this.label_RegZ = new System.Windows.Forms.Label();
			this.label_RegZ_val = new System.Windows.Forms.Label();
			this.label_RegCPLZ = new System.Windows.Forms.Label();
			this.label_RegCPLZ_val = new System.Windows.Forms.Label();
			this.label_RegSUB = new System.Windows.Forms.Label();
			this.label_RegSUB_val = new System.Windows.Forms.Label();
			this.label_State = new System.Windows.Forms.Label();
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			//
			// label_RegA
			//
			this.label_RegA.AutoSize = true;
			this.label_RegA.Location = new System.Drawing.Point(18, 70);
			this.label_RegA.Name = "label_RegA";
			this.label_RegA.Size = new System.Drawing.Size(70, 15);
			this.label_RegA.TabIndex = 2;
			this.label_RegA.Text = "A (h00, 4 B):";
			//
			// label_RegA_val
			//
			this.label_RegA_val.AutoSize = true;
			this.label_RegA_val.Location = new System.Drawing.Point(140, 70);
			this.label_RegA_val.Name = "label_RegA_val";
			this.label_RegA_val.Size = new System.Drawing.Size(13, 15);
			this.label_RegA_val.TabIndex = 3;
			this.label_RegA_val.Text = "0";
			//
			// label_RegB
			//
			this.label_RegB.AutoSize = true;
			this.label_RegB.Location = new System.Drawing.Point(18, 94);
			this.label_RegB.Name = "label_RegB";
			this.label_RegB.Size = new System.Drawing.Size(69, 15);
			this.label_RegB.TabIndex = 4;
			this.label_RegB.Text = "B (h04, 4 B):";
			//
			// label_RegB_val
			//
			this.label_RegB_val.AutoSize = true;
			this.label_RegB_val.Location = new System.Drawing.Point(140, 94);
			this.label_RegB_val.Name = "label_RegB_val";
			this.label_RegB_val.Size = new System.Drawing.Size(13, 15);
			this.label_RegB_val.TabIndex = 5;
			this.label_RegB_val.Text = "0";
			//
			// label_RegC
			//
			this.label_RegC.AutoSize = true;
			this.label_RegC.Location = new System.Drawing.Point(18, 118);
			this.label_RegC.Name = "label_RegC";
			this.label_RegC.Size = new System.Drawing.Size(70, 15);
			this.label_RegC.TabIndex = 6;
			this.label_RegC.Text = "C (h08, 4 B):";
			//
			// label_RegC_val
			//
			this.label_RegC_val.AutoSize = true;
			this.label_RegC_val.Location = new System.Drawing.Point(140, 118);
			this.label_RegC_val.Name = "label_RegC_val";
			this.label_RegC_val.Size = new System.Drawing.Size(13, 15);
			this.label_RegC_val.TabIndex = 7;
			this.label_RegC_val.Text = "0";
			//
			// label_RegD
			//
			this.label_RegD.AutoSize = true;
			this.label_RegD.Location = new System.Drawing.Point(18, 142);
			this.label_RegD.Name = "label_RegD";
			this.label_RegD.Size = new System.Drawing.Size(72, 15);
			this.label_RegD.TabIndex = 8;
			this.label_RegD.Text = "D (h0C, 4 B):";
			//
			// label_RegD_val
			//
			this.label_RegD_val.AutoSize = true;
			this.label_RegD_val.Location = new System.Drawing.Point(140, 142);
			this.label_RegD_val.Name = "label_RegD_val";
			this.label_RegD_val.Size = new System.Drawing.Size(13, 15);
			this.label_RegD_val.TabIndex = 9;
			this.label_RegD_val.Text = "0";
			//
			// label_RegM
			//
			this.label_RegM.AutoSize = true;
			this.label_RegM.Location = new System.Drawing.Point(18, 166);
			this.label_RegM.Name = "label_RegM";
			this.label_RegM.Size = new System.Drawing.Size(73, 15);
			this.label_RegM.TabIndex = 10;
			this.label_RegM.Text = "M (h10, 8 B):";
			//
			// label_RegM_val
			//
			this.label_RegM_val.AutoSize = true;
			this.label_RegM_val.Location = new System.Drawing.Point(140, 166);
			this.label_RegM_val.Name = "label_RegM_val";
			this.label_RegM_val.Size = new System.Drawing.Size(13, 15);
			this.label_RegM_val.TabIndex = 11;
			this.label_RegM_val.Text = "0";
			//
			// label_RegQ
			//
			this.label_RegQ.AutoSize = true;
			this.label_RegQ.Location = new System.Drawing.Point(18, 190);
			this.label_RegQ.Name = "label_RegQ";
			this.label_RegQ.Size = new System.Drawing.Size(71, 15);
			this.label_RegQ.TabIndex = 12;
			this.label_RegQ.Text = "Q (h18, 4 B):";
			//
			// label_RegQ_val
			//
			this.label_RegQ_val.AutoSize = true;
			this.label_RegQ_val.Location = new System.Drawing.Point(140, 190);
			this.label_RegQ_val.Name = "label_RegQ_val";
			this.label_RegQ_val.Size = new System.Drawing.Size(13, 15);
			this.label_RegQ_val.TabIndex = 13;
			this.label_RegQ_val.Text = "0";
			//
			// label_RegR
			//
			this.label_RegR.AutoSize = true;
			this.label_RegR.Location = new System.Drawing.Point(18, 214);
			this.label_RegR.Name = "label_RegR";
			this.label_RegR.Size = new System.Drawing.Size(71, 15);
			this.label_RegR.TabIndex = 14;
			this.label_RegR.Text = "R (h1C, 4 B):";
			//
			// label_RegR_val
			//
			this.label_RegR_val.AutoSize = true;
			this.label_RegR_val.Location = new System.Drawing.Point(140, 214);
			this.label_RegR_val.Name = "label_RegR_val";
			this.label_RegR_val.Size = new System.Drawing.Size(13, 15);
			this.label_RegR_val.TabIndex = 15;
			this.label_RegR_val.Text = "0";
			//
			// label_RegZ
			//
			this.label_RegZ.AutoSize = true;
			this.label_RegZ.Location = new System.Drawing.Point(18, 238);
			this.label_RegZ.Name = "label_RegZ";
			this.label_RegZ.Size = new System.Drawing.Size(69, 15);
			this.label_RegZ.TabIndex = 16;
			this.label_RegZ.Text = "Z (h18, 8 B):";
			//
			// label_RegZ_val
			//
			this.label_RegZ_val.AutoSize = true;
			this.label_RegZ_val.Location = new System.Drawing.Point(140, 238);
			this.label_RegZ_val.Name = "label_RegZ_val";
			this.label_RegZ_val.Size = new System.Drawing.Size(13, 15);
			this.label_RegZ_val.TabIndex = 17;
			this.label_RegZ_val.Text = "0";
			//
			// label_RegCPLZ
			//
			this.label_RegCPLZ.AutoSize = true;
			this.label_RegCPLZ.Location = new System.Drawing.Point(18, 262);
			this.label_RegCPLZ.Name = "label_RegCPLZ";
			this.label_RegCPLZ.Size = new System.Drawing.Size(93, 15);
			this.label_RegCPLZ.TabIndex = 18;
			this.label_RegCPLZ.Text = "CPL Z (h28, 8 B):";
			//
			// label_RegCPLZ_val
			//
			this.label_RegCPLZ_val.AutoSize = true;
			this.label_RegCPLZ_val.Location = new System.Drawing.Point(140, 262);
			this.label_RegCPLZ_val.Name = "label_RegCPLZ_val";
			this.label_RegCPLZ_val.Size = new System.Drawing.Size(13, 15);
			this.label_RegCPLZ_val.TabIndex = 19;
			this.label_RegCPLZ_val.Text = "0";
			//
			// label_RegSUB
			//
			this.label_RegSUB.AutoSize = true;
			this.label_RegSUB.Location = new System.Drawing.Point(18, 286);
			this.label_RegSUB.Name = "label_RegSUB";
			this.label_RegSUB.Size = new System.Drawing.Size(83, 15);
			this.label_RegSUB.TabIndex = 20;
			this.label_RegSUB.Text = "SUB (h30, 4 B):";
			//
			// label_RegSUB_val
			//
			this.label_RegSUB_val.AutoSize = true;
			this.label_RegSUB_val.Location = new System.Drawing.Point(140, 286);
			this.label_RegSUB_val.Name = "label_RegSUB_val";
			this.label_RegSUB_val.Size = new System.Drawing.Size(13, 15);
			this.label_RegSUB_val.TabIndex = 21;
			this.label_RegSUB_val.Text = "0";
			//
			// label_State
			//
			this.label_State.AutoSize = true;
			this.label_State.Location = new System.Drawing.Point(18, 40);
			this.label_State.Name = "label_State";
			this.label_State.Size = new System.Drawing.Size(32, 15);
			this.label_State.TabIndex = 0;
			this.label_State.Text = "LCU:";
			//
			// checkBox1
			//
			this.checkBox1.AutoSize = true;
			this.checkBox1.Location = new System.Drawing.Point(142, 12);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.Size = new System.Drawing.Size(48, 19);
			this.checkBox1.TabIndex = 1;
			this.checkBox1.Text = "HEX";
			this.checkBox1.UseVisualStyleBackColor = true;
			this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
			//
			// label1
			//
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(18, 324);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(195, 105);
			this.label1.TabIndex = 22;
			this.label1.Text = resources.GetString("label1.Text");
			//
			// timer1
			//
			this.timer1.Enabled = true;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			//
			// LCU_monitor
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(336, 450);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label_RegSUB_val);
			this.Controls.Add(this.label_RegSUB);
			this.Controls.Add(this.label_RegCPLZ_val);
			this.Controls.Add(this.label_RegCPLZ);
			this.Controls.Add(this.label_RegZ_val);
			this.Controls.Add(this.label_RegZ);
			this.Controls.Add(this.label_RegR_val);
			this.Controls.Add(this.label_RegR);
			this.Controls.Add(this.label_RegQ_val);
			this.Controls.Add(this.label_RegQ);
			this.Controls.Add(this.label_RegM_val);
			this.Controls.Add(this.label_RegM);
			this.Controls.Add(this.label_RegD_val);
			this.Controls.Add(this.label_RegD);
			this.Controls.Add(this.label_RegC_val);
			this.Controls.Add(this.label_RegC);
			this.Controls.Add(this.label_RegB_val);
			this.Controls.Add(this.label_RegB);
			this.Controls.Add(this.label_RegA_val);
			this.Controls.Add(this.label_RegA);
			this.Controls.Add(this.checkBox1);
			this.Controls.Add(this.label_State);
			this.Name = "LCU_monitor";
			this.Text = "LCU_monitor";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label label_State;
		private System.Windows.Forms.CheckBox checkBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Label label_RegA;
		private System.Windows.Forms.Label label_RegA_val;
		private System.Windows.Forms.Label label_RegB;
		private System.Windows.Forms.Label label_RegB_val;
		private System.Windows.Forms.Label label_RegC;
		private System.Windows.Forms.Label label_RegC_val;
		private System.Windows.Forms.Label label_RegD;
		private System.Windows.Forms.Label label_RegD_val;
		private System.Windows.Forms.Label label_RegM;
		private System.Windows.Forms.Label label_RegM_val;
		private System.Windows.Forms.Label label_RegQ;
		private System.Windows.Forms.Label label_RegQ_val;
		private System.Windows.Forms.Label label_RegR;
		private System.Windows.Forms.Label label_RegR_val;
		private System.Windows.Forms.Label label_RegZ;
		private System.Windows.Forms.Label label_RegZ_val;
		private System.Windows.Forms.Label label_RegCPLZ;
		private System.Windows.Forms.Label label_RegCPLZ_val;
		private System.Windows.Forms.Label label_RegSUB;
		private System.Windows.Forms.Label label_RegSUB_val;
	}
}
