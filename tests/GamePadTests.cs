/*
 * Checks that each controller class turns input reports from a device plugged on the test bench
 * into change events, raised once per change. Events plugs a device with the given ids and report
 * length, builds the controller through the start callback, lets the caller hook handlers that
 * append strings to a shared list, queues the reports, waits, and returns a copy of the list.
 * Reader fetches the controller's private "_reader" thread by reflection, so a test can check that
 * it is a background thread or, for VRCDongle, that Dispose ends it. The three RC tests share one
 * report set and one expected event list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using WeltaNor.Stubs;
using WeltaNor.Toolkit;
using Xunit;

namespace WeltaNor.Tests
{
    public class GamePadTests
    {
        /// <summary>
        /// Handlers run on the controller's reader thread while the test thread later copies the
        /// list, so every add takes the list's own lock.
        /// </summary>
        static void Add(List<string> events, string e)
        {
            lock (events) events.Add(e);
        }

        static Thread Reader(object controller)
        {
            // Every controller passed to Events must have an instance field named "_reader";
            // otherwise GetField returns null and this line throws.
            return (Thread)controller.GetType().GetField("_reader", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(controller);
        }

        /// <summary>
        /// Plugs a stand-in device, starts the controller on it, feeds it reports and returns the
        /// events raised. A reader that loops for good runs in the background, so it ends with the run.
        /// </summary>
        static List<string> Events<T>(int vid, int pid, int length, Func<T> start, Action<T, List<string>> subscribe, params byte[][] reports)
        {
            var pad = new Pad(vid, pid, length);
            pad.Plug();
            var events = new List<string>();
            var controller = start();
            // VRCDongle is exempt from the background check; its own test checks instead that
            // Dispose stops the reader.
            Assert.True(Reader(controller).IsBackground || controller is VRCDongle);
            subscribe(controller, events);
            foreach (var r in reports)
                pad.Queue(r);
            // Waits 200 ms per queued report, so three reports allow 600 ms for events to arrive
            // before the snapshot.
            Thread.Sleep(200 * reports.Length);
            // The copy is made under the lock so a late handler call cannot change the list that
            // the assertions compare.
            lock (events) return new List<string>(events);
        }

        /// <summary>
        /// The first two reports are equal, so an event raised for an unchanged value would show up
        /// as a duplicate; the third differs only at index 5.
        /// </summary>
        static readonly byte[][] RcReports =
        {
            new byte[] { 0, 11, 12, 13, 14, 15, 0, 1, 0 },
            new byte[] { 0, 11, 12, 13, 14, 15, 0, 1, 0 },
            new byte[] { 0, 11, 12, 13, 14, 16, 0, 1, 0 },
        };

        /// <summary>
        /// The first report gives the first four events; the repeat adds nothing; the third adds
        /// left once more, its first value going from 15 to 16 as index 5 did.
        /// </summary>
        static readonly string[] RcEvents = { "ch5=True", "ch6=14", "left=15,13", "right=11,12", "left=16,13" };

        [Fact]
        public void ApdRaisesEachChangeOnce()
        {
            Assert.Equal(RcEvents, Events(0x127F, 0xE007, 9, () => new APD(), (c, ev) =>
            {
                c.OnCh5 += (s, e) => Add(ev, "ch5=" + e.State.Value);
                c.OnCh6 += (s, e) => Add(ev, "ch6=" + e.State.Value);
                c.OnLeftStick += (s, e) => Add(ev, "left=" + e.StateX.Value + "," + e.StateY.Value);
                c.OnRightStick += (s, e) => Add(ev, "right=" + e.StateX.Value + "," + e.StateY.Value);
            }, RcReports));
        }

        [Fact]
        public void G3G4_5RaisesEachChangeOnce()
        {
            Assert.Equal(RcEvents, Events(1564, 16, 9, () => new G3G4_5(), (c, ev) =>
            {
                c.OnCh5 += (s, e) => Add(ev, "ch5=" + e.State.Value);
                c.OnCh6 += (s, e) => Add(ev, "ch6=" + e.State.Value);
                c.OnLeftStick += (s, e) => Add(ev, "left=" + e.StateX.Value + "," + e.StateY.Value);
                c.OnRightStick += (s, e) => Add(ev, "right=" + e.StateX.Value + "," + e.StateY.Value);
            }, RcReports));
        }

        [Fact]
        public void PhoenixRcRaisesEachChangeOnce()
        {
            Assert.Equal(RcEvents, Events(0x1781, 0x0898, 10, () => new PhoenixRC(), (c, ev) =>
            {
                c.OnCh5 += (s, e) => Add(ev, "ch5=" + e.State.Value);
                c.OnCh6 += (s, e) => Add(ev, "ch6=" + e.State.Value);
                c.OnLeftStick += (s, e) => Add(ev, "left=" + e.StateX.Value + "," + e.StateY.Value);
                c.OnRightStick += (s, e) => Add(ev, "right=" + e.StateX.Value + "," + e.StateY.Value);
            }, RcReports));
        }

        [Fact]
        public void XBoxGamePadRaisesButtonPadTriggerAndStickEventsAndRumbles()
        {
            // The expected events trace these bytes: A = 200 from index 24, R = 7 from index 31,
            // left X = 4660, which is 0x1234 built low byte first from indexes 32 and 33, and
            // right = -1 from the two 0xff bytes at 38 and 39 read as a signed 16-bit value.
            var report = new byte[41];
            report[22] = 0x09 | 0x10;
            report[24] = 200;
            report[31] = 7;
            report[32] = 0x34;
            report[33] = 0x12;
            report[39] = 0xff;
            report[38] = 0xff;
            XBoxGamePad pad = null;
            // The same report is queued twice, so each event appearing only once shows that
            // repeated state raises nothing.
            var events = Events(0x0738, 0x4516, 41, () => pad = new XBoxGamePad(), (c, ev) =>
            {
                c.OnPad += (s, e) => Add(ev, "pad=" + ((XBoxGamePad.PadState)e.State).NorthEast);
                c.OnDigitalButtonStart += (s, e) => Add(ev, "start=" + e.State.Value);
                c.OnButtonA += (s, e) => Add(ev, "A=" + e.State.Value);
                c.OnRightTrigger += (s, e) => Add(ev, "R=" + e.State.Value);
                c.OnLeftThumbStick += (s, e) => Add(ev, "left=" + e.StateX.Value + "," + e.StateY.Value);
                c.OnRightThumbStick += (s, e) => Add(ev, "right=" + e.StateX.Value + "," + e.StateY.Value);
            }, report, report);
            Assert.Equal(new[] { "pad=True", "start=True", "A=200", "R=7", "left=4660,0", "right=0,-1" }, events);

            pad.RumbleLeft = 10;
            pad.RumbleRight = 20;
            // FindLast takes the most recently plugged device with this vendor id, which is the
            // one Events plugged for this test.
            var device = (Pad)Bench.Plugged.FindLast(d => d.Vid == 0x0738);
            // Written[1] is the second write to the device; the rumble values 10 and 20 set above
            // appear at indexes 10 and 12.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 6, 0, 10, 0, 20 }, device.Written[1]);
        }

        [Fact]
        public void VrcDongleRaisesSteeringAndThrottleAndDisposeEndsItsReader()
        {
            VRCDongle dongle = null;
            var events = Events(1033, 2816, 8, () => dongle = new VRCDongle(), (c, ev) =>
            {
                c.OnSteeringChanged += (s, e) => Add(ev, "steering=" + e.State.Value);
                c.OnThrottleChanged += (s, e) => Add(ev, "throttle=" + e.State.Value);
            }, new byte[] { 0, 0, 100, 50, 0, 0, 0, 0 }, new byte[] { 0, 0, 100, 60, 0, 0, 0, 0 });
            Assert.Equal(new[] { "steering=100", "throttle=50", "throttle=60" }, events);
            // The reader thread is fetched before Dispose so its state can still be checked
            // afterwards.
            var reader = Reader(dongle);
            // While the first dongle is alive, a second one can be disposed at once and a third
            // one's private "_pad" reports not connected.
            var second = new VRCDongle();
            second.Dispose();
            using (var third = new VRCDongle())
                Assert.False(Bed.Field<PPHID>(third, "_pad").IsConnected);
            dongle.Dispose();
            // Dispose itself must end the reader thread, since the background check in Events does
            // not apply to VRCDongle.
            Assert.False(reader.IsAlive);
        }
    }
}
