namespace WeltaNor.Controls
{
    partial class Dashboard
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Dashboard));
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.toolStripSpeed = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.exportProfilesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.importProfilesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testLEDsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.allOnToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.allOffToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cycleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testUARTToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.inputsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.beeperToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.enableBeeperToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutProdTestToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.UART_DisplayControl = new WeltaNor.Controls.DisplayControl();
            this.UART_ConfigControl = new WeltaNor.Controls.ConfigControl();
            this.timerShowSampleFreq = new System.Windows.Forms.Timer(this.components);
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageDisplay = new System.Windows.Forms.TabPage();
            this.tabPageProfiles = new System.Windows.Forms.TabPage();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.analyzer1 = new WeltaNor.Controls.Analyzer();
            this.statusStrip1.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPageDisplay.SuspendLayout();
            this.tabPageProfiles.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripProgressBar1,
            this.toolStripSpeed});
            this.statusStrip1.Location = new System.Drawing.Point(0, 476);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(725, 22);
            this.statusStrip1.TabIndex = 2;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(112, 17);
            this.toolStripStatusLabel1.Text = "Status text goes here";
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size(200, 16);
            // 
            // toolStripSpeed
            // 
            this.toolStripSpeed.Name = "toolStripSpeed";
            this.toolStripSpeed.Size = new System.Drawing.Size(70, 17);
            this.toolStripSpeed.Text = "Calibrating...";
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem1,
            this.fileToolStripMenuItem,
            this.aboutToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(725, 24);
            this.menuStrip1.TabIndex = 3;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem1
            // 
            this.fileToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exportProfilesToolStripMenuItem,
            this.importProfilesToolStripMenuItem,
            this.toolStripSeparator1,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem1.Name = "fileToolStripMenuItem1";
            this.fileToolStripMenuItem1.Size = new System.Drawing.Size(35, 20);
            this.fileToolStripMenuItem1.Text = "&File";
            // 
            // exportProfilesToolStripMenuItem
            // 
            this.exportProfilesToolStripMenuItem.Name = "exportProfilesToolStripMenuItem";
            this.exportProfilesToolStripMenuItem.Size = new System.Drawing.Size(167, 22);
            this.exportProfilesToolStripMenuItem.Text = "E&xport profiles...";
            this.exportProfilesToolStripMenuItem.Click += new System.EventHandler(this.exportProfilesToolStripMenuItem_Click);
            // 
            // importProfilesToolStripMenuItem
            // 
            this.importProfilesToolStripMenuItem.Name = "importProfilesToolStripMenuItem";
            this.importProfilesToolStripMenuItem.Size = new System.Drawing.Size(167, 22);
            this.importProfilesToolStripMenuItem.Text = "&Import profiles...";
            this.importProfilesToolStripMenuItem.Click += new System.EventHandler(this.importProfilesToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(164, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(167, 22);
            this.exitToolStripMenuItem.Text = "&Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click_1);
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.testToolStripMenuItem,
            this.beeperToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.fileToolStripMenuItem.Text = "&Tools";
            // 
            // testToolStripMenuItem
            // 
            this.testToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.testLEDsToolStripMenuItem,
            this.testUARTToolStripMenuItem,
            this.inputsToolStripMenuItem});
            this.testToolStripMenuItem.Name = "testToolStripMenuItem";
            this.testToolStripMenuItem.Size = new System.Drawing.Size(112, 22);
            this.testToolStripMenuItem.Text = "Test";
            // 
            // testLEDsToolStripMenuItem
            // 
            this.testLEDsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.allOnToolStripMenuItem,
            this.allOffToolStripMenuItem,
            this.cycleToolStripMenuItem});
            this.testLEDsToolStripMenuItem.Name = "testLEDsToolStripMenuItem";
            this.testLEDsToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.testLEDsToolStripMenuItem.Text = "Test LEDs";
            // 
            // allOnToolStripMenuItem
            // 
            this.allOnToolStripMenuItem.Name = "allOnToolStripMenuItem";
            this.allOnToolStripMenuItem.Size = new System.Drawing.Size(119, 22);
            this.allOnToolStripMenuItem.Text = "All ON";
            this.allOnToolStripMenuItem.Click += new System.EventHandler(this.allOnToolStripMenuItem_Click);
            // 
            // allOffToolStripMenuItem
            // 
            this.allOffToolStripMenuItem.Name = "allOffToolStripMenuItem";
            this.allOffToolStripMenuItem.Size = new System.Drawing.Size(119, 22);
            this.allOffToolStripMenuItem.Text = "All OFF";
            this.allOffToolStripMenuItem.Click += new System.EventHandler(this.allOffToolStripMenuItem_Click);
            // 
            // cycleToolStripMenuItem
            // 
            this.cycleToolStripMenuItem.Name = "cycleToolStripMenuItem";
            this.cycleToolStripMenuItem.Size = new System.Drawing.Size(119, 22);
            this.cycleToolStripMenuItem.Text = "Cycle";
            this.cycleToolStripMenuItem.Click += new System.EventHandler(this.OnLEDTest_Cycle);
            // 
            // testUARTToolStripMenuItem
            // 
            this.testUARTToolStripMenuItem.Name = "testUARTToolStripMenuItem";
            this.testUARTToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.testUARTToolStripMenuItem.Text = "UART Loop back";
            this.testUARTToolStripMenuItem.Click += new System.EventHandler(this.testUARTToolStripMenuItem_Click);
            // 
            // inputsToolStripMenuItem
            // 
            this.inputsToolStripMenuItem.Name = "inputsToolStripMenuItem";
            this.inputsToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.inputsToolStripMenuItem.Text = "Inputs";
            this.inputsToolStripMenuItem.Click += new System.EventHandler(this.inputsToolStripMenuItem_Click);
            // 
            // beeperToolStripMenuItem
            // 
            this.beeperToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.enableBeeperToolStripMenuItem});
            this.beeperToolStripMenuItem.Name = "beeperToolStripMenuItem";
            this.beeperToolStripMenuItem.Size = new System.Drawing.Size(112, 22);
            this.beeperToolStripMenuItem.Text = "Audio";
            // 
            // enableBeeperToolStripMenuItem
            // 
            this.enableBeeperToolStripMenuItem.Name = "enableBeeperToolStripMenuItem";
            this.enableBeeperToolStripMenuItem.Size = new System.Drawing.Size(154, 22);
            this.enableBeeperToolStripMenuItem.Text = "Enable &Beeper";
            this.enableBeeperToolStripMenuItem.Click += new System.EventHandler(this.enableBeeperToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutProdTestToolStripMenuItem});
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(40, 20);
            this.aboutToolStripMenuItem.Text = "Help";
            // 
            // aboutProdTestToolStripMenuItem
            // 
            this.aboutProdTestToolStripMenuItem.Name = "aboutProdTestToolStripMenuItem";
            this.aboutProdTestToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.aboutProdTestToolStripMenuItem.Text = "About";
            this.aboutProdTestToolStripMenuItem.Click += new System.EventHandler(this.aboutProdTestToolStripMenuItem_Click);
            // 
            // UART_DisplayControl
            // 
            this.UART_DisplayControl.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("UART_DisplayControl.BackgroundImage")));
            this.UART_DisplayControl.CausesValidation = false;
            this.UART_DisplayControl.Cursor = System.Windows.Forms.Cursors.Hand;
            this.UART_DisplayControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.UART_DisplayControl.ForeColor = System.Drawing.SystemColors.Control;
            this.UART_DisplayControl.Location = new System.Drawing.Point(3, 3);
            this.UART_DisplayControl.Name = "UART_DisplayControl";
            this.UART_DisplayControl.Size = new System.Drawing.Size(711, 408);
            this.UART_DisplayControl.TabIndex = 16;
            // 
            // UART_ConfigControl
            // 
            this.UART_ConfigControl.Location = new System.Drawing.Point(10, 6);
            this.UART_ConfigControl.Name = "UART_ConfigControl";
            this.UART_ConfigControl.Size = new System.Drawing.Size(701, 393);
            this.UART_ConfigControl.TabIndex = 20;
            // 
            // timerShowSampleFreq
            // 
            this.timerShowSampleFreq.Interval = 400;
            this.timerShowSampleFreq.Tick += new System.EventHandler(this.timerShowSampleFreq_Tick);
            // 
            // tabControl1
            // 
            this.tabControl1.Alignment = System.Windows.Forms.TabAlignment.Bottom;
            this.tabControl1.Controls.Add(this.tabPageDisplay);
            this.tabControl1.Controls.Add(this.tabPageProfiles);
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Top;
            this.tabControl1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabControl1.HotTrack = true;
            this.tabControl1.Location = new System.Drawing.Point(0, 24);
            this.tabControl1.Multiline = true;
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(725, 440);
            this.tabControl1.TabIndex = 16;
            // 
            // tabPageDisplay
            // 
            this.tabPageDisplay.BackColor = System.Drawing.SystemColors.Control;
            this.tabPageDisplay.Controls.Add(this.UART_DisplayControl);
            this.tabPageDisplay.Location = new System.Drawing.Point(4, 4);
            this.tabPageDisplay.Name = "tabPageDisplay";
            this.tabPageDisplay.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageDisplay.Size = new System.Drawing.Size(717, 414);
            this.tabPageDisplay.TabIndex = 0;
            this.tabPageDisplay.Text = "Display";
            // 
            // tabPageProfiles
            // 
            this.tabPageProfiles.Controls.Add(this.UART_ConfigControl);
            this.tabPageProfiles.Location = new System.Drawing.Point(4, 4);
            this.tabPageProfiles.Name = "tabPageProfiles";
            this.tabPageProfiles.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageProfiles.Size = new System.Drawing.Size(717, 414);
            this.tabPageProfiles.TabIndex = 1;
            this.tabPageProfiles.Text = "Profiles";
            this.tabPageProfiles.UseVisualStyleBackColor = true;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.analyzer1);
            this.tabPage1.Location = new System.Drawing.Point(4, 4);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(717, 414);
            this.tabPage1.TabIndex = 2;
            this.tabPage1.Text = "Analyzer";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // analyzer1
            // 
            this.analyzer1.BackColor = System.Drawing.SystemColors.Control;
            this.analyzer1.Location = new System.Drawing.Point(8, 6);
            this.analyzer1.Name = "analyzer1";
            this.analyzer1.Size = new System.Drawing.Size(703, 360);
            this.analyzer1.TabIndex = 0;
            // 
            // Dashboard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(725, 498);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MainMenuStrip = this.menuStrip1;
            this.MaximizeBox = false;
            this.Name = "Dashboard";
            this.Text = "WeltaNor Dashboard";
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPageDisplay.ResumeLayout(false);
            this.tabPageProfiles.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem testToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem testLEDsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem testUARTToolStripMenuItem;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripMenuItem allOnToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem allOffToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cycleToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutProdTestToolStripMenuItem;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar1;
        private System.Windows.Forms.ToolStripMenuItem inputsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPageDisplay;
        private WeltaNor.Controls.DisplayControl UART_DisplayControl;
        private System.Windows.Forms.TabPage tabPageProfiles;
        private WeltaNor.Controls.ConfigControl UART_ConfigControl;
        private System.Windows.Forms.ToolStripMenuItem exportProfilesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem importProfilesToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem beeperToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem enableBeeperToolStripMenuItem;
        private System.Windows.Forms.ToolStripStatusLabel toolStripSpeed;
        private System.Windows.Forms.Timer timerShowSampleFreq;
        private System.Windows.Forms.TabPage tabPage1;
        private WeltaNor.Controls.Analyzer analyzer1;

    }
}
