/*
 * Main window for a connected device: it shows connection state and sample rate, and runs hands-on
 * hardware checks of the LEDs, a UART loopback and the inputs. The constructor takes the shared
 * Device.Current, OnLoad subscribes to its events and starts the sample-rate timer, and closing
 * undoes both. Each check puts its work between PushBusy/PopBusy and
 * Profiles.PushCurrent/PopCurrent. Checks run on the UI thread, on the thread pool or from a
 * threading timer, so every UI update goes through methods that re-enter themselves via Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Management;
using System.Threading;
using System.Windows.Forms;

using WeltaNor;
using WeltaNor.Configs;

namespace WeltaNor.Controls
{
    public partial class Dashboard : Form
    {
        private Device _ppu;

        public Dashboard()
        {
            InitializeComponent();
            // Created before the DesignMode check, so the busy methods always have a stack even
            // when the designer hosts the form.
            _busy_stack = new Stack<bool>();
            if (DesignMode)
                return;

            _ppu = Device.Current;
        }

        /// <summary>
        /// Fires every 400 ms while attached. Deviations of 10% or less show the configured rate
        /// instead of the measured one. With SampleRate 1000 and an average of 1150, dif is 15 and
        /// the label reads "Samplerate: 1150 Hz (+15.0%)". With an average of 1050, dif is 5 and
        /// the label reads "Samplerate: 1000 Hz".
        /// </summary>
        private void timerShowSampleFreq_Tick(object sender, EventArgs e)
        {
            double ssd = _ppu.SampleRate;

            string text = " -- n/a --";
            // A non-positive configured rate shows " -- n/a --" and also avoids dividing by zero
            // below.
            if (ssd > 0) 
            {
                double sar = _ppu.AverageSampleRate;
                double dif = sar - ssd;

                string dif_perc = "";
                dif = 100 * dif / ssd;
                if (Math.Abs(dif) > 10)
                {
                    dif_perc = string.Format(" ({0}{1:0.0}%)", dif > 0 ? "+" : "", dif);
                }
                else
                {
                    sar = ssd;
                }

                text = string.Format("Samplerate: {0:0} Hz{1}", sar, dif_perc);
            }

            toolStripSpeed.Text = text;
            
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (DesignMode)
                return;

            enableBeeperToolStripMenuItem.Checked = _ppu.BeepEnabled;

            // Shows the initial title and status before any connection or profile events arrive.
            LoadProfile(_ppu.ProfileManager.Profiles.Current);

            Attach(true);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // If another handler cancelled the close, the form stays subscribed and the timer
            // keeps running.
            if (e.Cancel)
                return;

            Attach(false);
        }

        /// <summary>
        /// Subscribes or unsubscribes the same two handlers symmetrically. Detaching on close stops
        /// the shared device from calling into a closed form.
        /// </summary>
        private void Attach(bool attach)
        {
            if (attach)
            {
                _ppu.OnConnectionChanged += OnConnectionChanged;
                _ppu.ProfileManager.Profiles.OnProfileApplied += OnProfileApplied;
                timerShowSampleFreq.Start();
            }
            else
            {
                _ppu.OnConnectionChanged -= OnConnectionChanged;
                _ppu.ProfileManager.Profiles.OnProfileApplied -= OnProfileApplied;
                timerShowSampleFreq.Stop();
            }
        }

        private void OnProfileApplied(object sender, ProfileManager.ProfileCollection.ProfileAppliedEventArgs e)
        {
            LoadProfile(e.profile);
        }

        /// <summary>
        /// Each entry records whether the form was already busy when PushBusy ran, so nested busy
        /// sections only re-enable the UI at the outermost PopBusy.
        /// </summary>
        private Stack<bool> _busy_stack;

        /// <summary>
        /// Only the outermost call disables the menus and marks every ControlBase as busy. For
        /// example, Push (not busy, push false, disable), Push (push true), Pop (true, nothing),
        /// Pop (false, re-enable). Every call must be matched by one PopBusy, since popping an
        /// empty Stack throws InvalidOperationException.
        /// </summary>
        private void PushBusy()
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate
                {
                    PushBusy();
                });
                return;
            }

            lock (_busy_stack)
            {
                bool busy = IsBusy;
                _busy_stack.Push(busy);
                if (!busy)
                {
                    // disable menu stuff
                    fileToolStripMenuItem1.Enabled = false;
                    testToolStripMenuItem.Enabled = false;

                    lock (ControlBase.ControlBaseList)
                        foreach (ControlBase cb in ControlBase.ControlBaseList)
                            cb.SetBusy(true);
                }
            }
        }

        private void PopBusy()
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate
                {
                    PopBusy();
                });
                return;
            }

            lock (_busy_stack)
            {
                if (_busy_stack.Pop() == false && IsBusy)
                {
                    // enable menu stuff
                    fileToolStripMenuItem1.Enabled = true;
                    testToolStripMenuItem.Enabled = true;

                    lock (ControlBase.ControlBaseList)
                        foreach (ControlBase cb in ControlBase.ControlBaseList)
                            cb.SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Busy state is read back from the File menu's Enabled flag rather than stored separately.
        /// The two must therefore only be changed together in PushBusy/PopBusy.
        /// </summary>
        private bool IsBusy
        {
            get { return ! fileToolStripMenuItem1.Enabled; }
        }

        /// <summary>
        /// A null profile means disconnected. OnConnectionChanged passes null for that case, and
        /// the title and status fall back to the unconnected text.
        /// </summary>
        private void LoadProfile(ProfileManager.Profile profile)
        {

            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate
                {
                    LoadProfile(profile);
                });
                return;
            }

            if (profile != null)
            {
                Text = string.Format("WeltaNor Dashboard - {0}", _ppu.Name);
                SetStatusText(string.Format("Connected - {0}", this._ppu.Name));
            }
            else
            {
                Text = "WeltaNor Dashboard";
                SetStatusText("NOT Connected");
            }
        }

        private void OnConnectionChanged(object sender, PPHID.ConnectionChangedEventArgs e)
        {
            LoadProfile(e.IsConnected ? _ppu.ProfileManager.Profiles.Current : null);
        }

        private void exitToolStripMenuItem_Click_1(object sender, EventArgs e)
        {
            Close();
        }

        private void allOnToolStripMenuItem_Click(object sender, EventArgs e)
        {
            allLEDs(true);
        }

        private void allOffToolStripMenuItem_Click(object sender, EventArgs e)
        {
            allLEDs(false);
        }

        /// <summary>
        /// Reset all LEDs
        /// </summary>
        private void allLEDs(bool onoff)
        {
            // Runs on the UI thread. The matching PopBusy happens 5 seconds later on a timer
            // thread and reaches the UI through Invoke.
            PushBusy();

            _ppu.ProfileManager.Profiles.PushCurrent();

            // The GPIO state read before reconfiguring is what the timer callback hands back to
            // AlterGPIO once the 5 seconds are up.
            byte mask = _ppu.ReadGPIO();
            _ppu.Configure(0, 0, (byte)(onoff ? 255 : 0));

            SetStatusText(string.Format("All LEDs should now be {0} for 5 seconds...", (onoff ? "fully lit" : "switched OFF")));

            System.Threading.Timer tm = null;
            tm = new System.Threading.Timer(delegate(object foo)
            {
                // The timer is disposed on its first tick, so the 1000 ms period never runs the
                // restore a second time. tm is already assigned by then, because the first tick
                // comes after 5000 ms.
                tm.Dispose();
                _ppu.AlterGPIO(mask, (byte)~mask);
                _ppu.ProfileManager.Profiles.PopCurrent();
                SetStatusText("Test completed");
                PopBusy();
            }, mask, 5000, 1000);
        }

        private void OnLEDTest_Cycle(object sender, EventArgs e)
        {
            // Queued to the thread pool because the sequence sleeps for several seconds and would
            // otherwise freeze the window.
            ThreadPool.QueueUserWorkItem(LEDTest_Cycle);
        }

        /// <summary>
        /// Wildstyle for LEDs
        /// 
        /// </summary>
        private void LEDTest_Cycle(object foo)
        {
            PushBusy();
            _ppu.ProfileManager.Profiles.PushCurrent();

            _ppu.Configure(0, 0);

            SetStatusText("Cycling LEDs...");

            // ping-pong
            for (int i = 0; i < 10; i++)
            {
                bool left_to_right = (i & 1) == 0;
                
                int led = left_to_right ? 1 : 128;
                
                for (int j = 0; j < 8; j++)
                {
                    _ppu.SetGPIO((byte)led);
                    Thread.Sleep(50);
                    if (left_to_right)
                        led <<= 1;
                    else
                        led >>= 1;
                }
                // Each phase maps its loop counter onto part of the progress bar. Here i = 9 gives
                // 100 * 9 / 39 = 23. The double blink adds 25 (up to 48), sizing up adds 50 (up to
                // 60), PWM adds 60 (up to 85) and the pattern adds 85 (up to 100).
                SetStatusText(null, 100 * i / 39);
            }

            _ppu.SetGPIO(0);

            // double blink
            for (int i = 0; i < 10; i++)
            {
                _ppu.SetGPIO(85);
                Thread.Sleep(200);

                _ppu.SetGPIO(170);
                Thread.Sleep(200);

                SetStatusText(null, 25 + 100 * i / 39);
            }

            _ppu.SetGPIO(0);

            // right to left, sizing up
            {
                int led = 1;
                for (int j = 0; j < 8; j++)
                {
                    _ppu.SetGPIO((byte)led);
                    Thread.Sleep(200);
                    // Shifting left and adding one grows the lit run by one LED per step: 1, 3, 7
                    // and so on up to 255.
                    led = (led << 1) + 1;

                    SetStatusText(null, 50 + 10 * j / 7);
                }
            }

            _ppu.SetGPIO(0);

            // PWM
            for (int i = 0; i < 256; i++)
            {
                // Steps through all 256 byte values, 10 ms apart.
                _ppu.SetGPIO((byte)i);
                Thread.Sleep(10);
                SetStatusText(null, 60 + 25 * i / 255);
            }

            byte[] pattern = new byte[] {
                0x01, 0x03, 0x07, 0x0f, 0x1f, 0x3f, 0x7f, 0xff, 0x7f, 0x3f, 0x1f, 0x0f, 0x07, 0x03, 0x01, 0x00
            };

            // Walks the 16-entry table ten times; i & 15 is i modulo 16.
            for (int i = 0; i < 10 * pattern.Length; i++)
            {
                _ppu.SetGPIO(pattern[i & 15]);
                // The delay follows |sin(pi * i / 15)|. It is 20 ms at i = 0 and about 120 ms near
                // the midpoint of each 15-step half cycle.
                int sleep = 20 + (int)(100 * Math.Abs(Math.Sin(Math.PI * i / 15)));
                Thread.Sleep(sleep);

                SetStatusText(null, 85 + 15 * i / (10 * pattern.Length - 1));
            }

            _ppu.SetGPIO(0);
            Thread.Sleep(50);
            _ppu.SetGPIO(255);
            Thread.Sleep(50);
            _ppu.SetGPIO(0);
            Thread.Sleep(50);
            _ppu.SetGPIO(255);
            Thread.Sleep(50);
            _ppu.SetGPIO(0);

            _ppu.ProfileManager.Profiles.PopCurrent();
            SetStatusText("Done cycling LEDs");
            PopBusy();
        }

        /// <summary>
        /// Runs the test on the thread pool only when the device exposes a serial port. Otherwise
        /// it reports the problem and never marks the form busy.
        /// </summary>
        private void testUARTToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_ppu.SerialPort != null)
            {
                ThreadPool.QueueUserWorkItem(TestUART);
            }
            else
            {
                MessageBox.Show(this, 
                        "Failed to retrieve serial port, please disconnect and check your hardware.", 
                        Text, 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void TestUART(object na)
        {
            PushBusy();

            _ppu.ProfileManager.Profiles.PushCurrent();

            // The test assumes the port is looped back, so whatever TestUART(int) writes must come
            // back unchanged.
            _ppu.RxLed.Enabled = true;
            _ppu.TxLed.Enabled = true;
            _ppu.HwFlowControl.Enabled = false;
            // we're alone, less sample frequency worries

            int[] baud_rates = new int[] {
                    9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600
                };

            // Baud rates are tried in ascending order. The loop stops at the first failed or
            // throwing rate, so the last status message names the highest rate reached.
            for (int baud_rate_index = 0; 
                 baud_rate_index < baud_rates.Length; 
                 baud_rate_index++)
            {
                try
                {
                    // test and break out the loop in case of error
                    if (! TestUART(baud_rates[baud_rate_index]))
                        break;
                }
                catch (TimeoutException e)
                {
                    SetStatusText(string.Format("Timeout occurred", e.Message));
                    break;
                }
                catch (Exception e)
                {
                    SetStatusText(string.Format("An error occurred: {0}", e.Message));
                    break;
                }
                finally { 
                    // A normal pass closes the port inside TestUART(int), so this branch only runs
                    // when an exception left it open; it then plays the failure tones. A break
                    // inside try still runs this block.
                    if (_ppu.SerialPort.IsOpen)
                    {
                        _ppu.SerialPort.Close();
                        Console.Beep(600, 150);
                        Thread.Sleep(100);
                        Console.Beep(400, 300);
                        // let the user hear the result
                        Thread.Sleep(1000);
                    }
                }
            }


            _ppu.ProfileManager.Profiles.PopCurrent();

            PopBusy();
        }

        /// <summary>
        /// Sends random 2048-byte blocks and compares CRC values computed over what was sent and
        /// what came back. Returns false on the first mismatch. Buffers and timeouts are set before
        /// Open.
        /// </summary>
        private bool TestUART(int baudrate)
        {
            SerialPort serial_port = _ppu.SerialPort;

            serial_port.BaudRate = baudrate;

            bool failure = false;
            Debug.AutoFlush = true;

            byte[] stim = new byte[2048];
            byte[] resp = new byte[2048];

            Random r = new Random((int)DateTime.Now.Ticks);
            serial_port.WriteBufferSize = stim.Length;
            serial_port.ReadBufferSize = resp.Length;
            serial_port.ReadTimeout = 10000;
            serial_port.WriteTimeout = 10000;

            serial_port.Open();

            Util.CRC rcrc = new Util.CRC(0);
            Util.CRC scrc = new Util.CRC(0);

            SetStatusText(string.Format("Testing @ {0:### ###} baud...", baudrate));
            // The block count scales with speed: 9600 baud gives 4 blocks and 921600 gives 384.
            int n = 4 * baudrate / 9600;

            for (int j = 0; j < n && !failure; j++)
            {
                r.NextBytes(stim);
                serial_port.Write(stim, 0, 2048);
                uint scrcval = scrc.Consume(stim);

                int timeout_count_100ms = 0;
                // Polls until a whole block has arrived. It throws after 10000 polls, each
                // sleeping at least 1 ms, so at least about 10 seconds, and the caller reports the
                // timeout.
                while (serial_port.BytesToRead < 2048)
                {
                    Thread.Sleep(1);
                    // give the TC429 some slack

                    if (timeout_count_100ms == 10000)
                    {
                        throw new TimeoutException("Timeout while waiting for input buffer to fill");
                    }
                    timeout_count_100ms++;
                }
                serial_port.Read(resp, 0, 2048);

                uint rcrcval = rcrc.Consume(resp);

                failure = scrcval != rcrcval;

                // With n = 4, j runs 0..3 and progress reaches 100 * 3 / 3 = 100.
                SetStatusText(null, (100 * j) / (n - 1));
            }

            serial_port.Close();

            if (failure)
            {
                SetStatusText(string.Format("Failed @ {0:### ###} baud", baudrate));
                Console.Beep(600, 150);
                Thread.Sleep(100);
                Console.Beep(400, 300);
            }
            else
            {
                SetStatusText(string.Format("Test succeeded @ {0:### ###} baud", baudrate));
                Console.Beep(1200, 150);
                Console.Beep(1500, 300);
            }
            // The pause lets the tones finish before the next baud rate starts.
            Thread.Sleep(1000);
            // allow the user to hear the results
            return ! failure;
        }


        /// <summary>
        /// A null text keeps the current label. Progress defaults to 0, which resets the bar, and
        /// callers keep it within the bar's default 0..100 range.
        /// </summary>
        private void SetStatusText(string text, int progress=0)
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate
                {
                    SetStatusText(text, progress);
                });
                return;
            }

            if (text != null)
                toolStripStatusLabel1.Text = text;
            toolStripProgressBar1.Value = progress;
           
        }

        private void aboutProdTestToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Forms shown with ShowDialog are not disposed on close, hence the explicit Dispose.
            AboutForm f = new AboutForm();
            f.ShowDialog(this);
            f.Dispose();
        }

        /// <summary>
        /// Runs on the UI thread. The modal message box holds the changed device configuration
        /// until the user confirms, and then the profile and busy state are restored.
        /// </summary>
        private void inputsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PushBusy();

            _ppu.ProfileManager.Profiles.PushCurrent();

            _ppu.Configure(255);

            MessageBox.Show(this, "Probe GPIOs 0 - 7 with a wire connected to Vcc.\n\n" +
                            "Click Ok when done...", 
                            Text, 
                            MessageBoxButtons.OK, 
                            MessageBoxIcon.Asterisk);

            SetStatusText(string.Format("Done probing inputs"));

            _ppu.ProfileManager.Profiles.PopCurrent();
            
            PopBusy();
        }

        /// <summary>
        /// Export and import run synchronously on the UI thread, so the busy marks only cover the
        /// duration of the call.
        /// </summary>
        private void exportProfilesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PushBusy();

            _ppu.ProfileManager.Export(this);

            PopBusy();
        }

        private void importProfilesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PushBusy();

            _ppu.ProfileManager.Import(this);

            PopBusy();
        }

        private void enableBeeperToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // One assignment flips the menu check, writes the new value to the device, and copies
            // it back into Checked.
            enableBeeperToolStripMenuItem.Checked = _ppu.BeepEnabled = !enableBeeperToolStripMenuItem.Checked;
        }


    }
}
