/*
 * Shows eight GPIO bits of the current device as a row of clickable buttons and keeps them in step
 * with the device. The button colour follows the bit value, and the button label follows the
 * applied profile's direction and alternate-function masks. Device and profile events arrive off
 * the UI thread and are marshalled back before any button is touched. Clicking a button flips the
 * matching bit on the device, and the device's change event then repaints it. While the device is
 * disconnected the control is disabled through a stack of saved enabled states, so each disable is
 * undone by exactly one enable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WeltaNor.Controls
{
    public class DisplayControl : ControlBase
    {
        /// <summary>
        /// Both colour tables are indexed by the bit value: entry 0 (PeachPuff on Black) for a
        /// clear bit, entry 1 (Red with White text) for a set bit.
        /// </summary>
        private static Color[] bgc = new Color[] { Color.PeachPuff, Color.Red };
        private static Color[] fgc = new Color[] { Color.Black, Color.White };

        /// <summary>
        /// Label for each bit when its alternate-function bit is set in the profile; entries 2 to 5
        /// are null.
        /// </summary>
        private static readonly string[] ledtxt = new string[] { "Sp", "Uc", null, null, null, null, "Rx", "Tx" };

        private Device _ppu;
        private ProfileManager _mgr;
        /// <summary>
        /// Each entry is whether the control was already disabled before a PushBusy, so PopBusy can
        /// restore that state; pushes and pops must pair up, since popping an empty Stack throws.
        /// </summary>
        private Stack<bool> _busy_stack;
        private Button[] ledx;

        public DisplayControl()
        {
            this.InitializeComponent();
            _busy_stack = new Stack<bool>();
            // At design time no device is available, so the device, profile manager and base
            // registration are left unset.
            if (this.DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;
            _ppu = Device.Current;
            _mgr = _ppu.ProfileManager;
            AddControlBase(this);
        }

        protected internal override void SetBusy(bool busy)
        {
            if (busy)
                PushBusy();
            else
                PopBusy();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (this.DesignMode)
                return;
            // Pairs with the PopBusy in OnConnectionChanged when the device later connects.
            if (!_ppu.IsConnected)
                SetBusy(true);
            ledx = new Button[] { bLed0, bLed1, bLed2, bLed3, bLed4, bLed5, bLed6, bLed7 };
            for (int i = 0; i < 8; ++i) {
                // The tag stores the bit index, so the single click handler can work out which bit
                // to flip.
                ledx[i].Tag = i;
                ledx[i].Click += bLedX_Click;
            }
            // A diff mask of 0xff repaints all eight buttons from the current GPIO value.
            SetLEDs(_ppu.ReadGPIO(), 0xff);
            this.LoadProfile(this.CurrentProfile);
        }

        /// <summary>
        /// Subscribes to, or unsubscribes from, the same three handlers so that no handler is left
        /// behind on the device after detaching.
        /// </summary>
        protected override void Attach(bool attach)
        {
            base.Attach(attach);
            if (attach) {
                _ppu.OnConnectionChanged += this.OnConnectionChanged;
                _ppu.OnGpioChanged += this._ppu_OnGpioChanged;
                _mgr.Profiles.OnProfileApplied += this.OnProfileApplied;
            }
            else {
                _ppu.OnConnectionChanged -= this.OnConnectionChanged;
                _ppu.OnGpioChanged -= this._ppu_OnGpioChanged;
                _mgr.Profiles.OnProfileApplied -= this.OnProfileApplied;
            }
        }

        //-----------------------------------------------------------------------------
        #region helpers

        private ProfileManager.Profile CurrentProfile
        {
            get
            {
                // Null when disconnected, which LoadProfile shows as all "?" labels.
                return _ppu.IsConnected ? _ppu.ProfileManager.Profiles.Current : null;
            }
        }

        private void OnConnectionChanged(Object sender, PPHID.ConnectionChangedEventArgs e)
        {
            // Invoke blocks the device thread until the UI thread has handled the change.
            if (this.InvokeRequired) {
                this.Invoke((MethodInvoker)delegate { this.OnConnectionChanged(sender, e); });
                return;
            }
            // On disconnect, the labels and colours are reset before the control is disabled; on
            // reconnect, PopBusy restores the state that was saved by the matching push.
            if (!e.IsConnected) {
                this.LoadProfile(null);
                PushBusy();
            }
            else if (e.IsConnected)
                PopBusy();
        }

        private void OnProfileApplied(Object sender, ProfileManager.ProfileCollection.ProfileAppliedEventArgs e)
        {
            if (this.InvokeRequired) {
                this.Invoke((MethodInvoker)delegate { this.OnProfileApplied(sender, e); });
                return;
            }
            this.LoadProfile(e.profile);
        }

        private void LoadProfile(ProfileManager.Profile profile)
        {
            if (profile != null) {
                int mask = 1;
                for (int i = 0; i < 8; ++i) {
                    // Direction takes precedence over alternate function: a bit set in GpioDirMask
                    // is labelled "I" even if its alternate bit is also set.
                    if ((profile.GpioDirMask & mask) != 0)
                        ledx[i].Text = "I";
                    else if ((profile.GpioAltMask & Device._altxmask[i]) != 0)
                        ledx[i].Text = ledtxt[i];
                    else
                        ledx[i].Text = "O";
                    mask <<= 1;
                }
            }
            else {
                // All bits are painted as clear.
                this.SetLEDs(0, 0xff);
                for (int i = 0; i < 8; ++i)
                    ledx[i].Text = "?";
            }
        }

        private bool IsBusy
        {
            get
            {
                return this.Enabled == false;
            }
        }

        private void PushBusy()
        {
            lock (_busy_stack) {
                _busy_stack.Push(this.IsBusy);
                this.Enabled = false;
            }
        }

        private void PopBusy()
        {
            lock (_busy_stack) {
                // Enabled becomes the opposite of the saved busy flag, so a push made while
                // already disabled leaves the control disabled after its pop.
                this.Enabled = !_busy_stack.Pop();
            }
        }

        private void bLedX_Click(object sender, EventArgs e)
        {
            int i = (int)((Control)sender).Tag;
            // For example, button 3 gives a mask of 0x08.
            byte mask = (byte)(1 << i);
            byte gpiomask;
            // Holding the device lock keeps the read and the alter together, so the bit is flipped
            // from the value just read; a clear bit is passed as the first argument and a set bit
            // as the second.
            lock (_ppu._sync) {
                gpiomask = _ppu.ReadGPIO();
                if ((gpiomask & mask) == 0)
                    _ppu.AlterGPIO(mask, 0);
                else
                    _ppu.AlterGPIO(0, mask);
            }
        }

        private void _ppu_OnGpioChanged(object sender, WeltaNor.Device.GpioChangedEventArgs e)
        {
            // BeginInvoke queues the repaint without blocking the event source, and the captured
            // event arguments carry the values.
            this.BeginInvoke((MethodInvoker)delegate { this.SetLEDs(e.GpioMask, e.GpioDiffMask); });
        }

        private void SetLEDs(byte gpiomask, byte diffmask)
        {
            this.SuspendLayout();
            {
                int mask = 1;
                for (int i = 0; i < 8; ++i) {
                    // Only the changed bits are repainted: with gpiomask 0x05 and diffmask 0x04,
                    // only button 2 changes, and it turns Red with White text.
                    if ((diffmask & mask) != 0) {
                        int bgfg = (gpiomask & mask) == 0 ? 0 : 1;
                        ledx[i].BackColor = bgc[bgfg];
                        ledx[i].ForeColor = fgc[bgfg];
                    }
                    mask <<= 1;
                }
            }
            this.ResumeLayout();
        }
        #endregion

        //-----------------------------------------------------------------------------
        #region Component Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        private Button bLed0;
        private Button bLed1;
        private Button bLed2;
        private Button bLed3;
        private Button bLed4;
        private Button bLed5;
        private Button bLed6;
        private Button bLed7;

        private void InitializeComponent()
        {
            this.bLed0 = new System.Windows.Forms.Button();
            this.bLed1 = new System.Windows.Forms.Button();
            this.bLed2 = new System.Windows.Forms.Button();
            this.bLed3 = new System.Windows.Forms.Button();
            this.bLed4 = new System.Windows.Forms.Button();
            this.bLed5 = new System.Windows.Forms.Button();
            this.bLed6 = new System.Windows.Forms.Button();
            this.bLed7 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // bLed0
            // 
            this.bLed0.BackColor = System.Drawing.Color.PeachPuff;
            this.bLed0.Cursor = System.Windows.Forms.Cursors.Hand;
            this.bLed0.FlatAppearance.BorderSize = 0;
            this.bLed0.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bLed0.Font = new System.Drawing.Font("Georgia", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bLed0.ForeColor = System.Drawing.Color.Black;
            this.bLed0.Location = new System.Drawing.Point(549, 304);
            this.bLed0.Name = "bLed0";
            this.bLed0.Size = new System.Drawing.Size(33, 31);
            this.bLed0.TabIndex = 22;
            this.bLed0.Text = "I";
            this.bLed0.UseVisualStyleBackColor = false;
            // 
            // bLed1
            // 
            this.bLed1.BackColor = System.Drawing.Color.PeachPuff;
            this.bLed1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.bLed1.FlatAppearance.BorderSize = 0;
            this.bLed1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bLed1.Font = new System.Drawing.Font("Georgia", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bLed1.ForeColor = System.Drawing.Color.Black;
            this.bLed1.Location = new System.Drawing.Point(501, 304);
            this.bLed1.Name = "bLed1";
            this.bLed1.Size = new System.Drawing.Size(33, 31);
            this.bLed1.TabIndex = 23;
            this.bLed1.Text = "I";
            this.bLed1.UseVisualStyleBackColor = false;
            // 
            // bLed2
            // 
            this.bLed2.BackColor = System.Drawing.Color.PeachPuff;
            this.bLed2.Cursor = System.Windows.Forms.Cursors.Hand;
            this.bLed2.FlatAppearance.BorderSize = 0;
            this.bLed2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bLed2.Font = new System.Drawing.Font("Georgia", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bLed2.ForeColor = System.Drawing.Color.Black;
            this.bLed2.Location = new System.Drawing.Point(449, 304);
            this.bLed2.Name = "bLed2";
            this.bLed2.Size = new System.Drawing.Size(33, 31);
            this.bLed2.TabIndex = 24;
            this.bLed2.Text = "I";
            this.bLed2.UseVisualStyleBackColor = false;
            // 
            // bLed3
            // 
            this.bLed3.BackColor = System.Drawing.Color.PeachPuff;
            this.bLed3.Cursor = System.Windows.Forms.Cursors.Hand;
            this.bLed3.FlatAppearance.BorderSize = 0;
            this.bLed3.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bLed3.Font = new System.Drawing.Font("Georgia", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bLed3.ForeColor = System.Drawing.Color.Black;
            this.bLed3.Location = new System.Drawing.Point(398, 304);
            this.bLed3.Name = "bLed3";
            this.bLed3.Size = new System.Drawing.Size(33, 31);
            this.bLed3.TabIndex = 25;
            this.bLed3.Text = "I";
            this.bLed3.UseVisualStyleBackColor = false;
            // 
            // bLed4
            // 
            this.bLed4.BackColor = System.Drawing.Color.PeachPuff;
            this.bLed4.Cursor = System.Windows.Forms.Cursors.Hand;
            this.bLed4.FlatAppearance.BorderSize = 0;
            this.bLed4.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bLed4.Font = new System.Drawing.Font("Georgia", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bLed4.ForeColor = System.Drawing.Color.Black;
            this.bLed4.Location = new System.Drawing.Point(347, 304);
            this.bLed4.Name = "bLed4";
            this.bLed4.Size = new System.Drawing.Size(33, 31);
            this.bLed4.TabIndex = 26;
            this.bLed4.Text = "I";
            this.bLed4.UseVisualStyleBackColor = false;
            // 
            // bLed5
            // 
            this.bLed5.BackColor = System.Drawing.Color.PeachPuff;
            this.bLed5.Cursor = System.Windows.Forms.Cursors.Hand;
            this.bLed5.FlatAppearance.BorderSize = 0;
            this.bLed5.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bLed5.Font = new System.Drawing.Font("Georgia", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bLed5.ForeColor = System.Drawing.Color.Black;
            this.bLed5.Location = new System.Drawing.Point(296, 304);
            this.bLed5.Name = "bLed5";
            this.bLed5.Size = new System.Drawing.Size(33, 31);
            this.bLed5.TabIndex = 27;
            this.bLed5.Text = "I";
            this.bLed5.UseVisualStyleBackColor = false;
            // 
            // bLed6
            // 
            this.bLed6.BackColor = System.Drawing.Color.PeachPuff;
            this.bLed6.Cursor = System.Windows.Forms.Cursors.Hand;
            this.bLed6.FlatAppearance.BorderSize = 0;
            this.bLed6.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bLed6.Font = new System.Drawing.Font("Georgia", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bLed6.ForeColor = System.Drawing.Color.Black;
            this.bLed6.Location = new System.Drawing.Point(243, 304);
            this.bLed6.Name = "bLed6";
            this.bLed6.Size = new System.Drawing.Size(33, 31);
            this.bLed6.TabIndex = 28;
            this.bLed6.Text = "I";
            this.bLed6.UseVisualStyleBackColor = false;
            // 
            // bLed7
            // 
            this.bLed7.BackColor = System.Drawing.Color.PeachPuff;
            this.bLed7.CausesValidation = false;
            this.bLed7.Cursor = System.Windows.Forms.Cursors.Hand;
            this.bLed7.FlatAppearance.BorderSize = 0;
            this.bLed7.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bLed7.Font = new System.Drawing.Font("Georgia", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bLed7.ForeColor = System.Drawing.Color.Black;
            this.bLed7.Location = new System.Drawing.Point(192, 304);
            this.bLed7.Name = "bLed7";
            this.bLed7.Size = new System.Drawing.Size(33, 31);
            this.bLed7.TabIndex = 29;
            this.bLed7.TabStop = false;
            this.bLed7.Text = "I";
            this.bLed7.UseVisualStyleBackColor = false;
            // 
            // DisplayControl
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackgroundImage = global::WeltaNor.Properties.Resources.pp_uart;
            this.CausesValidation = false;
            this.Controls.Add(this.bLed7);
            this.Controls.Add(this.bLed6);
            this.Controls.Add(this.bLed5);
            this.Controls.Add(this.bLed4);
            this.Controls.Add(this.bLed3);
            this.Controls.Add(this.bLed2);
            this.Controls.Add(this.bLed1);
            this.Controls.Add(this.bLed0);
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.DoubleBuffered = true;
            this.Name = "DisplayControl";
            this.Size = new System.Drawing.Size(827, 447);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
