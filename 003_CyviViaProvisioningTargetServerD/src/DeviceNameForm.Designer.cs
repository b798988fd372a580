using System;

namespace CyviVia.Provisioning.TargetServer.DeviceNameHandler
{
    partial class DeviceNameForm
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
            if (disposing)
            {
                timeoutTimer.Dispose();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceNameForm));
            this.pictureBoxBanner = new System.Windows.Forms.PictureBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.CountLabel = new System.Windows.Forms.Label();
            this.TimeoutLabel = new System.Windows.Forms.Label();
            this.textBoxDeviceName = new System.Windows.Forms.TextBox();
            this.labelDeviceName = new System.Windows.Forms.Label();
            this.comboBoxNameTemplates = new System.Windows.Forms.ComboBox();
            this.radioButtonHostName = new System.Windows.Forms.RadioButton();
            this.radioButtonMapped = new System.Windows.Forms.RadioButton();
            this.radioButtonTemplate = new System.Windows.Forms.RadioButton();
            this.labelExample = new System.Windows.Forms.Label();
            this.labelTheExample = new System.Windows.Forms.Label();
            this.labelLengthWarning = new System.Windows.Forms.Label();
            this.pictureBoxWarning = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBanner)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxWarning)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBoxBanner
            // 
            resources.ApplyResources(this.pictureBoxBanner, "pictureBoxBanner");
            this.pictureBoxBanner.Image = global::CyviVia.Provisioning.TargetServer.DeviceNameHandler.Properties.Resources.banner;
            this.pictureBoxBanner.Name = "pictureBoxBanner";
            this.pictureBoxBanner.TabStop = false;
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // CountLabel
            // 
            resources.ApplyResources(this.CountLabel, "CountLabel");
            this.CountLabel.Name = "CountLabel";
            // 
            // TimeoutLabel
            // 
            resources.ApplyResources(this.TimeoutLabel, "TimeoutLabel");
            this.TimeoutLabel.Name = "TimeoutLabel";
            // 
            // textBoxDeviceName
            // 
            resources.ApplyResources(this.textBoxDeviceName, "textBoxDeviceName");
            this.textBoxDeviceName.Name = "textBoxDeviceName";
            this.textBoxDeviceName.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
            // 
            // labelDeviceName
            // 
            resources.ApplyResources(this.labelDeviceName, "labelDeviceName");
            this.labelDeviceName.Name = "labelDeviceName";
            // 
            // comboBoxNameTemplates
            // 
            resources.ApplyResources(this.comboBoxNameTemplates, "comboBoxNameTemplates");
            this.comboBoxNameTemplates.DisplayMember = "string_text";
            this.comboBoxNameTemplates.FormattingEnabled = true;
            this.comboBoxNameTemplates.Name = "comboBoxNameTemplates";
            this.comboBoxNameTemplates.SelectedIndexChanged += new System.EventHandler(this.comboBoxNameTemplates_SelectedIndexChanged);
            // 
            // radioButtonHostName
            // 
            resources.ApplyResources(this.radioButtonHostName, "radioButtonHostName");
            this.radioButtonHostName.Name = "radioButtonHostName";
            this.radioButtonHostName.TabStop = true;
            this.radioButtonHostName.UseVisualStyleBackColor = true;
            this.radioButtonHostName.CheckedChanged += new System.EventHandler(this.radioButtonHostName_CheckedChanged);
            // 
            // radioButtonMapped
            // 
            resources.ApplyResources(this.radioButtonMapped, "radioButtonMapped");
            this.radioButtonMapped.Name = "radioButtonMapped";
            this.radioButtonMapped.TabStop = true;
            this.radioButtonMapped.UseVisualStyleBackColor = true;
            this.radioButtonMapped.CheckedChanged += new System.EventHandler(this.radioButtonMapped_CheckedChanged);
            // 
            // radioButtonTemplate
            // 
            resources.ApplyResources(this.radioButtonTemplate, "radioButtonTemplate");
            this.radioButtonTemplate.Name = "radioButtonTemplate";
            this.radioButtonTemplate.TabStop = true;
            this.radioButtonTemplate.UseVisualStyleBackColor = true;
            this.radioButtonTemplate.CheckedChanged += new System.EventHandler(this.radioButtonTemplate_CheckedChanged);
            // 
            // labelExample
            // 
            resources.ApplyResources(this.labelExample, "labelExample");
            this.labelExample.Name = "labelExample";
            // 
            // labelTheExample
            // 
            resources.ApplyResources(this.labelTheExample, "labelTheExample");
            this.labelTheExample.Name = "labelTheExample";
            // 
            // labelLengthWarning
            // 
            resources.ApplyResources(this.labelLengthWarning, "labelLengthWarning");
            this.labelLengthWarning.Name = "labelLengthWarning";
            // 
            // pictureBoxWarning
            // 
            resources.ApplyResources(this.pictureBoxWarning, "pictureBoxWarning");
            this.pictureBoxWarning.Name = "pictureBoxWarning";
            this.pictureBoxWarning.TabStop = false;
            // 
            // DeviceNameForm
            // 
            this.AcceptButton = this.buttonOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.Controls.Add(this.pictureBoxWarning);
            this.Controls.Add(this.labelLengthWarning);
            this.Controls.Add(this.labelTheExample);
            this.Controls.Add(this.labelExample);
            this.Controls.Add(this.radioButtonTemplate);
            this.Controls.Add(this.radioButtonMapped);
            this.Controls.Add(this.radioButtonHostName);
            this.Controls.Add(this.comboBoxNameTemplates);
            this.Controls.Add(this.labelDeviceName);
            this.Controls.Add(this.textBoxDeviceName);
            this.Controls.Add(this.CountLabel);
            this.Controls.Add(this.TimeoutLabel);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.pictureBoxBanner);
            this.Name = "DeviceNameForm";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBanner)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxWarning)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox pictureBoxBanner;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Label CountLabel;
        private System.Windows.Forms.Label TimeoutLabel;
        private System.Windows.Forms.TextBox textBoxDeviceName;
        private System.Windows.Forms.Label labelDeviceName;
        private System.Windows.Forms.ComboBox comboBoxNameTemplates;
        private System.Windows.Forms.RadioButton radioButtonHostName;
        private System.Windows.Forms.RadioButton radioButtonMapped;
        private System.Windows.Forms.RadioButton radioButtonTemplate;
        private System.Windows.Forms.Label labelExample;
        private System.Windows.Forms.Label labelTheExample;
        private System.Windows.Forms.Label labelLengthWarning;
        private System.Windows.Forms.PictureBox pictureBoxWarning;
    }
}
