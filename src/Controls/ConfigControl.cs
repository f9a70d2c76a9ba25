/*
 * Edits device GPIO and UART profiles in a WinForms control and hands them to the device's profile
 * manager. Profile combobox selections and profile-applied events both flow into LoadProfile,
 * which fills the per-pin direction comboboxes, default checkboxes and UART/LED widgets from a
 * profile's bit masks. ApplySelectedProfile rebuilds those masks from the widgets and makes the
 * profile current, and Save also stores the profiles on the device. A stack of saved Enabled
 * states locks the control during connection loss and device operations, so PushBusy and PopBusy
 * calls must be paired.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace WeltaNor.Controls
{
    public partial class ConfigControl : ControlBase
    {
        /// <summary>
        /// Indexed by pin number; a non-null entry adds a third, alternate-function choice to that
        /// pin's direction combobox, so only pins 0, 1, 6 and 7 can take index 2.
        /// </summary>
        private static string[] altnames = new string[] { "SSPND", "USBCFG", null, null, null, null, "Rx", "Tx" };

        private Device _ppu;
        private ProfileManager _mgr;

        /// <summary>
        /// Holds the IsBusy value from before each PushBusy, so nested lockouts restore the state
        /// they found.
        /// </summary>
        private Stack<bool> _busy_stack;

        /// <summary>
        /// Both arrays are indexed by pin number 0 to 7, matching the bit positions in the profile
        /// masks.
        /// </summary>
        private ComboBox[] dircbx;
        private CheckBox[] defchk;
        public ConfigControl()
        {
            this.InitializeComponent();
            _busy_stack = new Stack<bool>();

            // DesignMode is not yet set while the constructor runs, so the LicenseManager check is
            // what stops the designer from reaching Device.Current; the pin arrays then stay null.
            if (this.DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            _ppu = Device.Current;
            _mgr = _ppu.ProfileManager;

            dircbx = new ComboBox[] { cbxGp0, cbxGp1, cbxGp2, cbxGp3, cbxGp4, cbxGp5, cbxGp6, cbxGp7 };
            defchk = new CheckBox[] { gpdef0, gpdef1, gpdef2, gpdef3, gpdef4, gpdef5, gpdef6, gpdef7 };

            AddControlBase(this);

        }

        protected internal override void SetBusy(bool busy)
        {
            if (busy)
                this.PushBusy();
            else
                this.PopBusy();
        }


        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (this.DesignMode)
                return;

            // With no device connected, the control starts disabled; the matching pop comes from
            // OnConnectionChanged when a connection is reported.
            if (!_ppu.IsConnected)
                this.SetBusy(true);

            this.Initialize();
            _ppu.ProfileManager.Profiles.OnProfileApplied += OnProfileApplied;
            _ppu.OnConnectionChanged += this.OnConnectionChanged;

            // Passing null clears the profile list, so the next non-null load repopulates it from
            // the manager.
            LoadProfile(_ppu.IsConnected ? _ppu.ProfileManager.Profiles.Current : null);
        }

        private void OnConnectionChanged(System.Object sender, PPHID.ConnectionChangedEventArgs e)
        {
            // Device events may arrive on a non-UI thread; the handler re-runs itself on the UI
            // thread before touching widgets.
            if (this.InvokeRequired)
            {
                this.Invoke((Action)(delegate {
                    OnConnectionChanged(sender, e);
                }));
                return;
            }

            if (!e.IsConnected)
            {
                LoadProfile(null);
                this.PushBusy();
            }

            else if (e.IsConnected)
                this.PopBusy();

        }

        private void OnProfileApplied(Object sender, ProfileManager.ProfileCollection.ProfileAppliedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((Action)(delegate {
                    OnProfileApplied(sender, e);
                }));
                return;
            }

            LoadProfile(e.profile);
        }

        private void Initialize()
        {
            // The item count guards against adding the OUT/IN entries and their handlers twice if
            // Initialize runs again.
            if (cbxGp0.Items.Count == 0)
            {
                // Initialize GPIO direction comboboxes
                int i = 0;
                foreach (ComboBox cbx in dircbx)
                {
                    cbx.Items.Add("OUT");
                    cbx.Items.Add("IN");

                    if (altnames[i] != null)
                        cbx.Items.Add(altnames[i]);
 
                    ++i;
                    cbx.SelectedIndexChanged += cbxGpX_SelectedIndexChanged;
                }
            }

            cbxProfile.SelectedIndexChanged += cbxProfile_SelectedIndexChanged;
            cbxProfile.DisplayMember = "Name";

            rdoLedsBlink.CheckedChanged += rdoLedsBlink_CheckedChanged;
        }

        private void rdoLedsBlink_CheckedChanged(Object sender, EventArgs e)
        {
            cbxBlinkDuration.Enabled = rdoLedsBlink.Checked;
            // Any change of the Blink option resets the duration to the first entry.
            cbxBlinkDuration.SelectedIndex = 0;
        }

        private void cbxGpX_SelectedIndexChanged(Object sender, EventArgs e)
        {
            // Edits go straight into the profile at the combobox's selected index, so they change
            // the stored profile before Apply is pressed, including changes made while LoadProfile
            // fills the widgets.
            ProfileManager.Profile p = _mgr.Profiles[cbxProfile.SelectedIndex];

            // is it GpioX invocation
            ComboBox cbx = (ComboBox)sender;

            // extract X from GpioX ComboBox.Name
            string cbxname = cbx.Name;
            // For example "cbxGp5" gives x = 5 and bitmask 32; this depends on each combobox name
            // ending in its pin digit.
            int x = int.Parse(cbxname[cbxname.Length - 1].ToString());

            // 2^x
            int bitmask = 1 << x;

            int dirmask = p.GpioDirMask;
            int altmask = p.GpioAltMask;

            if (cbx.SelectedIndex == 2)
                altmask |= Device._altxmask[x]; // Setting ALTx is sufficient to make GpioX INPUT
            else
            {
                altmask &= ~Device._altxmask[x]; // Clear ALTx (not necessary, but I do it anyway)
                if (cbx.SelectedIndex == 0)
                    dirmask &= ~bitmask; // clear direction, Gpio is output
                else if (cbx.SelectedIndex == 1)
                    dirmask |= bitmask; // set direction, Gpio is input
            }

            // Select/deselect and enable/disable the GPIO def-checkbox based on selected index 
            defchk[x].Checked = cbx.SelectedIndex == 0 ? ((p.GpioDefMask & bitmask) != 0) : false;
            // The default checkbox is only editable while the pin is an output; input and
            // alternate choices force it unchecked.
            defchk[x].Enabled = cbx.SelectedIndex == 0;

            // Enable/disable led-blink groupbox based on whether either of Gpio6 or Gpio7 are set to ALTx
            if (x >= 6)
            {
                // Only pins 6 and 7 have an alternate entry that governs the LED group, which
                // stays enabled while either of them is set to it.
                grpBlink.Enabled = (cbxGp6.SelectedIndex == 2) || (cbxGp7.SelectedIndex == 2);
            }

            p.GpioDirMask = (byte)dirmask;
            p.GpioAltMask = (byte)altmask;
        }

        private void cbxProfile_SelectedIndexChanged(Object sender, EventArgs e)
        {
            LoadProfile((ProfileManager.Profile)cbxProfile.SelectedItem);
        }

        private void LoadProfile(ProfileManager.Profile profile)
        {
            if (profile == null)
            {
                // Clearing the items makes the next non-null call take the repopulate branch
                // below.
                cbxProfile.Items.Clear();
                txtProfileName.Text = "";
                return;
            }

            //// Initialize profile combobox
            if (cbxProfile.Items.Count == 0)
            {
                foreach (ProfileManager.Profile p in _mgr.Profiles)
                    cbxProfile.Items.Add(p);

                // Setting SelectedIndex fires cbxProfile_SelectedIndexChanged, which calls
                // LoadProfile again with the now non-empty list and fills the fields; returning
                // here avoids doing that work twice.
                cbxProfile.SelectedIndex = _mgr.Profiles.Current.Index;
                return;
            }

            txtProfileName.Text = profile.Name;

            int bitmask = 1;

            for (int i = 0; i < 8; i++)
            {
                // The alternate bit takes precedence over the direction bit when choosing the
                // combobox entry.
                if ((profile.GpioAltMask & Device._altxmask[i]) != 0)
                    dircbx[i].SelectedIndex = 2;
                else 
                    dircbx[i].SelectedIndex = (profile.GpioDirMask & bitmask) == 0 ? 0 : 1;

                // Set after the direction, so the stored default bit overrides what
                // cbxGpX_SelectedIndexChanged assigned while the combobox changed.
                defchk[i].Checked = (profile.GpioDefMask & bitmask) != 0;

                bitmask <<= 1;
            }

            cbxBaudrate.Text = profile.Baudrate.ToString();

            chkEnableHwFlow.Checked = (profile.GpioOptMask & 1) != 0;
            chkInvertLogic.Checked = (profile.GpioOptMask & 2) != 0;

            // The assignment inside the condition sets the Toggle option when bit 64 or 128 is
            // set, then branches on it.
            if ((rdoLedsToggle.Checked = ((profile.GpioOptMask & (128 + 64)) != 0)))
            {
                rdoLedsBlink.Checked = false;
                cbxBlinkDuration.Enabled = false;
                cbxBlinkDuration.SelectedIndex = 0;
            }
            else
            {
                rdoLedsBlink.Checked = true;
                // Bit 32 clear means the 100 ms entry, set means 200 ms.
                bool fast = (profile.GpioOptMask & 32) == 0;
                cbxBlinkDuration.SelectedIndex = fast ? 0 : 1;
            }

        }

        private bool ValidateProfile()
        {
            int v = 0;
            // Rejects non-numeric text as well as values outside 300 to 923076, since the baudrate
            // combobox accepts free text.
            if ((!int.TryParse(cbxBaudrate.Text, out v)) || (v < 300) || (v > 923076))
            {
                MessageBox.Show(this.ParentForm, "Baudrate should be an integer number between 300 and 923 076", this.ParentForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                cbxBaudrate.Focus();
                return false;
            }

            if  (txtProfileName.Text.Trim().Length == 0)
            {
                MessageBox.Show(this.ParentForm, "A profile name must be supplied", this.ParentForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtProfileName.Focus();
                return false;
            }

            return true;
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            if (!ValidateProfile())
                return;

            this.ApplySelectedProfile();
        }

        private void ApplySelectedProfile()
        {
            this.PushBusy();
            ProfileManager.Profile p = (ProfileManager.Profile)cbxProfile.SelectedItem;

            p.Name = txtProfileName.Text;

            // All four masks are rebuilt from scratch, so no bit from the previous profile state
            // survives.
            p.GpioDirMask = 0;
            p.GpioAltMask = 0;
            p.GpioDefMask = 0;
            p.GpioOptMask = 0;

            // gather direction combobox and default checkbox settings from UI widgets
            int bitmask = 1;

            for (int i = 0; i < 8; i++)
            {
                
                if (dircbx[i].SelectedIndex == 1)
                    p.GpioDirMask |= (byte)bitmask;
                else if (dircbx[i].SelectedIndex == 2)
                    p.GpioAltMask |= Device._altxmask[i];

                if (defchk[i].Checked)
                    p.GpioDefMask |= (byte)bitmask;

                bitmask <<= 1;
            }

            // Safe to parse without TryParse only because callers run ValidateProfile first.
            p.Baudrate = int.Parse(cbxBaudrate.Text);

            // LED options are written only when alternate bits 2 or 3 are set. For Toggle those
            // bits shift up by 4: an alternate mask of 12 gives 12 << 4 = 192, the 128 + 64 that
            // LoadProfile reads as Toggle. Otherwise bit 32 records the 200 ms blink.
            if ((p.GpioAltMask & ((1 << 2) | (1 << 3))) != 0)
            {
                if (rdoLedsToggle.Checked)
                    p.GpioOptMask |= (byte)((p.GpioAltMask & ((1 << 2) | (1 << 3))) << 4);
                else if (cbxBlinkDuration.SelectedIndex == 1)
                    p.GpioOptMask |= (1 << 5);
            }

            if (chkEnableHwFlow.Checked)
                p.GpioOptMask |= (1 << 0);

            if (chkInvertLogic.Checked)
                p.GpioOptMask |= (1 << 1);

            this.SuspendLayout();
            // Clearing the list before making the profile current lets the profile-applied event
            // reload it with fresh entries.
            this.LoadProfile(null);
            _mgr.Profiles.Current = p;
            this.ResumeLayout();
            this.PopBusy();

        }

        private void btnSaveProfiles_Click(object sender, EventArgs e)
        {

            if (!ValidateProfile())
                return;

            // The extra push keeps the control disabled across both steps: ApplySelectedProfile's
            // own pop restores the disabled state pushed here, and only the final pop re-enables
            // it.
            this.PushBusy();

            this.ApplySelectedProfile();

            // Update profile manager and write to HID buffer
            _mgr.StoreOnDevice();
            this.PopBusy();
        }

        private void btnRestoreDefaults_Click(object sender, EventArgs e)
        {
            // The second button, Cancel, is the default, so pressing Enter does not reset all
            // profiles.
            if (MessageBox.Show(this.ParentForm, "This will reset all profiles.\n\nProceed?", this.ParentForm.Text,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;

            this.LoadProfile(null);

            this.PushBusy();
            _mgr.RestoreDefaults();
            this.PopBusy();
        }

        // Lockout user to this UI
        private bool IsBusy
        {
            get
            {
                return !this.Enabled;
            }
        }

        private void PushBusy()
        {
            lock (_busy_stack)
            {
                // Records whether the control was already disabled, so the matching PopBusy leaves
                // it disabled in that case.
                _busy_stack.Push(this.IsBusy);
                this.Enabled = false;
                // Lets the disabled state repaint before the caller begins a possibly long device
                // operation.
                Application.DoEvents();
            }
        }

        private void PopBusy()
        {
            lock (_busy_stack)
            {
                // Restores the state saved by the matching push; Stack.Pop throws if no push is
                // outstanding.
                if ((this.Enabled = !_busy_stack.Pop()) == true)
                    Application.DoEvents();
            }
        }
    }
}
