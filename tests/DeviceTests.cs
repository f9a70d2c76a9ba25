/*
 * Exercises Device, the port and bus classes, the properties and DerivedTimer directly against the
 * simulated board. In Board.Directions a 1 marks an input and a 0 an output, and Board.Drive sets
 * the levels on input pins. Device.ReadGPIO returns those inputs merged with the outputs the
 * device drives. Change events arrive asynchronously, so handlers lock their lists and the tests
 * poll with Bed.Until. Most tests reuse the shared Bed.Device and reconfigure it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace WeltaNor.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void NewDeviceConnectsAndReconnectsByItselfAfterDisconnect()
        {
            Bed.Device.Dispose();
            // Disposing Bed.Device first lets this new device claim the board and become
            // Device.Current.
            var d = new Device(250, true);
            Assert.Same(d, Device.Current);
            Assert.True(d.IsConnected);
            // DeviceId is the hex form of the ASCII bytes of the board's path.
            Assert.Equal(Util.ToHex(Encoding.ASCII.GetBytes(Bed.Board.Path), false), d.DeviceId);
            Assert.Equal("Profile #1", d.Name);

            var events = new List<bool>();
            d.OnConnectionChanged += (s, e) => { lock (events) events.Add(e.IsConnected); };
            // After Disconnect the device reconnects by itself, so the handler sees false and then
            // true; Connect returns false because the device is already connected.
            d.Disconnect();
            Assert.False(d.IsConnected);
            Bed.Until(() => d.IsConnected);
            Assert.False(d.Connect());
            Assert.Equal(new[] { false, true }, events);

            d.Dispose();
            // After Dispose the device stays disconnected.
            Assert.False(d.IsConnected);
        }

        [Fact]
        public void ConfigureSetsTheBoardAndPinsAreSetAlteredAndRead()
        {
            var d = Bed.Device;
            // Directions 0x0f make Gpio0 to Gpio3 inputs and Gpio4 to Gpio7 outputs, and 0x30 sets
            // the outputs Gpio4 and Gpio5 high; after this call the device reports 38461 baud.
            d.Configure(0x0f, 0, 0x30);
            Assert.Equal(0x0f, Bed.Board.Directions);
            Assert.Equal(38461, d.Baudrate);
            Bed.Board.Drive(0x05);
            // ReadGPIO merges the board-driven inputs 0x05 with the outputs 0x30 into 0x35.
            Assert.Equal(0x35, d.ReadGPIO());
            // SetGPIO replaces the outputs with 0xa0, giving 0xa0 | 0x05 = 0xa5.
            d.SetGPIO(0xa0);
            Assert.Equal(0xa5, d.ReadGPIO());
            // AlterGPIO sets the bits of its first argument and clears those of its second: 0xa0 |
            // 0x50 = 0xf0, clearing 0x20 leaves 0xd0, and adding the inputs gives 0xd5.
            d.AlterGPIO(0x50, 0x20);
            Assert.Equal(0xd5, d.ReadGPIO());

            // The third argument sets the output levels (0x01 on bit 0), the fourth becomes
            // Options (0x02), and the request for 115200 reads back as 115384.
            d.Configure(0xf0, 0x40, 0x01, 0x02, 115200);
            Assert.Equal(new byte[] { 0xf0, 0x02, 0x01 }, new[] { Bed.Board.Directions, Bed.Board.Options, (byte)(Bed.Board.Levels & 0x0f) });
            Assert.Equal(115384, d.Baudrate);
            // 9600 reads back exactly.
            d.Baudrate = 9600;
            Assert.Equal(9600, d.Baudrate);
            // Configuring with directions alone leaves Options at 0.
            d.Configure(0xff);
            Assert.Equal(0, Bed.Board.Options);
        }

        [Fact]
        public void GpioChangesRaiseEventsForPinsInTheIsrMaskOnly()
        {
            var d = Bed.Device;
            d.Configure(0xff);
            Bed.Drive(0);
            var seen = new List<Device.GpioChangedEventArgs>();
            Device.GpioChanged handler = (s, e) => { lock (seen) seen.Add(e); };
            d.OnGpioChanged += handler;
            // PushISRMask(0x01) limits change events to Gpio0, so a change on bit 1 alone raises
            // nothing within 50 ms.
            d.PushISRMask(0x01);
            Bed.Board.Drive(0x02);
            Thread.Sleep(50);
            Assert.Empty(seen);
            Bed.Board.Drive(0x03);
            Bed.Until(() => seen.Count > 0);
            // Going from 0x02 to 0x03, GpioMask is the new level 0x03, GpioDiffMask is the changed
            // bit 0x01, and GpioEventMask is the changed bits inside the ISR mask, also 0x01.
            Assert.Equal(new byte[] { 0x03, 0x01, 0x01 }, new[] { seen[0].GpioMask, seen[0].GpioDiffMask, seen[0].GpioEventMask });
            Assert.True(seen[0].Gpio1);
            // Popping restores the base mask 0xff, and a further pop throws PPException because
            // nothing is left to pop.
            d.PopISRMask();
            Assert.Equal(0xff, d.GpioChangedEventMask);
            Assert.Throws<PPException>(() => d.PopISRMask());

            d.BeepEnabled = true;
            // Dropping to 0x00 changes bit 0 again and raises a second event while the beeper is
            // on.
            Bed.Board.Drive(0x00);
            Bed.Until(() => seen.Count > 1);
            d.BeepEnabled = false;
            d.OnGpioChanged -= handler;

            // SampleRate reads back the set value at once, while AverageSampleRate is measured, so
            // the test waits until it is within 10% of the target.
            d.SampleRate = 100;
            Assert.Equal(100, d.SampleRate);
            Bed.Until(() => Math.Abs(d.AverageSampleRate - 100) < 10, 3000);
            d.SampleRate = 500;
            Bed.Until(() => Math.Abs(d.AverageSampleRate - 500) < 50, 3000);
        }

        [Fact]
        public void AsyncEventsRunOnTheThreadPool()
        {
            Bed.Device.Dispose();
            using (var d = new Device(500, true))
            {
                Bed.Drive(0);
                // pooled stays null until the handler runs, then records whether it ran on a
                // thread-pool thread.
                bool? pooled = null;
                d.OnGpioChanged += (s, e) => pooled = Thread.CurrentThread.IsThreadPoolThread;
                Thread.Sleep(20);
                Bed.Board.Drive(0x80);
                Bed.Until(() => pooled != null);
                Assert.True(pooled);
            }
        }

        [Fact]
        public void PortsWriteReadAndRaiseTheirTriggersAndRefuseAPinInUse()
        {
            Bed.Device.Configure(0xff);
            Bed.Drive(0);
            var events = new List<string>();
            // The three input ports claim Gpio2, Gpio3 and Gpio4; up keeps the default name Gpio2,
            // as the events show. o makes Gpio5 an output that starts high, so the levels read
            // 0x20.
            using (var up = new InputPort(Device.Pin.Gpio2, Port.Trigger.ToggleUp))
            using (var down = new InputPort(Device.Pin.Gpio3, Port.Trigger.ToggleDown, "down"))
            using (var both = new InputPort(Device.Pin.Gpio4, name: "both"))
            using (var o = new OutputPort(Device.Pin.Gpio5, true))
            {
                Assert.Equal(0x20, Bed.Board.Levels);
                foreach (var p in new[] { up, down, both })
                    p.OnValueChanged += (s, e) => { lock (events) events.Add(s.Name + "=" + e.Value); };
                // 0x1c raises Gpio2, Gpio3 and Gpio4: ToggleUp on up and the default trigger on
                // both fire, but ToggleDown on down does not, which gives two events; dropping
                // back to 0 fires down and both, which makes four.
                Bed.Board.Drive(0x1c);
                Bed.Until(() => events.Count == 2);
                Assert.True(up.Value && down.Read() && both.Value);
                Bed.Drive(0);
                Bed.Until(() => events.Count == 4);
                // Sorting compares only which events occurred, not the order they arrived in.
                events.Sort();
                Assert.Equal(new[] { "both=False", "both=True", "down=False", "Gpio2=True" }, events);

                o.Write(false);
                Assert.False(o.Read());
                o.Value = true;
                Assert.Equal(0x20, Bed.Board.Levels);
                // Gpio3 is held by down, so a second port on it is refused.
                Assert.Throws<PPException>(() => new OutputPort(Device.Pin.Gpio3));
            }
        }

        [Fact]
        public void BusMapsPinsInItsOwnOrder()
        {
            Bed.Device.Configure(0x0f);
            Bed.Drive(0);
            // A bus numbers its bits in the order its pins are given: for outs, bit 0 is Gpio6,
            // bit 1 is Gpio4 and bit 2 is Gpio5.
            using (var outs = new Port.Bus(Device.Pin.Gpio6, Device.Pin.Gpio4, Device.Pin.Gpio5))
            using (var ins = new Port.Bus(Device.Pin.Gpio1, Device.Pin.Gpio0))
            {
                Assert.Equal(3, outs.Width);
                Assert.Equal(0x02, outs.PinMask(Device.Pin.Gpio4));
                Assert.Equal(0, outs.PinMask(Device.Pin.Gpio7));
                // 0x0d is 1101 in binary and only the three low bits fit, so bits 0 and 2 drive
                // Gpio6 (0x40) and Gpio5 (0x20), giving 0x60, and reading back gives 0x05.
                outs.Write(0x0d);
                Assert.Equal(0x60, Bed.Board.Levels);
                Assert.Equal(0x05, outs.Read());
                // Value 2 sets bit 1 only, which is Gpio4 (0x10).
                outs.Value = 2;
                Assert.Equal(0x10, Bed.Board.Levels);

                var changes = new List<Port.Bus.BusChangedEventArgs>();
                ins.OnBusChanged += (s, e) => { lock (changes) changes.Add(e); };
                // For ins, bit 0 is Gpio1 and bit 1 is Gpio0, so driving Gpio0 high gives value 2
                // and diff mask 2.
                Bed.Board.Drive(0x01);
                Bed.Until(() => changes.Count == 1);
                Assert.Equal(new byte[] { 2, 2 }, new[] { changes[0].Value, changes[0].DiffMask });
                Assert.Equal(2, ins.Value);
            }
            // Once the buses are disposed, all pins are made inputs again.
            Bed.Device.Configure(0xff);
        }

        [Fact]
        public void PropertiesKeepTheirSettingsInTheProfileAndOnTheBoard()
        {
            var d = Bed.Device;
            d.Configure(0xff);
            // Hardware flow sets Options bit 0x01 and inverted logic sets 0x02; turning flow off
            // leaves 0x02.
            d.HwFlowControl.Enabled = true;
            d.InvertUartLogic.Enabled = true;
            Assert.Equal(0x03, Bed.Board.Options);
            d.HwFlowControl.Enabled = false;
            Assert.Equal(0x02, Bed.Board.Options);
            // Storing on the device and then building a new one shows the settings survive: flow
            // is off and inverted logic is on.
            d.ProfileManager.StoreOnDevice();
            d.Dispose();
            d = Bed.Device;
            Assert.False(d.HwFlowControl.Enabled);
            Assert.True(d.InvertUartLogic.Enabled);
            d.InvertUartLogic.Enabled = false;

            Bed.Dashboard(form =>
            {
                Bed.Field<System.Windows.Forms.TabControl>(form, "tabControl1").SelectedIndex = 1;
                var config = Bed.Field<Controls.ConfigControl>(form, "UART_ConfigControl");
                var toggle = Bed.Field<System.Windows.Forms.RadioButton>(config, "rdoLedsToggle");
                var duration = Bed.Field<System.Windows.Forms.ComboBox>(config, "cbxBlinkDuration");
                var profile = d.ProfileManager.Profiles.Current;
                d.SSPND.Enabled = true;
                d.USBCFG.Enabled = true;
                d.RxLed.Enabled = true;
                d.TxLed.Enabled = true;
                // Enabling the four alternate functions sets GpioAltMask to 0xcc in the current
                // profile.
                Assert.Equal(0xcc, profile.GpioAltMask);

                // Slow200ms puts 0x20 in Options and moves the duration combo to item 1; Toggle
                // gives 0xc0 and checks the toggle radio; Fast100ms clears both. None of these
                // changes the alternate mask.
                d.RxLed.Blinking = Property.RxTxLed.BlinkMode.Slow200ms;
                Assert.Equal(0x20, Bed.Board.Options);
                Bed.Until(() => duration.SelectedIndex == 1);
                d.RxLed.Blinking = Property.RxTxLed.BlinkMode.Toggle;
                Assert.Equal(0xc0, Bed.Board.Options);
                Bed.Until(() => toggle.Checked);
                d.RxLed.Blinking = Property.RxTxLed.BlinkMode.Fast100ms;
                Assert.Equal(0x00, Bed.Board.Options);
                Bed.Until(() => !toggle.Checked && duration.SelectedIndex == 0);
                Assert.Equal(0xcc, profile.GpioAltMask);

                // Disabling all four alternate functions clears the mask.
                foreach (var p in new Property.Property[] { d.SSPND, d.USBCFG, d.RxLed, d.TxLed }) p.Enabled = false;
                Assert.Equal(0, profile.GpioAltMask);
            });
            // The Profiles tab stays subscribed to its device after its form closes.
            d.Dispose();
        }

        [Fact]
        public void DerivedTimerRunsAtAFractionOfTheSampleRateOneAtATime()
        {
            var d = Bed.Device;
            int n = 0;
            // A rate above the device's sample rate is refused.
            Assert.Throws<PPException>(() => new DerivedTimer(d.SampleRate + 1, () => { }));
            using (new DerivedTimer(50, () => Interlocked.Increment(ref n)))
            {
                // Only one derived timer may exist at a time.
                Assert.Throws<PPException>(() => new DerivedTimer(10, () => { }));
                Thread.Sleep(1000);
            }
            // At 50 per second for about one second, close to 50 calls are expected; the range 35
            // to 60 leaves room for timing jitter.
            Assert.InRange(n, 35, 60);
            // Once the first timer is disposed, another one can be created.
            new DerivedTimer(10, () => { }).Dispose();
        }
    }
}
