/*
 * Runs the Dashboard form and the Device against the simulated board through the Bed helpers. The
 * tests cover first start on a blank board, connection status, the display and analyzer tabs,
 * profile editing, export and import, the LED and input tests, the beeper and the About box.
 * Bed.Boxes runs an action, answers each dialog it opens with the given replies in turn, and
 * returns the text or title of each. Bed.Field reads fields by name and Bed.Menu follows a menu
 * path to an item. Several tests dispose the shared Bed.Device, so the next use builds a fresh one
 * from what the board stores.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WeltaNor.Controls;
using Xunit;

namespace WeltaNor.Tests
{
    public class DashboardTests
    {
        [Fact]
        public void FirstStartOnBlankBoardWarnsThenFormatsEightProfiles()
        {
            // Disposing the shared device and erasing the board makes the constructor meet a board
            // with nothing stored on it.
            Bed.Device.Dispose();
            Bed.Board.Erase();
            Device d = null;
            // The construction runs inside the Boxes action so that the warning the constructor
            // shows can be answered with OK, and its text collected.
            var boxes = Bed.Boxes(() => d = new Device(), "OK");
            Assert.Equal(new[] { "Your device needs to be re-configured." }, boxes);
            // Formatting creates eight profiles numbered from 1, so index 7 is "Profile #8"; the
            // device's Name is the current profile's name, here the first.
            Assert.Equal(8, d.ProfileManager.Profiles.Count);
            Assert.Equal("Profile #8", d.ProfileManager.Profiles[7].Name);
            Assert.Equal("Profile #1", d.Name);
            // A newly constructed device becomes Device.Current.
            Assert.Same(d, Device.Current);
        }

        [Fact]
        public void StartShowsProfileAndSampleRateAndFollowsTheConnection()
        {
            // Selects the first profile so the title and status below show "Profile #1".
            Bed.Device.ProfileManager.Profiles.Current = Bed.Device.ProfileManager.Profiles[0];
            var form = new Dashboard();
            try
            {
                form.Show();
                var speed = Bed.Field<ToolStripStatusLabel>(form, "toolStripSpeed");
                // The sample-rate label is filled in after the form connects, so this wait gets
                // 10000 rather than the default.
                Bed.Until(() => speed.Text == "Samplerate: 500 Hz", 10000);
                Assert.Equal("WeltaNor Dashboard - Profile #1", form.Text);
                Assert.Equal("Connected - Profile #1", Bed.Status(form));

                // Unplugging must switch the status bar to "NOT Connected", and plugging back in
                // must bring back the profile name.
                Bed.Board.Unplug();
                Bed.Until(() => Bed.Status(form) == "NOT Connected");
                Bed.Settle();
                Bed.Board.Plug();
                Bed.Until(() => Bed.Status(form) == "Connected - Profile #1");
                Bed.Settle();

                // File > Exit disposes the form, not just hides it.
                Bed.Menu(form, "File", "Exit").PerformClick();
                Assert.True(form.IsDisposed);
            }
            finally
            {
                // Plugging in again in finally keeps the board connected for later tests, even
                // when an assertion fails while it is unplugged.
                Bed.Board.Plug();
                Bed.Settle();
                form.Close();
            }
        }

        [Fact]
        public void DisplayButtonTogglesAnOutputPinShownByButtonAndAnalyzer()
        {
            Bed.Dashboard(form =>
            {
                var tabs = Bed.Field<TabControl>(form, "tabControl1");
                // The analyzer on tab 2 sets its _soi field once it has been shown; the wait makes
                // sure that field exists before its mask is read below.
                tabs.SelectedIndex = 2;
                Bed.Until(() => Bed.Field<object>(form.Controls.Find("analyzer1", true)[0], "_soi") != null);
                tabs.SelectedIndex = 0;
                // Clearing direction bits 0 and 7 (0x7e) makes Gpio0 an output, whose button shows
                // "O", while Gpio1 stays an input and shows "I"; under this configuration Gpio7 is
                // labelled "Tx".
                Device.Current.Configure(0x7e, 0x04);
                var display = Bed.Field<DisplayControl>(form, "UART_DisplayControl");
                var led0 = Bed.Field<Button>(display, "bLed0");
                Bed.Until(() => led0.Text == "O");
                Assert.Equal("Tx", Bed.Field<Button>(display, "bLed7").Text);
                Assert.Equal("I", Bed.Field<Button>(display, "bLed1").Text);

                // The click drives Gpio0 high on the board at once, but the button colour and the
                // analyzer mask change later, so those are waited on.
                led0.PerformClick();
                Assert.Equal(1, Bed.Board.Levels & 1);
                Bed.Until(() => led0.BackColor == Color.Red);
                var analyzer = Bed.Field<Analyzer>(form, "analyzer1");
                Bed.Until(() => (Bed.Field<byte>(Bed.Field<object>(analyzer, "_soi"), "mask") & 1) == 1);

                led0.PerformClick();
                Assert.Equal(0, Bed.Board.Levels & 1);
                Bed.Until(() => led0.BackColor == Color.PeachPuff);

                // The marker 20 pixels left of the newest column shows the sample of 10 ticks back,
                // and the readout keeps it while the trace moves on.
                tabs.SelectedIndex = 2;
                Bed.Until(() => analyzer.Visible && Bed.Field<ulong>(analyzer, "_ticks") > 20);
                // pnlDisplay_MouseMove is private, so it is invoked through reflection with a move
                // to x 588, y 100.
                typeof(Analyzer).GetMethod("pnlDisplay_MouseMove", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(analyzer, new object[] { null, new MouseEventArgs(MouseButtons.None, 0, 588, 100, 0) });
                var soi = Bed.Field<object>(analyzer, "_soi");
                // The picked sample must be at least 150 ms old, which shows that the marker chose
                // a past sample rather than the newest one.
                Assert.True(Bed.Field<DateTime>(soi, "time") < DateTime.Now.AddMilliseconds(-150));
                var ticks = Bed.Field<ulong>(analyzer, "_ticks");
                Bed.Until(() => Bed.Field<ulong>(analyzer, "_ticks") > ticks + 5);
                // After at least five more ticks the very same sample object is still held.
                Assert.Same(soi, Bed.Field<object>(analyzer, "_soi"));
            });
        }

        [Fact]
        public void ProfilesTabAppliesSavesRestoresAndRefusesBadInput()
        {
            Bed.Dashboard(form =>
            {
                Bed.Field<TabControl>(form, "tabControl1").SelectedIndex = 1;
                var config = Bed.Field<ConfigControl>(form, "UART_ConfigControl");
                // Tab 1 holds the profile editor; waiting for its eight entries makes sure the
                // combo is filled before an item is picked.
                Bed.Until(() => Bed.Field<ComboBox>(config, "cbxProfile").Items.Count == 8);
                var name = Bed.Field<TextBox>(config, "txtProfileName");
                var baud = Bed.Field<ComboBox>(config, "cbxBaudrate");
                Bed.Field<ComboBox>(config, "cbxProfile").SelectedIndex = 2;
                name.Text = "Bench";
                // cbxGp1 to cbxGp6 take item 1, cbxGp0 takes item 0 with its default level
                // checked, and cbxGp7 takes item 2; the saved directions come out as 0x7e, so item
                // 1 leaves a pin as an input while Gpio0 and Gpio7 become outputs.
                for (int i = 1; i < 7; i++) Bed.Field<ComboBox>(config, "cbxGp" + i).SelectedIndex = 1;
                Bed.Field<ComboBox>(config, "cbxGp0").SelectedIndex = 0;
                Bed.Field<CheckBox>(config, "gpdef0").Checked = true;
                Bed.Field<ComboBox>(config, "cbxGp7").SelectedIndex = 2;
                Bed.Field<RadioButton>(config, "rdoLedsToggle").Checked = true;
                Bed.Field<CheckBox>(config, "chkEnableHwFlow").Checked = true;
                Bed.Field<CheckBox>(config, "chkInvertLogic").Checked = true;
                baud.Text = "115200";
                Bed.Field<Button>(config, "btnSaveProfiles").PerformClick();

                Assert.Equal("Bench", Device.Current.Name);
                Assert.Equal(0x7e, Bed.Board.Directions);
                // 0x43 is hardware flow 0x01 plus inverted logic 0x02 (the same bits the
                // properties test sets) plus 0x40 from the toggle LED mode.
                Assert.Equal(0x43, Bed.Board.Options);
                // The checked default for Gpio0 shows as a high level on bit 0.
                Assert.Equal(1, Bed.Board.Levels & 1);
                Bed.Until(() => form.Text == "WeltaNor Dashboard - Bench");

                name.Text = " ";
                // A name made only of whitespace is refused with a message box.
                Assert.Equal(new[] { "A profile name must be supplied" }, Bed.Boxes(() => Bed.Field<Button>(config, "btnAddApply").PerformClick(), "OK"));
                name.Text = "Bench";
                baud.Text = "923077";
                // 923077 is one above the top of the allowed range, so it is refused.
                Assert.Equal(new[] { "Baudrate should be an integer number between 300 and 923 076" }, Bed.Boxes(() => Bed.Field<Button>(config, "btnAddApply").PerformClick(), "OK"));
                baud.SelectedIndex = 6;
                // Item 6 of the baud list is applied as 57692.
                Bed.Field<Button>(config, "btnAddApply").PerformClick();
                Assert.Equal(57692, Device.Current.Baudrate);
            });

            // A new Device reads the saved profiles from the EEPROM, not from the registry cache.
            var id = Bed.Device.DeviceId;
            Bed.Device.Dispose();
            Util.WinReg.Current[id] = new byte[16];
            var d = Bed.Device;
            Assert.Equal("Bench", d.Name);
            // The reloaded rate is 115384, the value saved from the request for 115200, not the
            // 57692 applied later without saving.
            Assert.Equal(115384, d.Baudrate);
            // The Tx LED reads its toggle bit back as toggling both LEDs.
            Assert.Equal(0xc3, d.ProfileManager.Profiles.Current.GpioOptMask);

            Bed.Dashboard(form =>
            {
                Bed.Field<TabControl>(form, "tabControl1").SelectedIndex = 1;
                var config = Bed.Field<ConfigControl>(form, "UART_ConfigControl");
                Bed.Until(() => Bed.Field<ComboBox>(config, "cbxProfile").Items.Count == 8);
                // Restoring defaults asks for confirmation; after OK the first profile is current
                // again and all pins are inputs (0xff).
                Assert.Equal(new[] { "This will reset all profiles.\n\nProceed?" }, Bed.Boxes(() => Bed.Field<Button>(config, "btnRestoreDefaults").PerformClick(), "OK"));
                Assert.Equal("Profile #1", Device.Current.Name);
                Assert.Equal(0xff, Bed.Board.Directions);
                // The name box is refreshed after the restore, so the test waits for it.
                Bed.Until(() => Bed.Field<TextBox>(config, "txtProfileName").Text == "Profile #1");
            });
            // The Profiles tab stays subscribed to its device after its form closes.
            Device.Current.Dispose();
        }

        [Fact]
        public void ExportAndImportProfilesThroughTheirDialogs()
        {
            // The path from Bed.NewFile is the reply given to both the save dialog and the open
            // dialog.
            var file = Bed.NewFile("all.ppp");
            Bed.Dashboard(form =>
            {
                var profiles = Device.Current.ProfileManager.Profiles;
                profiles[4].Name = "Exported";
                // Exporting opens a file dialog titled with the window title plus " - Export", and
                // the file written is 224 bytes long.
                Assert.Equal(new[] { "WeltaNor Dashboard - Profile #1 - Export" }, Bed.Boxes(() => Bed.Menu(form, "File", "Export profiles...").PerformClick(), file));
                Assert.Equal(224, new FileInfo(file).Length);

                profiles[4].Name = "Changed";
                // Importing the same file and answering Yes to the replace prompt sets the fifth
                // profile back from "Changed" to "Exported", which shows the import overwrote it.
                var boxes = Bed.Boxes(() => Bed.Menu(form, "File", "Import profiles...").PerformClick(), file, "Yes");
                Assert.Equal(new[] { "WeltaNor Dashboard - Profile #1 - Import", "This will replace existing profiles on the device.\n\nProceed with import?" }, boxes);
                Assert.Equal("Exported", Device.Current.ProfileManager.Profiles[4].Name);
            });
        }

        [Fact]
        public void LedTestsDriveThePinsThenRestoreTheProfile()
        {
            Bed.Dashboard(form =>
            {
                var dir = Bed.Board.Directions;
                var seen = new HashSet<byte>();
                Action<byte> observer = levels => { lock (seen) seen.Add(levels); };
                Bed.Board.OnOutputsChanged += observer;
                // All ON makes every pin an output (directions 0) and drives them all high at
                // once; once the status reads "Test completed", the earlier directions are back.
                Bed.Menu(form, "Tools", "Test", "Test LEDs", "All ON").PerformClick();
                Assert.Equal(0, Bed.Board.Directions);
                Assert.Equal(0xff, Bed.Board.Levels);
                Bed.Until(() => Bed.Status(form) == "Test completed", 8000);
                Assert.Equal(dir, Bed.Board.Directions);

                Bed.Menu(form, "Tools", "Test", "Test LEDs", "Cycle").PerformClick();
                // Cycle is given up to 40000 to finish.
                Bed.Until(() => Bed.Status(form) == "Done cycling LEDs", 40000);
                Assert.Equal(dir, Bed.Board.Directions);
                Bed.Board.OnOutputsChanged -= observer;
                // This Assert.Subset passes when the listed set is contained in seen, so each
                // single-pin level from 1 to 128 and the alternating 0x55 (85) and 0xaa (170) must
                // all have been driven; other levels are allowed too.
                lock (seen) Assert.Subset(seen, new HashSet<byte> { 1, 2, 4, 8, 16, 32, 64, 128, 85, 170 });
            });
        }

        [Fact]
        public void InputsBeeperAndAbout()
        {
            Bed.Dashboard(form =>
            {
                // Configure(0) makes every pin an output before the input test.
                Device.Current.Configure(0);
                var boxes = Bed.Boxes(() =>
                {
                    Bed.Menu(form, "Tools", "Test", "Inputs").PerformClick();
                }, "OK");
                // The input test shows this prompt, and after OK the directions are back at 0.
                Assert.Equal(new[] { "Probe GPIOs 0 - 7 with a wire connected to Vcc.\n\nClick Ok when done..." }, boxes);
                Assert.Equal(0, Bed.Board.Directions);

                // Enable Beeper is a check item tied to Device.BeepEnabled, so each click flips
                // both.
                var beeper = Bed.Menu(form, "Tools", "Audio", "Enable Beeper");
                beeper.PerformClick();
                Assert.True(beeper.Checked && Device.Current.BeepEnabled);
                beeper.PerformClick();
                Assert.False(Device.Current.BeepEnabled);

                Form about = null;
                // The callback is queued with BeginInvoke before the click, so it runs on the UI
                // thread while the About form is open; it finds that form, checks that its first
                // control mentions WeltaNor, and presses its accept button.
                Bed.Menu(form, "Help", "About").Owner.BeginInvoke((MethodInvoker)(() =>
                {
                    about = Application.OpenForms.OfType<Configs.AboutForm>().Single();
                    Assert.Contains("WeltaNor", about.Controls[0].Text);
                    ((Button)about.AcceptButton).PerformClick();
                }));
                Bed.Menu(form, "Help", "About").PerformClick();
                // Once the click returns, the About form has been disposed.
                Assert.True(about.IsDisposed);
            });
        }
    }
}
