namespace WeltaNor.Controls
{
    partial class ConfigControl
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

        private void InitializeComponent()
        {
            this.btnSaveProfiles = new System.Windows.Forms.Button();
            this.btnAddApply = new System.Windows.Forms.Button();
            this.cbxProfile = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.gpdef7 = new System.Windows.Forms.CheckBox();
            this.label12 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.gpdef6 = new System.Windows.Forms.CheckBox();
            this.label14 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.gpdef4 = new System.Windows.Forms.CheckBox();
            this.label16 = new System.Windows.Forms.Label();
            this.gpdef2 = new System.Windows.Forms.CheckBox();
            this.cbxGp3 = new System.Windows.Forms.ComboBox();
            this.cbxGp5 = new System.Windows.Forms.ComboBox();
            this.gpdef0 = new System.Windows.Forms.CheckBox();
            this.cbxGp1 = new System.Windows.Forms.ComboBox();
            this.label19 = new System.Windows.Forms.Label();
            this.gpdef5 = new System.Windows.Forms.CheckBox();
            this.label15 = new System.Windows.Forms.Label();
            this.cbxGp0 = new System.Windows.Forms.ComboBox();
            this.label18 = new System.Windows.Forms.Label();
            this.gpdef3 = new System.Windows.Forms.CheckBox();
            this.cbxGp6 = new System.Windows.Forms.ComboBox();
            this.cbxGp4 = new System.Windows.Forms.ComboBox();
            this.cbxGp7 = new System.Windows.Forms.ComboBox();
            this.gpdef1 = new System.Windows.Forms.CheckBox();
            this.cbxGp2 = new System.Windows.Forms.ComboBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.cbxBaudrate = new System.Windows.Forms.ComboBox();
            this.grpBlink = new System.Windows.Forms.GroupBox();
            this.cbxBlinkDuration = new System.Windows.Forms.ComboBox();
            this.rdoLedsBlink = new System.Windows.Forms.RadioButton();
            this.rdoLedsToggle = new System.Windows.Forms.RadioButton();
            this.chkInvertLogic = new System.Windows.Forms.CheckBox();
            this.chkEnableHwFlow = new System.Windows.Forms.CheckBox();
            this.txtProfileName = new System.Windows.Forms.TextBox();
            this.btnRestoreDefaults = new System.Windows.Forms.Button();
            this.groupBox3.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.grpBlink.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnSaveProfiles
            // 
            this.btnSaveProfiles.Location = new System.Drawing.Point(569, 350);
            this.btnSaveProfiles.Name = "btnSaveProfiles";
            this.btnSaveProfiles.Size = new System.Drawing.Size(96, 29);
            this.btnSaveProfiles.TabIndex = 19;
            this.btnSaveProfiles.Text = "Save";
            this.btnSaveProfiles.UseVisualStyleBackColor = true;
            this.btnSaveProfiles.Click += new System.EventHandler(this.btnSaveProfiles_Click);
            // 
            // btnAddApply
            // 
            this.btnAddApply.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnAddApply.Location = new System.Drawing.Point(569, 314);
            this.btnAddApply.Name = "btnAddApply";
            this.btnAddApply.Size = new System.Drawing.Size(96, 29);
            this.btnAddApply.TabIndex = 23;
            this.btnAddApply.Text = "&Apply";
            this.btnAddApply.UseVisualStyleBackColor = true;
            this.btnAddApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // cbxProfile
            // 
            this.cbxProfile.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxProfile.FormattingEnabled = true;
            this.cbxProfile.Location = new System.Drawing.Point(17, 22);
            this.cbxProfile.Name = "cbxProfile";
            this.cbxProfile.Size = new System.Drawing.Size(142, 21);
            this.cbxProfile.TabIndex = 22;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(14, 6);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(36, 13);
            this.label2.TabIndex = 20;
            this.label2.Text = "Profile";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.label3);
            this.groupBox3.Controls.Add(this.label1);
            this.groupBox3.Controls.Add(this.groupBox5);
            this.groupBox3.Controls.Add(this.groupBox1);
            this.groupBox3.Controls.Add(this.txtProfileName);
            this.groupBox3.Location = new System.Drawing.Point(6, 59);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(544, 320);
            this.groupBox3.TabIndex = 18;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Selected profile";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(174, 42);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(95, 13);
            this.label3.TabIndex = 19;
            this.label3.Text = "Max 16 characters";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(23, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 13);
            this.label1.TabIndex = 13;
            this.label1.Text = "Name";
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.gpdef7);
            this.groupBox5.Controls.Add(this.label12);
            this.groupBox5.Controls.Add(this.label13);
            this.groupBox5.Controls.Add(this.gpdef6);
            this.groupBox5.Controls.Add(this.label14);
            this.groupBox5.Controls.Add(this.label17);
            this.groupBox5.Controls.Add(this.gpdef4);
            this.groupBox5.Controls.Add(this.label16);
            this.groupBox5.Controls.Add(this.gpdef2);
            this.groupBox5.Controls.Add(this.cbxGp3);
            this.groupBox5.Controls.Add(this.cbxGp5);
            this.groupBox5.Controls.Add(this.gpdef0);
            this.groupBox5.Controls.Add(this.cbxGp1);
            this.groupBox5.Controls.Add(this.label19);
            this.groupBox5.Controls.Add(this.gpdef5);
            this.groupBox5.Controls.Add(this.label15);
            this.groupBox5.Controls.Add(this.cbxGp0);
            this.groupBox5.Controls.Add(this.label18);
            this.groupBox5.Controls.Add(this.gpdef3);
            this.groupBox5.Controls.Add(this.cbxGp6);
            this.groupBox5.Controls.Add(this.cbxGp4);
            this.groupBox5.Controls.Add(this.cbxGp7);
            this.groupBox5.Controls.Add(this.gpdef1);
            this.groupBox5.Controls.Add(this.cbxGp2);
            this.groupBox5.Location = new System.Drawing.Point(25, 70);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(498, 101);
            this.groupBox5.TabIndex = 12;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Pin configuration";
            // 
            // gpdef7
            // 
            this.gpdef7.AutoSize = true;
            this.gpdef7.Location = new System.Drawing.Point(18, 73);
            this.gpdef7.Name = "gpdef7";
            this.gpdef7.Size = new System.Drawing.Size(42, 17);
            this.gpdef7.TabIndex = 21;
            this.gpdef7.Text = "ON";
            this.gpdef7.UseVisualStyleBackColor = true;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(23, 22);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(35, 13);
            this.label12.TabIndex = 14;
            this.label12.Text = "Gpio7";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(138, 22);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(35, 13);
            this.label13.TabIndex = 13;
            this.label13.Text = "Gpio5";
            // 
            // gpdef6
            // 
            this.gpdef6.AutoSize = true;
            this.gpdef6.Location = new System.Drawing.Point(76, 73);
            this.gpdef6.Name = "gpdef6";
            this.gpdef6.Size = new System.Drawing.Size(42, 17);
            this.gpdef6.TabIndex = 20;
            this.gpdef6.Text = "ON";
            this.gpdef6.UseVisualStyleBackColor = true;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(86, 22);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(35, 13);
            this.label14.TabIndex = 13;
            this.label14.Text = "Gpio6";
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(315, 22);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(35, 13);
            this.label17.TabIndex = 10;
            this.label17.Text = "Gpio2";
            // 
            // gpdef4
            // 
            this.gpdef4.AutoSize = true;
            this.gpdef4.Location = new System.Drawing.Point(192, 73);
            this.gpdef4.Name = "gpdef4";
            this.gpdef4.Size = new System.Drawing.Size(42, 17);
            this.gpdef4.TabIndex = 18;
            this.gpdef4.Text = "ON";
            this.gpdef4.UseVisualStyleBackColor = true;
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(258, 22);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(35, 13);
            this.label16.TabIndex = 11;
            this.label16.Text = "Gpio3";
            // 
            // gpdef2
            // 
            this.gpdef2.AutoSize = true;
            this.gpdef2.Location = new System.Drawing.Point(308, 73);
            this.gpdef2.Name = "gpdef2";
            this.gpdef2.Size = new System.Drawing.Size(42, 17);
            this.gpdef2.TabIndex = 16;
            this.gpdef2.Text = "ON";
            this.gpdef2.UseVisualStyleBackColor = true;
            // 
            // cbxGp3
            // 
            this.cbxGp3.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxGp3.FormattingEnabled = true;
            this.cbxGp3.Location = new System.Drawing.Point(251, 43);
            this.cbxGp3.Name = "cbxGp3";
            this.cbxGp3.Size = new System.Drawing.Size(52, 21);
            this.cbxGp3.TabIndex = 3;
            // 
            // cbxGp5
            // 
            this.cbxGp5.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxGp5.FormattingEnabled = true;
            this.cbxGp5.Location = new System.Drawing.Point(134, 43);
            this.cbxGp5.Name = "cbxGp5";
            this.cbxGp5.Size = new System.Drawing.Size(52, 21);
            this.cbxGp5.TabIndex = 5;
            // 
            // gpdef0
            // 
            this.gpdef0.AutoSize = true;
            this.gpdef0.Location = new System.Drawing.Point(425, 73);
            this.gpdef0.Name = "gpdef0";
            this.gpdef0.Size = new System.Drawing.Size(42, 17);
            this.gpdef0.TabIndex = 15;
            this.gpdef0.Text = "ON";
            this.gpdef0.UseVisualStyleBackColor = true;
            // 
            // cbxGp1
            // 
            this.cbxGp1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxGp1.FormattingEnabled = true;
            this.cbxGp1.Location = new System.Drawing.Point(367, 43);
            this.cbxGp1.Name = "cbxGp1";
            this.cbxGp1.Size = new System.Drawing.Size(52, 21);
            this.cbxGp1.TabIndex = 1;
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(432, 22);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(35, 13);
            this.label19.TabIndex = 8;
            this.label19.Text = "Gpio0";
            // 
            // gpdef5
            // 
            this.gpdef5.AutoSize = true;
            this.gpdef5.Location = new System.Drawing.Point(134, 73);
            this.gpdef5.Name = "gpdef5";
            this.gpdef5.Size = new System.Drawing.Size(42, 17);
            this.gpdef5.TabIndex = 19;
            this.gpdef5.Text = "ON";
            this.gpdef5.UseVisualStyleBackColor = true;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(199, 22);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(35, 13);
            this.label15.TabIndex = 12;
            this.label15.Text = "Gpio4";
            // 
            // cbxGp0
            // 
            this.cbxGp0.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxGp0.FormattingEnabled = true;
            this.cbxGp0.Location = new System.Drawing.Point(425, 43);
            this.cbxGp0.Name = "cbxGp0";
            this.cbxGp0.Size = new System.Drawing.Size(52, 21);
            this.cbxGp0.TabIndex = 0;
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(374, 22);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(35, 13);
            this.label18.TabIndex = 9;
            this.label18.Text = "Gpio1";
            // 
            // gpdef3
            // 
            this.gpdef3.AutoSize = true;
            this.gpdef3.Location = new System.Drawing.Point(251, 73);
            this.gpdef3.Name = "gpdef3";
            this.gpdef3.Size = new System.Drawing.Size(42, 17);
            this.gpdef3.TabIndex = 17;
            this.gpdef3.Text = "ON";
            this.gpdef3.UseVisualStyleBackColor = true;
            // 
            // cbxGp6
            // 
            this.cbxGp6.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxGp6.FormattingEnabled = true;
            this.cbxGp6.Location = new System.Drawing.Point(76, 43);
            this.cbxGp6.Name = "cbxGp6";
            this.cbxGp6.Size = new System.Drawing.Size(52, 21);
            this.cbxGp6.TabIndex = 6;
            // 
            // cbxGp4
            // 
            this.cbxGp4.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxGp4.FormattingEnabled = true;
            this.cbxGp4.Location = new System.Drawing.Point(192, 43);
            this.cbxGp4.Name = "cbxGp4";
            this.cbxGp4.Size = new System.Drawing.Size(52, 21);
            this.cbxGp4.TabIndex = 4;
            // 
            // cbxGp7
            // 
            this.cbxGp7.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxGp7.FormattingEnabled = true;
            this.cbxGp7.Location = new System.Drawing.Point(18, 43);
            this.cbxGp7.Name = "cbxGp7";
            this.cbxGp7.Size = new System.Drawing.Size(52, 21);
            this.cbxGp7.TabIndex = 7;
            // 
            // gpdef1
            // 
            this.gpdef1.AutoSize = true;
            this.gpdef1.Location = new System.Drawing.Point(367, 73);
            this.gpdef1.Name = "gpdef1";
            this.gpdef1.Size = new System.Drawing.Size(42, 17);
            this.gpdef1.TabIndex = 15;
            this.gpdef1.Text = "ON";
            this.gpdef1.UseVisualStyleBackColor = true;
            // 
            // cbxGp2
            // 
            this.cbxGp2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxGp2.FormattingEnabled = true;
            this.cbxGp2.Location = new System.Drawing.Point(308, 43);
            this.cbxGp2.Name = "cbxGp2";
            this.cbxGp2.Size = new System.Drawing.Size(52, 21);
            this.cbxGp2.TabIndex = 2;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.cbxBaudrate);
            this.groupBox1.Controls.Add(this.grpBlink);
            this.groupBox1.Controls.Add(this.chkInvertLogic);
            this.groupBox1.Controls.Add(this.chkEnableHwFlow);
            this.groupBox1.Location = new System.Drawing.Point(26, 182);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(498, 119);
            this.groupBox1.TabIndex = 11;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "UART Settings";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(22, 28);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(50, 13);
            this.label4.TabIndex = 16;
            this.label4.Text = "Baudrate";
            // 
            // cbxBaudrate
            // 
            this.cbxBaudrate.FormatString = "N0";
            this.cbxBaudrate.FormattingEnabled = true;
            this.cbxBaudrate.Items.AddRange(new object[] {
            "300",
            "2400",
            "4800",
            "9600",
            "19200",
            "38400",
            "57600",
            "115200",
            "230400",
            "460800",
            "921600"});
            this.cbxBaudrate.Location = new System.Drawing.Point(75, 25);
            this.cbxBaudrate.Name = "cbxBaudrate";
            this.cbxBaudrate.Size = new System.Drawing.Size(110, 21);
            this.cbxBaudrate.TabIndex = 15;
            // 
            // grpBlink
            // 
            this.grpBlink.Controls.Add(this.cbxBlinkDuration);
            this.grpBlink.Controls.Add(this.rdoLedsBlink);
            this.grpBlink.Controls.Add(this.rdoLedsToggle);
            this.grpBlink.Location = new System.Drawing.Point(223, 15);
            this.grpBlink.Name = "grpBlink";
            this.grpBlink.Size = new System.Drawing.Size(260, 91);
            this.grpBlink.TabIndex = 14;
            this.grpBlink.TabStop = false;
            this.grpBlink.Text = "LED(s) - Pins 6 and 7 above";
            // 
            // cbxBlinkDuration
            // 
            this.cbxBlinkDuration.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxBlinkDuration.FormattingEnabled = true;
            this.cbxBlinkDuration.Items.AddRange(new object[] {
            "100 ms",
            "200 ms"});
            this.cbxBlinkDuration.Location = new System.Drawing.Point(85, 41);
            this.cbxBlinkDuration.Name = "cbxBlinkDuration";
            this.cbxBlinkDuration.Size = new System.Drawing.Size(92, 21);
            this.cbxBlinkDuration.TabIndex = 11;
            // 
            // rdoLedsBlink
            // 
            this.rdoLedsBlink.AutoSize = true;
            this.rdoLedsBlink.Location = new System.Drawing.Point(27, 42);
            this.rdoLedsBlink.Name = "rdoLedsBlink";
            this.rdoLedsBlink.Size = new System.Drawing.Size(48, 17);
            this.rdoLedsBlink.TabIndex = 10;
            this.rdoLedsBlink.TabStop = true;
            this.rdoLedsBlink.Text = "Blink";
            this.rdoLedsBlink.UseVisualStyleBackColor = true;
            // 
            // rdoLedsToggle
            // 
            this.rdoLedsToggle.AutoSize = true;
            this.rdoLedsToggle.Location = new System.Drawing.Point(27, 19);
            this.rdoLedsToggle.Name = "rdoLedsToggle";
            this.rdoLedsToggle.Size = new System.Drawing.Size(58, 17);
            this.rdoLedsToggle.TabIndex = 11;
            this.rdoLedsToggle.TabStop = true;
            this.rdoLedsToggle.Text = "Toggle";
            this.rdoLedsToggle.UseVisualStyleBackColor = true;
            // 
            // chkInvertLogic
            // 
            this.chkInvertLogic.AutoSize = true;
            this.chkInvertLogic.Location = new System.Drawing.Point(25, 80);
            this.chkInvertLogic.Name = "chkInvertLogic";
            this.chkInvertLogic.Size = new System.Drawing.Size(78, 17);
            this.chkInvertLogic.TabIndex = 9;
            this.chkInvertLogic.Text = "Invert logic";
            this.chkInvertLogic.UseVisualStyleBackColor = true;
            // 
            // chkEnableHwFlow
            // 
            this.chkEnableHwFlow.AutoSize = true;
            this.chkEnableHwFlow.Location = new System.Drawing.Point(25, 57);
            this.chkEnableHwFlow.Name = "chkEnableHwFlow";
            this.chkEnableHwFlow.Size = new System.Drawing.Size(160, 17);
            this.chkEnableHwFlow.TabIndex = 8;
            this.chkEnableHwFlow.Text = "Enable hardware flowcontrol";
            this.chkEnableHwFlow.UseVisualStyleBackColor = true;
            // 
            // txtProfileName
            // 
            this.txtProfileName.HideSelection = false;
            this.txtProfileName.Location = new System.Drawing.Point(25, 39);
            this.txtProfileName.MaxLength = 16;
            this.txtProfileName.Name = "txtProfileName";
            this.txtProfileName.Size = new System.Drawing.Size(127, 20);
            this.txtProfileName.TabIndex = 10;
            // 
            // btnRestoreDefaults
            // 
            this.btnRestoreDefaults.CausesValidation = false;
            this.btnRestoreDefaults.Location = new System.Drawing.Point(569, 62);
            this.btnRestoreDefaults.Name = "btnRestoreDefaults";
            this.btnRestoreDefaults.Size = new System.Drawing.Size(96, 29);
            this.btnRestoreDefaults.TabIndex = 21;
            this.btnRestoreDefaults.Text = "&Restore defaults";
            this.btnRestoreDefaults.UseVisualStyleBackColor = true;
            this.btnRestoreDefaults.Click += new System.EventHandler(this.btnRestoreDefaults_Click);
            // 
            // ConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnSaveProfiles);
            this.Controls.Add(this.btnRestoreDefaults);
            this.Controls.Add(this.btnAddApply);
            this.Controls.Add(this.cbxProfile);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.groupBox3);
            this.Name = "ConfigControl";
            this.Size = new System.Drawing.Size(678, 394);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.grpBlink.ResumeLayout(false);
            this.grpBlink.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Button btnSaveProfiles;
        private System.Windows.Forms.Button btnAddApply;
        private System.Windows.Forms.ComboBox cbxProfile;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.CheckBox gpdef7;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.CheckBox gpdef6;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.CheckBox gpdef5;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.CheckBox gpdef4;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.CheckBox gpdef3;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.ComboBox cbxGp6;
        private System.Windows.Forms.CheckBox gpdef2;
        private System.Windows.Forms.ComboBox cbxGp5;
        private System.Windows.Forms.ComboBox cbxGp4;
        private System.Windows.Forms.CheckBox gpdef0;
        private System.Windows.Forms.ComboBox cbxGp7;
        private System.Windows.Forms.ComboBox cbxGp3;
        private System.Windows.Forms.CheckBox gpdef1;
        private System.Windows.Forms.ComboBox cbxGp2;
        private System.Windows.Forms.ComboBox cbxGp1;
        private System.Windows.Forms.ComboBox cbxGp0;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox grpBlink;
        private System.Windows.Forms.ComboBox cbxBlinkDuration;
        private System.Windows.Forms.RadioButton rdoLedsBlink;
        private System.Windows.Forms.RadioButton rdoLedsToggle;
        private System.Windows.Forms.CheckBox chkInvertLogic;
        private System.Windows.Forms.CheckBox chkEnableHwFlow;
        private System.Windows.Forms.TextBox txtProfileName;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox cbxBaudrate;
        private System.Windows.Forms.Button btnRestoreDefaults;
    }
}
