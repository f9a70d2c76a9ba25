using System;
using System.Collections.Generic;
using System.Linq;
using WeltaNor.Stubs;
using WeltaNor.Toolkit;
using Xunit;
using Pins = WeltaNor.Toolkit.MCP23S17.Pins;

namespace WeltaNor.Tests
{
    public class ChipTests
    {
        /// <summary>
        /// Runs action while watch sees every change of the board's output levels, with the
        /// levels before it.
        /// </summary>
        static void Watch(Action<byte, byte> watch, Action action)
        {
            byte last = Bed.Board.Levels;
            Action<byte> observer = levels => { watch(last, levels); last = levels; };
            Bed.Board.OnOutputsChanged += observer;
            try { action(); }
            finally { Bed.Board.OnOutputsChanged -= observer; }
        }

        [Fact]
        public void SpiWriteReadLoopsBackAndWriteClocksOutItsBytes()
        {
            Bed.Device.Configure(0xf8);
            var decoded = new List<byte>();
            int bits = 0, acc = 0;
            Watch((last, now) =>
            {
                Bed.Board.Drive(3, (now & 4) != 0);
                if ((now & 1) == 0 && (now & 2) != 0 && (last & 2) == 0)
                {
                    acc = acc << 1 | (now >> 2 & 1);
                    if (++bits == 8) { decoded.Add((byte)acc); bits = acc = 0; }
                }
            }, () =>
            {
                var spi = new SPI(new SPI.Configuration(Device.Pin.Gpio0, Device.Pin.Gpio1, Device.Pin.Gpio2, Device.Pin.Gpio3, false, true));
                var read = new byte[3];
                spi.WriteRead(new byte[] { 0xa5, 0x3c, 0x81 }, 0, 3, read, 0, 3, 0);
                Assert.Equal(new byte[] { 0xa5, 0x3c, 0x81 }, read);
                decoded.Clear();
                spi.Write(new byte[] { 0x12, 0x34 }, 0, 2);
                Assert.Equal(new byte[] { 0x12, 0x34 }, decoded);
                Assert.Equal(1, Bed.Board.Levels & 7);
            });
            var writeOnly = new SPI(new SPI.Configuration(Device.Pin.Gpio4, Device.Pin.Gpio5, Device.Pin.Gpio6, false, true));
            Assert.Throws<PPException>(() => writeOnly.Read(new byte[1], 0, 1));
        }

        [Fact]
        public void I2cWriteAndWriteReadDecodeAsStartAddressBytesAndAcks()
        {
            Bed.Device.Configure(0xff);
            var tokens = new List<string>();
            int bits = 0, acc = 0;
            var i2c = new I2C(Device.Pin.Gpio6, Device.Pin.Gpio7, 0x50);
            Watch((last, now) =>
            {
                bool scl = (now & 0x40) != 0, sda = (now & 0x80) != 0, wasScl = (last & 0x40) != 0, wasSda = (last & 0x80) != 0;
                if (scl && wasScl && wasSda != sda) { tokens.Add(sda ? "P" : "S"); bits = acc = 0; }
                else if (scl && !wasScl)
                {
                    if (++bits <= 8) acc = acc << 1 | (sda ? 1 : 0);
                    if (bits == 8) tokens.Add(acc.ToString("x2"));
                    if (bits == 9) { tokens.Add(sda ? "N" : "A"); bits = acc = 0; }
                }
            }, () =>
            {
                // With no device on the bus, the address goes unacknowledged.
                Assert.False(i2c.Write(new byte[] { 0x10, 0x20 }));
                Assert.Equal(new[] { "S", "a0", "N", "P" }, tokens);
                Assert.Equal(0xc0, Bed.Board.Levels & 0xc0);
                tokens.Clear();
                Assert.False(i2c.WriteRead(new byte[] { 0x10 }, new byte[1]));
                Assert.Equal(new[] { "S", "a0", "N", "P" }, tokens);
                using (new I2cChip(Bed.Board, 6, 7, 0x50))
                {
                    Assert.True(i2c.Write(new byte[] { 0x10, 0x20, 0x30 }));
                    tokens.Clear();
                    var read = new byte[2];
                    Assert.True(i2c.WriteRead(new byte[] { 0x10 }, read));
                    Assert.Equal(new byte[] { 0x20, 0x30 }, read);
                    // The master acknowledges the first byte read and not the last.
                    Assert.Equal(new[] { "S", "a0", "A", "10", "A", "S", "a1", "A", "20", "A", "30", "N", "P" }, tokens);
                    Assert.Equal(0xc0, Bed.Board.Levels & 0xc0);
                }
            });
            // The I2C's pins stay claimed; a new Device has none.
            Bed.Device.Dispose();
        }

        [Fact]
        public void Ad9850SendsFrequencyPhaseAndPowerdownAsTheFortyBitWord()
        {
            Bed.Device.Configure(0x00);
            var words = new List<ulong>();
            ulong shift = 0;
            Watch((last, now) =>
            {
                if ((now & 1) != 0 && (last & 1) == 0) shift = shift >> 1 | (ulong)(now >> 2 & 1) << 39;
                if ((now & 2) != 0 && (last & 2) == 0) words.Add(shift);
            }, () =>
            {
                using (var dds = new AD9850(Device.Pin.Gpio0, Device.Pin.Gpio1, Device.Pin.Gpio2))
                {
                    Assert.Equal(15118ul | 1ul << 34, words.Last());
                    dds.Frequency = 1000;
                    Assert.Equal(34359ul, words.Last());
                    dds.Phase = 3;
                    Assert.Equal(34359ul | 3ul << 35, words.Last());
                    dds.Powerdown = true;
                    Assert.Equal(34359ul | 3ul << 35 | 1ul << 34, words.Last());
                }
            });
        }

        [Fact]
        public void RotaryReportsEachWayAtItsSensitivity()
        {
            Bed.Device.ToString();
            Bed.Drive(0xc0);
            var turns = new List<bool>();
            var rotary = new Rotary(Device.Pin.Gpio6, Device.Pin.Gpio7, Rotary.Sensitivity.MediumHigh);
            rotary.OnRotation += up => { lock (turns) turns.Add(up); };
            var one = new byte[] { 0x40, 0x00, 0x80, 0xc0 };
            for (int i = 0; i < 8; i++) Bed.Drive(one[i % 4]);
            Bed.Until(() => turns.Count == 2);
            for (int i = 7; i >= 0; i--) Bed.Drive(one[(i + 3) % 4]);
            Bed.Until(() => turns.Count == 4);
            Assert.Equal(new[] { true, true, false, false }, turns);
            // The rotary's pins stay claimed; a new Device has none.
            Bed.Device.Dispose();
        }

        [Fact]
        public void Mcp23s17PortsBusesInterruptsAndDirectInterface()
        {
            Bed.Device.Configure(0xf8);
            Bed.Drive(0);
            using (var chip = new Mcp23s17Chip(Bed.Board, 0, 1, 2, 3, 4))
            using (var mcp = new MCP23S17(new SPI(new SPI.Configuration(Device.Pin.Gpio0, Device.Pin.Gpio1, Device.Pin.Gpio2, Device.Pin.Gpio3, false, true)), Device.Pin.Gpio4))
            {
                var led = mcp.CreateOutputPort(Pins.GPIO_0, true);
                Assert.Equal(1, chip.Pins & 1);
                led.Value = false;
                Assert.Equal(0, chip.Pins & 1);
                Assert.Throws<MCP23S17.MCP23S17Exception>(() => mcp.CreateOutputPort(Pins.GPIO_0));

                var button = mcp.CreateInputPort(Pins.GPIO_9, MCP23S17.PullupMode.Pullup, MCP23S17.Polarity.ActiveLow);
                Assert.True(button.Value);
                chip.Inputs = 0x0200;
                Assert.False(button.Value);

                var bus = mcp.CreateBus(new[] { Pins.GPIO_4, Pins.GPIO_6, Pins.GPIO_5 }.Select(p => (MCP23S17.Port)mcp.CreateOutputPort(p)).ToArray());
                bus.Value = 5;
                Assert.Equal(0x50, chip.Pins & 0x70);
                Assert.Equal(5, bus.Value);
                bus.BurstWrite(new ushort[] { 1, 2, 3 });
                Assert.Equal(0x30, chip.Pins & 0x70);

                var inputs = new[] { Pins.GPIO_13, Pins.GPIO_14, Pins.GPIO_15 }.Select(p => mcp.CreateInterruptPort(p, MCP23S17.PullupMode.Disabled, MCP23S17.InterruptMode.EdgeHigh)).ToArray();
                var ibus = mcp.CreateBus(inputs);
                var seen = new List<string>();
                inputs[0].OnInterrupt += (pin, value, time) => { lock (seen) seen.Add(pin + "=" + value); };
                ibus.OnInterrupt += (mask, value, time) => { lock (seen) seen.Add("bus " + mask + "/" + value); };
                chip.Inputs = 0xa200;
                Bed.Until(() => seen.Count == 2);
                var samples = new ushort[4];
                ibus.BurstRead(samples);
                Assert.Equal(new ushort[] { 5, 5, 5, 5 }, samples);
                samples = new ushort[4];
                ibus.BurstRead(samples, 1, 2);
                Assert.Equal(new ushort[] { 0, 5, 5, 0 }, samples);
                chip.Inputs = 0x8200;
                System.Threading.Thread.Sleep(100);
                Assert.Equal(new[] { "GPIO_13=True", "bus 5/5" }, seen);

                bus.Dispose();
                ibus.Dispose();
                led.Dispose();
                button.Dispose();
                var direct = mcp.GetDirectInterface();
                Assert.Throws<MCP23S17.MCP23S17Exception>(() => mcp.CreateOutputPort(Pins.GPIO_1));
                direct.Outputs = 0x00ff;
                Assert.Equal(0xff, chip.Register(0x00));
                direct.Value = 0x0042;
                Assert.Equal(0x42, chip.Pins & 0xff);
                direct.WriteData(direct.CreateDataBuffer(new ushort[] { 0x11, 0x22 }));
                Assert.Equal(0x22, chip.Pins & 0xff);
                var bytes = direct.CreateDataBuffer(new byte[] { 0x11, 0x22, 0x33, 0x44 });
                Assert.Equal(2, bytes.Length);
                direct.WriteData(bytes);
                Assert.Equal(0x44, chip.Pins & 0xff);
                chip.Inputs = 0x5500;
                var data = direct.CreateDataBuffer(3);
                direct.ReadData(data);
                Assert.Equal(new ushort[] { 0x5544, 0x5544, 0x5544 }, new[] { data[0], data[1], data[2] });

                var irq = new List<int>();
                direct.OnInterrupt += (mask, value, time) => { lock (irq) irq.Add(mask); };
                direct.InputsInterrupt = 0xff00;
                chip.Inputs = 0x5700;
                Bed.Until(() => irq.Count == 1);
                Assert.Equal(0x0200, irq[0]);
                direct.Dispose();
            }
            // A chip strapped to address 5 answers its own opcode.
            using (var chip = new Mcp23s17Chip(Bed.Board, 0, 1, 2, 3, address: 5))
            using (var mcp = new MCP23S17(new SPI(new SPI.Configuration(Device.Pin.Gpio0, Device.Pin.Gpio1, Device.Pin.Gpio2, Device.Pin.Gpio3, false, true)), Device.Pin.nap0, 5))
            {
                mcp.CreateOutputPort(Pins.GPIO_0, true);
                Assert.Equal(1, chip.Pins & 1);
            }
        }
    }
}
