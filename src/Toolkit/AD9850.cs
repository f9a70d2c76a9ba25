/*
 * Drives a frequency synthesizer over three output pins by bit-banging a 40-bit serial word: a
 * 32-bit tuning index, then a byte holding a 5-bit phase and a power-down flag. The constructor
 * can pulse a reset pin, then wakes the serial interface and sends a first word. After that, the
 * Frequency, Phase and Powerdown setters update their field under a lock on the bus. They call
 * writeConfig only when the field changes, and every write sends all three settings together.
 */
using System;
using System.Threading;

namespace WeltaNor.Toolkit
{
    // AD9850 direct digital synthesis
    public class AD9850 : IDisposable
    {
        /// <summary>
        /// Hz per tuning step: 125 MHz divided by 2^32, about 0.0291 Hz.
        /// </summary>
        private const double fgranularity = 125e6 / 4294967296;
        private Port.Bus _bus = null;

        /// <summary>
        /// Tuning index; the starting 15118 × 0.0291 Hz gives about 440 Hz.
        /// </summary>
        private uint _freq_idx = 15118;
        private byte _phase = 0;
        private bool _pdn = true;

        public AD9850(Device.Pin w_clk, Device.Pin fq_ud, Device.Pin d7_datain, Device.Pin rst = Device.Pin.nap0)
        {
            if (rst != Device.Pin.nap0)
            {
                _rst = new OutputPort(rst, true);
                hw_reset();
            }
            // Bus bit 0 is the word clock, bit 1 the update strobe, bit 2 the data line, matching
            // the masks in writeConfig.
            _bus = new Port.Bus(new Device.Pin[] { w_clk, fq_ud, d7_datain });
            _bus.Value = 0;
            // Pulses the word clock, then the update strobe, with all lines low before and after.
            _bus.Value = 1;
            _bus.Value = 2;
            _bus.Value = 0;
            _pdn = true;
            writeConfig();
            // The first word goes out with the power-down bit set; clearing the field here sends
            // nothing, so the chip sees it cleared only with the next word a setter sends.
            _pdn = false;
        }
        public void Dispose()
        {
            if (_bus != null)
            {
                _bus.Dispose();
                // Once this is null, any property access throws, because lock on a null reference
                // raises ArgumentNullException.
                _bus = null;
            }
            if (_rst != null)
            {
                _rst.Dispose();
                _rst = null;
            }
        }

        OutputPort _rst = null;
        private void hw_reset()
        {
            if (_rst != null)
            {
                _rst.Value = true;
                Thread.Sleep(10);
                _rst.Value = false;
            }
        }

        public double Frequency
        {
            get
            {
                lock (_bus)
                {
                    return _freq_idx * fgranularity;
                }
            }
            set
            {
                lock (_bus)
                {
                    // Values under one step become 0; values above 62.5 MHz, half the 125 MHz
                    // clock, are capped.
                    if (value < fgranularity)
                    {
                        value = 0;
                    }
                    else if (value > 62500000.0)
                    {
                        value = 62500000.0;
                    }
                    // The cast truncates: 1000 Hz gives 34359.7, stored as 34359, which reads back
                    // just under 1000 Hz.
                    uint nv = (uint)(value / fgranularity);
                    if (_freq_idx != nv)
                    {
                        _freq_idx = nv;
                        writeConfig();
                    }
                }
            }
        }
        public bool Powerdown
        {
            get
            {
                lock (_bus)
                {
                    return _pdn;
                }
            }
            set
            {
                lock (_bus)
                {
                    if (value != _pdn)
                    {
                        _pdn = value;
                        writeConfig();
                    }
                }
            }
        }
        public uint Phase
        {
            get
            {
                lock (_bus)
                {
                    return _phase;
                }
            }
            set
            {
                lock (_bus)
                {
                    if (value != _phase)
                    {
                        // Only the low five bits are kept, so 33 is stored as 1; the comparison
                        // above uses the unmasked value.
                        _phase = (byte)(value & 0x1f);
                        writeConfig();
                    }
                }
            }
        }

        private void writeConfig()
        {
            const byte W_CLK = 1 << 0, FQ_UD = 1 << 1, D7 = 1 << 2;


            byte[] data = new byte[5];
            // The tuning index goes out least significant byte first.
            data[0] = (byte)(_freq_idx & 0xFF);
            data[1] = (byte)((_freq_idx >> 8) & 0xFF);
            data[2] = (byte)((_freq_idx >> 16) & 0xFF);
            data[3] = (byte)((_freq_idx >> 24) & 0xFF);
            // Phase fills the top five bits of the last byte; power-down is bit 2.
            data[4] = (byte)(_phase << 3);
            data[4] |= (byte)(_pdn ? 4 : 0);


            // Do one yuckly bit-band-SPI emulation
            byte val = 0;
            for (int dx = 0; dx < 5; dx++)
            {
                int db = data[dx];
                for (int bit = 0; bit < 8; bit++)
                {
                    // Each bit is placed on the data line with the clock low, then latched by
                    // raising the clock; bits go least significant first, 40 in all.
                    val = (byte)((db & 1) != 0 ? D7 : 0);
                    _bus.Value = val;
                    _bus.Value = (byte)(val | W_CLK);
                    db >>= 1;
                }
            }
            // Raising the update strobe after the last bit applies the word; the strobe stays high
            // until the next write's first bus change drops it.
            _bus.Value = (byte)(val | FQ_UD);
        }
    }
}
