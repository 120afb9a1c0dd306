using System;
using System.Windows.Forms;

namespace LordeNo
{
    partial class PackageCreatorForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label_pathCaption = new System.Windows.Forms.Label();
            this.label_path = new System.Windows.Forms.Label();
            this.listBox_Modules = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.textBox_StartAdr = new System.Windows.Forms.TextBox();
            this.checkBox_Wait2sec = new System.Windows.Forms.CheckBox();
            this.checkBox_WaitKey = new System.Windows.Forms.CheckBox();
            this.checkBox_EI = new System.Windows.Forms.CheckBox();
            this.checkBox_SetIM2aI = new System.Windows.Forms.CheckBox();
            this.textBox_RegI = new System.Windows.Forms.TextBox();
            this.checkBox_SetSP = new System.Windows.Forms.CheckBox();
            this.textBox_SP = new System.Windows.Forms.TextBox();
            this.checkBox_FileClose = new System.Windows.Forms.CheckBox();
            this.button_SaveConfig = new System.Windows.Forms.Button();
            this.button_Refresh = new System.Windows.Forms.Button();
            this.button_SavePackage = new System.Windows.Forms.Button();
            this.button_Close = new System.Windows.Forms.Button();
            this.label_Prepend = new System.Windows.Forms.Label();
            this.button_PrependSelect = new System.Windows.Forms.Button();
            this.button_PrependReset = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.textBox_URAM = new System.Windows.Forms.TextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label_URAM = new System.Windows.Forms.Label();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel_Status = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.groupBox1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label_pathCaption
            // 
            this.label_pathCaption.AutoSize = true;
            this.label_pathCaption.Location = new System.Drawing.Point(12, 9);
            this.label_pathCaption.Name = "label_pathCaption";
            this.label_pathCaption.Size = new System.Drawing.Size(82, 15);
            this.label_pathCaption.TabIndex = 0;
            this.label_pathCaption.Text = "Output folder:";
            // 
            // label_path
            // 
            this.label_path.AutoEllipsis = true;
            this.label_path.Location = new System.Drawing.Point(94, 9);
            this.label_path.Name = "label_path";
            this.label_path.Size = new System.Drawing.Size(532, 15);
            this.label_path.TabIndex = 1;
            this.label_path.Text = "-";
            // 
            // listBox_Modules
            // 
            this.listBox_Modules.Font = new System.Drawing.Font("Consolas", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.listBox_Modules.FormattingEnabled = true;
            this.listBox_Modules.HorizontalScrollbar = true;
            this.listBox_Modules.IntegralHeight = false;
            this.listBox_Modules.ItemHeight = 13;
            this.listBox_Modules.Location = new System.Drawing.Point(12, 34);
            this.listBox_Modules.Name = "listBox_Modules";
            this.listBox_Modules.SelectionMode = System.Windows.Forms.SelectionMode.None;
            this.listBox_Modules.Size = new System.Drawing.Size(496, 210);
            this.listBox_Modules.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(525, 37);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(77, 15);
            this.label1.TabIndex = 3;
            this.label1.Text = "Start address:";
            // 
            // textBox_StartAdr
            // 
            this.textBox_StartAdr.Location = new System.Drawing.Point(639, 34);
            this.textBox_StartAdr.Name = "textBox_StartAdr";
            this.textBox_StartAdr.Size = new System.Drawing.Size(76, 23);
            this.textBox_StartAdr.TabIndex = 4;
            // 
            // checkBox_Wait2sec
            // 
            this.checkBox_Wait2sec.AutoSize = true;
            this.checkBox_Wait2sec.Location = new System.Drawing.Point(525, 68);
            this.checkBox_Wait2sec.Name = "checkBox_Wait2sec";
            this.checkBox_Wait2sec.Size = new System.Drawing.Size(79, 19);
            this.checkBox_Wait2sec.TabIndex = 5;
            this.checkBox_Wait2sec.Text = "Wait 2 sec";
            this.checkBox_Wait2sec.UseVisualStyleBackColor = true;
            // 
            // checkBox_WaitKey
            // 
            this.checkBox_WaitKey.AutoSize = true;
            this.checkBox_WaitKey.Location = new System.Drawing.Point(525, 93);
            this.checkBox_WaitKey.Name = "checkBox_WaitKey";
            this.checkBox_WaitKey.Size = new System.Drawing.Size(69, 19);
            this.checkBox_WaitKey.TabIndex = 6;
            this.checkBox_WaitKey.Text = "WaitKey";
            this.checkBox_WaitKey.UseVisualStyleBackColor = true;
            // 
            // checkBox_EI
            // 
            this.checkBox_EI.AutoSize = true;
            this.checkBox_EI.Location = new System.Drawing.Point(525, 118);
            this.checkBox_EI.Name = "checkBox_EI";
            this.checkBox_EI.Size = new System.Drawing.Size(110, 19);
            this.checkBox_EI.TabIndex = 7;
            this.checkBox_EI.Text = "Interrupt enable";
            this.checkBox_EI.UseVisualStyleBackColor = true;
            // 
            // checkBox_SetIM2aI
            // 
            this.checkBox_SetIM2aI.AutoSize = true;
            this.checkBox_SetIM2aI.Location = new System.Drawing.Point(525, 145);
            this.checkBox_SetIM2aI.Name = "checkBox_SetIM2aI";
            this.checkBox_SetIM2aI.Size = new System.Drawing.Size(117, 19);
            this.checkBox_SetIM2aI.TabIndex = 8;
            this.checkBox_SetIM2aI.Text = "Set IM2 and reg I:";
            this.checkBox_SetIM2aI.UseVisualStyleBackColor = true;
            this.checkBox_SetIM2aI.CheckedChanged += new System.EventHandler(this.checkBox_SetIM2aI_CheckedChanged);
            // 
            // textBox_RegI
            // 
            this.textBox_RegI.Location = new System.Drawing.Point(639, 143);
            this.textBox_RegI.Name = "textBox_RegI";
            this.textBox_RegI.Size = new System.Drawing.Size(76, 23);
            this.textBox_RegI.TabIndex = 9;
            // 
            // checkBox_SetSP
            // 
            this.checkBox_SetSP.AutoSize = true;
            this.checkBox_SetSP.Location = new System.Drawing.Point(525, 174);
            this.checkBox_SetSP.Name = "checkBox_SetSP";
            this.checkBox_SetSP.Size = new System.Drawing.Size(117, 19);
            this.checkBox_SetSP.TabIndex = 10;
            this.checkBox_SetSP.Text = "Set Stack Pointer:";
            this.checkBox_SetSP.UseVisualStyleBackColor = true;
            this.checkBox_SetSP.CheckedChanged += new System.EventHandler(this.checkBox_SetSP_CheckedChanged);
            // 
            // textBox_SP
            // 
            this.textBox_SP.Location = new System.Drawing.Point(639, 172);
            this.textBox_SP.Name = "textBox_SP";
            this.textBox_SP.Size = new System.Drawing.Size(76, 23);
            this.textBox_SP.TabIndex = 11;
            // 
            // checkBox_FileClose
            // 
            this.checkBox_FileClose.AutoSize = true;
            this.checkBox_FileClose.Location = new System.Drawing.Point(525, 203);
            this.checkBox_FileClose.Name = "checkBox_FileClose";
            this.checkBox_FileClose.Size = new System.Drawing.Size(74, 19);
            this.checkBox_FileClose.TabIndex = 12;
            this.checkBox_FileClose.Text = "Close file";
            this.checkBox_FileClose.UseVisualStyleBackColor = true;
            // 
            // button_SaveConfig
            // 
            this.button_SaveConfig.Location = new System.Drawing.Point(525, 252);
            this.button_SaveConfig.Name = "button_SaveConfig";
            this.button_SaveConfig.Size = new System.Drawing.Size(190, 26);
            this.button_SaveConfig.TabIndex = 13;
            this.button_SaveConfig.Text = "Save Config";
            this.button_SaveConfig.UseVisualStyleBackColor = true;
            this.button_SaveConfig.Click += new System.EventHandler(this.button_SaveConfig_Click);
            // 
            // button_Refresh
            // 
            this.button_Refresh.Location = new System.Drawing.Point(12, 252);
            this.button_Refresh.Name = "button_Refresh";
            this.button_Refresh.Size = new System.Drawing.Size(90, 26);
            this.button_Refresh.TabIndex = 14;
            this.button_Refresh.Text = "Refresh";
            this.button_Refresh.UseVisualStyleBackColor = true;
            this.button_Refresh.Click += new System.EventHandler(this.button_Refresh_Click);
            // 
            // button_SavePackage
            // 
            this.button_SavePackage.Location = new System.Drawing.Point(525, 334);
            this.button_SavePackage.Name = "button_SavePackage";
            this.button_SavePackage.Size = new System.Drawing.Size(100, 26);
            this.button_SavePackage.TabIndex = 16;
            this.button_SavePackage.Text = "Save Package...";
            this.button_SavePackage.UseVisualStyleBackColor = true;
            this.button_SavePackage.Click += new System.EventHandler(this.button_SavePackage_Click);
            // 
            // button_Close
            // 
            this.button_Close.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_Close.Location = new System.Drawing.Point(631, 334);
            this.button_Close.Name = "button_Close";
            this.button_Close.Size = new System.Drawing.Size(84, 26);
            this.button_Close.TabIndex = 17;
            this.button_Close.Text = "Close";
            this.button_Close.UseVisualStyleBackColor = true;
            this.button_Close.Click += new System.EventHandler(this.button_Close_Click);
            // 
            // label_Prepend
            // 
            this.label_Prepend.AutoEllipsis = true;
            this.label_Prepend.Location = new System.Drawing.Point(6, 28);
            this.label_Prepend.Name = "label_Prepend";
            this.label_Prepend.Size = new System.Drawing.Size(484, 15);
            this.label_Prepend.TabIndex = 19;
            this.label_Prepend.Text = "(none)";
            // 
            // button_PrependSelect
            // 
            this.button_PrependSelect.Location = new System.Drawing.Point(334, 46);
            this.button_PrependSelect.Name = "button_PrependSelect";
            this.button_PrependSelect.Size = new System.Drawing.Size(75, 26);
            this.button_PrependSelect.TabIndex = 20;
            this.button_PrependSelect.Text = "Select...";
            this.toolTip1.SetToolTip(this.button_PrependSelect, "Existing APP (e.g. LOAD screen) copied in front of the new package");
            this.button_PrependSelect.UseVisualStyleBackColor = true;
            this.button_PrependSelect.Click += new System.EventHandler(this.button_PrependSelect_Click);
            // 
            // button_PrependReset
            // 
            this.button_PrependReset.Location = new System.Drawing.Point(415, 46);
            this.button_PrependReset.Name = "button_PrependReset";
            this.button_PrependReset.Size = new System.Drawing.Size(75, 26);
            this.button_PrependReset.TabIndex = 21;
            this.button_PrependReset.Text = "Reset";
            this.button_PrependReset.UseVisualStyleBackColor = true;
            this.button_PrependReset.Click += new System.EventHandler(this.button_PrependReset_Click);
            // 
            // textBox_URAM
            // 
            this.textBox_URAM.Location = new System.Drawing.Point(639, 228);
            this.textBox_URAM.Name = "textBox_URAM";
            this.textBox_URAM.Size = new System.Drawing.Size(76, 23);
            this.textBox_URAM.TabIndex = 24;
            this.toolTip1.SetToolTip(this.textBox_URAM, "Required URAM in 8KB pages (auto = highest exported ELEM page + 1). Can be overwritten before export; Refresh recalculates.");
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.button_PrependReset);
            this.groupBox1.Controls.Add(this.button_PrependSelect);
            this.groupBox1.Controls.Add(this.label_Prepend);
            this.groupBox1.Location = new System.Drawing.Point(12, 288);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(496, 85);
            this.groupBox1.TabIndex = 22;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Prepend APP";
            // 
            // label_URAM
            // 
            this.label_URAM.AutoSize = true;
            this.label_URAM.Location = new System.Drawing.Point(525, 231);
            this.label_URAM.Name = "label_URAM";
            this.label_URAM.Size = new System.Drawing.Size(78, 15);
            this.label_URAM.TabIndex = 23;
            this.label_URAM.Text = "URAM pages:";
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel_Status,
            this.toolStripProgressBar1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 392);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(728, 22);
            this.statusStrip1.TabIndex = 25;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel_Status
            // 
            this.toolStripStatusLabel_Status.Name = "toolStripStatusLabel_Status";
            this.toolStripStatusLabel_Status.Size = new System.Drawing.Size(713, 17);
            this.toolStripStatusLabel_Status.Spring = true;
            this.toolStripStatusLabel_Status.Text = "Ready";
            this.toolStripStatusLabel_Status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size(200, 16);
            this.toolStripProgressBar1.Visible = false;
            // 
            // PackageCreatorForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.button_Close;
            this.ClientSize = new System.Drawing.Size(728, 414);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.textBox_URAM);
            this.Controls.Add(this.label_URAM);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.button_Close);
            this.Controls.Add(this.button_SavePackage);
            this.Controls.Add(this.button_Refresh);
            this.Controls.Add(this.button_SaveConfig);
            this.Controls.Add(this.checkBox_FileClose);
            this.Controls.Add(this.textBox_SP);
            this.Controls.Add(this.checkBox_SetSP);
            this.Controls.Add(this.textBox_RegI);
            this.Controls.Add(this.checkBox_SetIM2aI);
            this.Controls.Add(this.checkBox_EI);
            this.Controls.Add(this.checkBox_WaitKey);
            this.Controls.Add(this.checkBox_Wait2sec);
            this.Controls.Add(this.textBox_StartAdr);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.listBox_Modules);
            this.Controls.Add(this.label_path);
            this.Controls.Add(this.label_pathCaption);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PackageCreatorForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Package Creator";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PackageCreatorForm_FormClosing);
            this.Load += new System.EventHandler(this.PackageCreatorForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label label_pathCaption;
        private System.Windows.Forms.Label label_path;
        private System.Windows.Forms.ListBox listBox_Modules;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBox_StartAdr;
        private System.Windows.Forms.CheckBox checkBox_Wait2sec;
        private System.Windows.Forms.CheckBox checkBox_WaitKey;
        private System.Windows.Forms.CheckBox checkBox_EI;
        private System.Windows.Forms.CheckBox checkBox_SetIM2aI;
        private System.Windows.Forms.TextBox textBox_RegI;
        private System.Windows.Forms.CheckBox checkBox_SetSP;
        private System.Windows.Forms.TextBox textBox_SP;
        private System.Windows.Forms.CheckBox checkBox_FileClose;
        private System.Windows.Forms.Button button_SaveConfig;
        private System.Windows.Forms.Button button_Refresh;
        private System.Windows.Forms.Button button_SavePackage;
        private System.Windows.Forms.Button button_Close;
        private System.Windows.Forms.Label label_Prepend;
        private System.Windows.Forms.Button button_PrependSelect;
        private System.Windows.Forms.Button button_PrependReset;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Label label_URAM;
        private System.Windows.Forms.TextBox textBox_URAM;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_Status;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar1;
    }
}
