/*
 * Drives the toolkit's UART users and serial port on the bench board and checks the bytes the
 * board's UART observes. Sent records those bytes while an action runs plus a settle time; Refused
 * checks that building a second owner of a busy resource throws, then forces collection so that
 * object's finalizer runs while the first owner is still working. The tests cover refused second
 * instances, finding and looping back the COM port, the dashboard's UART loop-back test, PWM duty
 * cycle words, servo pulse lengths per pin, and RF sender frames. Tests that change pin directions
 * set them back with Configure(0xff) at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WeltaNor.Toolkit;
using WeltaNor.Toolkit.Rf;
using Xunit;

namespace WeltaNor.Tests
{
    public class SerialTests
    {
        /// <summary>
        /// Collects the bytes sent on the board's UART while action runs.
        /// </summary>
        static List<byte> Sent(Action action, int settleMs = 100)
        {
            var bytes = new List<byte>();
            // OnBytes can be raised on another thread, so the list is locked both when filled and
            // when copied.
            Action<byte[]> observer = b => { lock (bytes) bytes.AddRange(b); };
            Bed.Board.Uart.OnBytes += observer;
            // The observer is removed in finally, so a failing action cannot leave it attached for
            // later tests.
            try { action(); Thread.Sleep(settleMs); }
            finally { Bed.Board.Uart.OnBytes -= observer; }
            lock (bytes) return bytes.ToList();
        }

        /// <summary>
        /// Makes a second instance on a thread of its own, so that no stack keeps the refused object
        /// from the collector, then runs the finalizers. The test host ignores exceptions on the
        /// finalizer thread (a program dies of them), so what is checked is the first instance.
        /// </summary>
        static void Refused(Action make)
        {
            Exception refusal = null;
            var t = new Thread(() => { try { make(); } catch (Exception e) { refusal = e; } });
            t.Start();
            t.Join();
            Assert.NotNull(refusal);
            // Collecting and waiting for finalizers here makes the refused object's finalizer run
            // before the test goes on to check the first instance.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        [Fact]
        public void RefusedSecondInstancesLeaveTheFirstWorking()
        {
            Bed.Device.Configure(0x00);
            Bed.Drive(0);
            using (var lamp = new InputPort(Device.Pin.Gpio4, name: "lamp"))
            {
                int changes = 0;
                lamp.OnValueChanged += (s, e) => Interlocked.Increment(ref changes);
                // A second InputPort on a pin already taken is refused, and so is an OutputPort on
                // that pin.
                Refused(() => new InputPort(Device.Pin.Gpio4));
                Assert.Throws<PPException>(() => new OutputPort(Device.Pin.Gpio4));
                Bed.Board.Drive(0x10);
                // Driving the pins after the refused instances were finalized must still reach the
                // first port's handler exactly once.
                Bed.Until(() => changes == 1);
            }
            using (var pwm = new PWM(50, true))
            {
                Refused(() => new PWM());
                // The first generator must still be streaming its alternating ff and 00 words
                // after the refused one was finalized.
                Assert.Contains("ff00ff00", Util.ToHex(Sent(() => Thread.Sleep(100)).ToArray(), false));
            }
            using (var servo = new ServoController())
            {
                servo.Channels.Add(new ServoController.Channel(Device.Pin.Gpio2));
                Refused(() => new ServoController());
                Assert.NotEmpty(Sent(() => Thread.Sleep(100)));
            }
            using (var nexa = new Nexa())
            {
                Refused(() => new Waveman());
                Assert.NotEmpty(Sent(() => nexa.Send("A1", true)));
            }
            Bed.Device.Configure(0xff);
            Bed.Device.Dispose();
            // With the bench device disposed, a Device built with 600 is refused while one built
            // with 250 connects.
            Refused(() => new Device(600));
            using (var d = new Device(250))
                Assert.True(d.IsConnected);
        }

        [Fact]
        public void ComPortNameFindsTheBoardsSerialPortWhichLoopsBack()
        {
            var d = Bed.Device;
            Assert.Equal(Bed.Board.SerialPortName, d.ComPortName);
            var sp = d.SerialPort;
            sp.BaudRate = 115200;
            sp.Open();
            try
            {
                sp.DiscardInBuffer();
                // Bytes written to the port must appear on the board's UART and come back as the
                // next three reads; the 1000 ms read timeout makes a lost byte fail the test
                // instead of blocking it.
                Assert.Equal(new byte[] { 1, 2, 3 }, Sent(() => sp.Write(new byte[] { 1, 2, 3 }, 0, 3)));
                sp.ReadTimeout = 1000;
                Assert.Equal(new[] { 1, 2, 3 }, new[] { sp.ReadByte(), sp.ReadByte(), sp.ReadByte() });
            }
            finally { sp.Close(); }

            Bed.Board.Unplug();
            // While the board is unplugged no port name is found; plugging it back and waiting
            // leaves the device connected for later tests.
            Assert.Null(d.ComPortName);
            Bed.Board.Plug();
            Bed.Until(() => d.IsConnected);
        }

        [Fact]
        public void UartLoopBackTestPassesEveryRateThenRestoresTheProfile()
        {
            var d = Bed.Device;
            // Sets directions 0xf0 and options 0x01, which the dashboard's test must restore when
            // it finishes.
            d.Configure(0xf0, 0, 0, 0x01);
            var sp = d.SerialPort;
            // Opening and discarding drains stale input so it cannot disturb the loop-back test,
            // and closing frees the port for the dashboard.
            sp.Open();
            sp.DiscardInBuffer();
            sp.Close();
            Bed.Dashboard(form =>
            {
                var texts = new List<string>();
                var label = Bed.Field<ToolStripStatusLabel>(form, "toolStripStatusLabel1");
                label.TextChanged += (s, e) => texts.Add(label.Text);
                Bed.Menu(form, "Tools", "Test", "UART Loop back").PerformClick();
                // Waits up to 30 s for the last rate to succeed, then up to 5 s for the File menu
                // to be enabled again, which the test takes as the end of the run.
                Bed.Until(() => texts.Contains("Test succeeded @ 921 600 baud"), 30000);
                Bed.Until(() => Bed.Menu(form, "File").Enabled, 5000);
                // Substring(17, Length - 22) drops the 17 characters of "Test succeeded @ " and
                // the 5 of " baud", so "Test succeeded @ 9 600 baud" gives "9 600".
                Assert.Equal(new[] { "9 600", "19 200", "38 400", "57 600", "115 200", "230 400", "460 800", "921 600" },
                    texts.Where(t => t.StartsWith("Test succeeded @ ")).Select(t => t.Substring(17, t.Length - 22)));
                Assert.DoesNotContain(texts, t => t.StartsWith("Failed") || t.StartsWith("An error") || t.StartsWith("Timeout"));
            });
            Assert.Equal(0xf0, Bed.Board.Directions);
            Assert.Equal(0x01, Bed.Board.Options);
            d.Configure(0xff);
        }

        [Fact]
        public void PwmStreamsItsDutyCycleWordOneGeneratorAtATime()
        {
            // Reads Bed.Device before the generator is built, so the generator starts against the
            // bench device.
            Bed.Device.ToString();
            using (var pwm = new PWM(50, true))
            {
                Assert.Throws<PPException>(() => new PWM());
                var words = Sent(() => Thread.Sleep(100));
                // More than 100 bytes in 100 ms shows the generator streams continuously.
                Assert.True(words.Count > 100);
                Assert.Contains("ff00ff00ff00", Util.ToHex(words.ToArray(), false));
                pwm.DutyCycle = 100;
                // Each duty cycle change is given 100 ms to reach the stream before a new sample
                // is taken.
                Thread.Sleep(100);
                Assert.Contains("000000000000", Util.ToHex(Sent(() => Thread.Sleep(100)).ToArray(), false));
                pwm.DutyCycle = 0;
                Thread.Sleep(100);
                // With this generator a duty cycle of 100 gives zero bytes and a duty cycle of 0
                // gives 0xff bytes.
                Assert.Contains("ffffffffffff", Util.ToHex(Sent(() => Thread.Sleep(100)).ToArray(), false));
                pwm.Stop();
                Assert.False(pwm.IsRunning);
                Thread.Sleep(200);
                // After Stop and a 200 ms drain, nothing more may reach the UART.
                Assert.Empty(Sent(() => Thread.Sleep(100)));

                // Unplugged, the generator stops; plugged again, it goes on.
                pwm.Start();
                Bed.Board.Unplug();
                Bed.Until(() => !pwm.IsRunning);
                Bed.Board.Plug();
                Bed.Until(() => pwm.IsRunning);
                Assert.Contains("ffffffffffff", Util.ToHex(Sent(() => Thread.Sleep(100)).ToArray(), false));
                // The worker thread must be a background thread, so it cannot keep the process
                // running.
                Assert.True(Bed.Field<Thread>(pwm, "_workerthread").IsBackground);
            }
            // Once the first generator is disposed, a new one can be built and disposed without
            // throwing.
            new PWM().Dispose();
            // A disposed generator leaves the port alone when the board comes back.
            Reconnect();
            Assert.False(Device.Current.SerialPort.IsOpen);
        }

        /// <summary>
        /// Disconnects the board and waits until it is connected again.
        /// </summary>
        static void Reconnect()
        {
            // Works on Device.Current and waits for the reconnection, then lets Bed.Settle run
            // before the caller goes on.
            Device.Current.Disconnect();
            Bed.Until(() => Device.Current.IsConnected);
            Bed.Settle();
        }

        [Fact]
        public void ServoPulsesGoToEachChannelsPinWithTheLengthItsAngleSelects()
        {
            Bed.Device.Configure(0x00);
            var pulses = new List<Tuple<byte, byte[]>>();
            // Each UART chunk is stored with the pin levels seen at that moment, so a pulse can be
            // matched to the pin that was high while it was sent.
            Action<byte[]> observer = b => { lock (pulses) pulses.Add(Tuple.Create(Bed.Board.Levels, b)); };
            Action<int> listen = ms => { Bed.Board.Uart.OnBytes += observer; Thread.Sleep(ms); Bed.Board.Uart.OnBytes -= observer; };
            using (var servo = new ServoController())
            {
                var a = new ServoController.Channel(Device.Pin.Gpio2);
                var b = new ServoController.Channel(Device.Pin.Gpio5);
                servo.Channels.Add(a);
                servo.Channels.Add(b);
                var changes = new List<double>();
                var arrived = new List<double>();
                a.OnChange += (s, e) => { lock (changes) changes.Add(e.NewAngle); };
                a.OnArrival += (s, e) => { lock (arrived) arrived.Add(e.ToAngle); };
                a.Angle = 10;
                b.Angle = -20;
                // Only a's handlers are hooked, so b's change to -20 adds nothing here.
                Assert.Equal(new[] { 10d }, changes);
                listen(500);
                Bed.Until(() => arrived.Count == 1);
                Assert.Equal(10d, arrived[0]);

                // An offset moves the pulse at once; the angle plus offset stops at the maximum.
                a.Offset = 10;
                listen(200);
                a.Angle = 34;
                listen(200);
                // A channel built with 10 and 40 as its last two arguments reports 10 as its
                // MinAngle.
                Assert.Equal(10, new ServoController.Channel(Device.Pin.Gpio3, false, 10f, 40f).MinAngle);
            }
            Reconnect();
            // After disposal and reconnection the serial port stays closed.
            Assert.False(Device.Current.SerialPort.IsOpen);
            lock (pulses)
            {
                // Pulses count ones from 128 + 112 at angle 0, two fewer per degree: a at 10 on
                // pin level 0x04 gives 220, b at -20 on 0x20 gives 280, a at 10 with offset 10
                // gives 200, and a at 34 plus offset 10 stops at 35, giving 170.
                Assert.Contains(pulses, p => p.Item1 == 0x04 && p.Item2.SequenceEqual(BitFiddle.GetBytes(new string('1', 128 + 112 - 20))));
                Assert.Contains(pulses, p => p.Item1 == 0x20 && p.Item2.SequenceEqual(BitFiddle.GetBytes(new string('1', 128 + 112 + 40))));
                Assert.Contains(pulses, p => p.Item1 == 0x04 && p.Item2.SequenceEqual(BitFiddle.GetBytes(new string('1', 128 + 112 - 40))));
                Assert.Contains(pulses, p => p.Item1 == 0x04 && p.Item2.SequenceEqual(BitFiddle.GetBytes(new string('1', 128 + 112 - 70))));
            }
            Bed.Device.Configure(0xff);
        }

        [Fact]
        public void RfSendersSendTheirCodesRepeatedly()
        {
            Bed.Device.ToString();
            // The arrays are read by the same index: sender factory, send call, unit, and how many
            // times a frame is repeated.
            var senders = new Func<IDisposable>[] { () => new Nexa(), () => new NexaSelfLearning(5), () => new RisingSun(), () => new Waveman() };
            var sends = new Action<IDisposable, string, bool>[]
            {
                (s, unit, on) => ((Nexa)s).Send(unit, on),
                (s, unit, on) => ((NexaSelfLearning)s).Send(unit, on),
                (s, unit, on) => ((RisingSun)s).Send(unit, on),
                (s, unit, on) => ((Waveman)s).Send(unit, on),
            };
            var units = new[] { "A1", "11", "11", "a1" };
            var repeats = new[] { 3, 4, 5, 5 };
            var frames = new List<byte[]>();
            for (int i = 0; i < senders.Length; i++)
            {
                using (var sender = senders[i]())
                {
                    var on = Sent(() => sends[i](sender, units[i], true));
                    var off = Sent(() => sends[i](sender, units[i], false));
                    // The bytes sent for "on" must be exactly repeats copies of one frame; n is
                    // the length of that frame.
                    int n = on.Count / repeats[i];
                    Assert.True(n > 0 && on.Count == n * repeats[i]);
                    Assert.Equal(Enumerable.Repeat(on.Take(n), repeats[i]).SelectMany(x => x), on);
                    Assert.NotEqual(on, off);
                    frames.Add(on.Take(n).ToArray());
                    // Each sender rejects the unit "q9" with some exception.
                    Assert.ThrowsAny<Exception>(() => sends[i](sender, "q9", true));
                    if (sender is NexaSelfLearning)
                    {
                        var dim = Sent(() => ((NexaSelfLearning)sender).Send("11", 8));
                        // A dim level of 8 and a level of 0.5 must produce identical bytes,
                        // different from the plain on command.
                        Assert.Equal(dim, Sent(() => ((NexaSelfLearning)sender).Send("11", 0.5)));
                        Assert.NotEqual(on, dim);
                    }
                }
            }
            using (var other = new NexaSelfLearning(6))
                Assert.NotEqual(frames[1], Sent(() => other.Send("11", true)).Take(frames[1].Length));
            using (var trx = new RfTrx(350e-6, 74000))
            {
                trx.AddSymbol('0', "1,3,1,3");
                trx.AddSymbol('x', "1,3,3,1");
                trx.AddSymbol('S', "1,31");
                // The first Nexa frame for "A1" on must equal nine '0' symbols, three 'x' symbols
                // and the 'S' symbol as encoded by an RfTrx built with the same arguments.
                Assert.Equal(BitFiddle.GetBytes(trx.Encode("000000000xxxS")), frames[0]);
            }
        }
    }
}
