using System;

namespace CyviVia.Provisioning.TargetServer.CustomizeMapSoftwareHandler
{
    partial class FormPackages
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
            this.pictureBoxBanner = new System.Windows.Forms.PictureBox();
            this.labelPackages = new System.Windows.Forms.Label();
            this.dataGridViewPackages = new System.Windows.Forms.DataGridView();
            this.ColumnSelected = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.ColumnName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnCritical = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.ColumnRunning = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.TimeoutLabel = new System.Windows.Forms.Label();
            this.CountLabel = new System.Windows.Forms.Label();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBanner)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPackages)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBoxBanner
            // 
            this.pictureBoxBanner.Location = new System.Drawing.Point(0, 0);
            this.pictureBoxBanner.Name = "pictureBoxBanner";
            this.pictureBoxBanner.Size = new System.Drawing.Size(520, 60);
            this.pictureBoxBanner.TabStop = false;
            // 
            // labelPackages
            // 
            this.labelPackages.AutoSize = true;
            this.labelPackages.Location = new System.Drawing.Point(12, 70);
            this.labelPackages.Name = "labelPackages";
            this.labelPackages.Text = "Select the software to install:";
            // 
            // dataGridViewPackages
            // 
            this.dataGridViewPackages.AllowUserToAddRows = false;
            this.dataGridViewPackages.AllowUserToDeleteRows = false;
            this.dataGridViewPackages.RowHeadersVisible = false;
            this.dataGridViewPackages.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ColumnSelected,
            this.ColumnName,
            this.ColumnCritical,
            this.ColumnRunning});
            this.dataGridViewPackages.Location = new System.Drawing.Point(12, 90);
            this.dataGridViewPackages.Name = "dataGridViewPackages";
            this.dataGridViewPackages.Size = new System.Drawing.Size(496, 200);
            this.dataGridViewPackages.ReadOnly = true;
            this.dataGridViewPackages.StandardTab = true;
            this.dataGridViewPackages.TabIndex = 0;
            this.dataGridViewPackages.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewPackages_CellClick);
            // 
            // ColumnSelected
            // 
            this.ColumnSelected.HeaderText = "Install";
            this.ColumnSelected.Name = "ColumnSelected";
            this.ColumnSelected.Width = 60;
            // 
            // ColumnName
            // 
            this.ColumnName.HeaderText = "Package";
            this.ColumnName.Name = "ColumnName";
            this.ColumnName.Width = 256;
            // 
            // ColumnCritical
            // 
            this.ColumnCritical.HeaderText = "Critical";
            this.ColumnCritical.Name = "ColumnCritical";
            this.ColumnCritical.Width = 80;
            // 
            // ColumnRunning
            // 
            this.ColumnRunning.HeaderText = "Installed";
            this.ColumnRunning.Name = "ColumnRunning";
            this.ColumnRunning.Width = 80;
            // 
            // TimeoutLabel
            // 
            this.TimeoutLabel.AutoSize = true;
            this.TimeoutLabel.Location = new System.Drawing.Point(12, 305);
            this.TimeoutLabel.Name = "TimeoutLabel";
            this.TimeoutLabel.Text = "Continuing automatically in:";
            this.TimeoutLabel.Visible = false;
            // 
            // CountLabel
            // 
            this.CountLabel.AutoSize = true;
            this.CountLabel.Location = new System.Drawing.Point(170, 305);
            this.CountLabel.Name = "CountLabel";
            this.CountLabel.Visible = false;
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(352, 300);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(433, 300);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // FormPackages
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(520, 335);
            this.Controls.Add(this.pictureBoxBanner);
            this.Controls.Add(this.labelPackages);
            this.Controls.Add(this.dataGridViewPackages);
            this.Controls.Add(this.TimeoutLabel);
            this.Controls.Add(this.CountLabel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormPackages";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Customize Mapped Software";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBanner)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPackages)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.PictureBox pictureBoxBanner;
        private System.Windows.Forms.Label labelPackages;
        private System.Windows.Forms.DataGridView dataGridViewPackages;
        private System.Windows.Forms.DataGridViewCheckBoxColumn ColumnSelected;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnName;
        private System.Windows.Forms.DataGridViewCheckBoxColumn ColumnCritical;
        private System.Windows.Forms.DataGridViewCheckBoxColumn ColumnRunning;
        private System.Windows.Forms.Label TimeoutLabel;
        private System.Windows.Forms.Label CountLabel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
    }
}
