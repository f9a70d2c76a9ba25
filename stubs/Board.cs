// Stand-in for the WeltaNor V1 board: eight GPIO pins, the 256-byte EEPROM (kept in a file between
// runs) and the UART (Uart.cs), answering the 17-byte packets that Device.cs sends. Tests and runs
// drive its input pins, watch its output pins and UART, and unplug and plug it.
using System;
using System.IO;

namespace WeltaNor.Stubs
{
    public sealed class Board : UsbDevice
    {
        private byte _dir = 0xff, _alt, _def, _opt, _divh, _divl;
        private byte _latch, _inputs, _held;
        private readonly byte[] _eeprom = new byte[256];
        private readonly byte[] _reply = new byte[17];
        private readonly string _eepromfile;

        public readonly Uart Uart = new Uart();

        /// <summary>
        /// Raised with the pin levels on every change of the output levels, before the command
        /// that made it returns.
        /// </summary>
        public event Action<byte> OnOutputsChanged;

        internal Board() : base(0x04d8, 0xf7eb)
        {
            _eepromfile = Environment.GetEnvironmentVariable("WELTANOR_EEPROM") ??
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WeltaNor", "board-eeprom.bin");
            if (File.Exists(_eepromfile))
                File.ReadAllBytes(_eepromfile).CopyTo(_eeprom, 0);
            else
                Erase();
            Plug();
        }

        public override string SerialPortName
        {
            get { return Uart.PortName; }
        }

        /// <summary>
        /// An output pin reads its latch, or low while a device holds its line low (the lines are
        /// wired-AND); an input pin reads the level driven on it.
        /// </summary>
        public byte Levels
        {
            get { lock (this) return (byte)((_latch & ~_dir & ~_held) | (_inputs & _dir)); }
        }

        /// <summary>
        /// The direction mask; 1 is an input.
        /// </summary>
        public byte Directions
        {
            get { lock (this) return _dir; }
        }

        public byte Options
        {
            get { lock (this) return _opt; }
        }

        /// <summary>
        /// Drives the levels of the input pins from outside.
        /// </summary>
        public void Drive(byte levels)
        {
            lock (this) _inputs = levels;
        }

        public void Drive(int pin, bool level)
        {
            lock (this) Drive((byte)(level ? _inputs | (1 << pin) : _inputs & ~(1 << pin)));
        }

        /// <summary>
        /// A device on the bench holds the pin's line low, or lets it go.
        /// </summary>
        public void Hold(int pin, bool low)
        {
            lock (this) _held = (byte)(low ? _held | (1 << pin) : _held & ~(1 << pin));
        }

        /// <summary>
        /// Erases the EEPROM to 0xFF, as on a new board.
        /// </summary>
        public void Erase()
        {
            lock (this)
            {
                for (int i = 0; i < _eeprom.Length; i++)
                    _eeprom[i] = 0xff;
                Save();
            }
        }

        public void WriteEeprom(int address, byte value)
        {
            lock (this)
            {
                _eeprom[address] = value;
                Save();
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_eepromfile)));
            File.WriteAllBytes(_eepromfile, _eeprom);
        }

        internal override void Write(byte[] pkt)
        {
            lock (this)
            {
                byte before = (byte)(_latch & ~_dir), dir = _dir;
                pkt.CopyTo(_reply, 0);
                switch (pkt[1])
                {
                    case 0x80:
                        _reply[5] = _dir;
                        _reply[6] = _alt;
                        _reply[7] = _def;
                        _reply[8] = _opt;
                        _reply[9] = _divh;
                        _reply[10] = _divl;
                        _reply[11] = Levels;
                        break;
                    case 0x10:
                        _dir = pkt[5];
                        _alt = pkt[6];
                        _def = pkt[7];
                        _opt = pkt[8];
                        _divh = pkt[9];
                        _divl = pkt[10];
                        _latch = _def;
                        break;
                    case 0x08:
                        _latch |= (byte)(pkt[12] & ~_dir);
                        _latch &= (byte)~(pkt[13] & ~_dir);
                        break;
                    case 0x20:
                        _reply[4] = _eeprom[pkt[2]];
                        break;
                    case 0x40:
                        WriteEeprom(pkt[2], pkt[3]);
                        break;
                }
                var h = OnOutputsChanged;
                if (h != null && (dir != _dir || before != (byte)(_latch & ~_dir)))
                    h(Levels);
            }
        }

        internal override void Read(byte[] pkt)
        {
            lock (this) Array.Copy(_reply, pkt, Math.Min(pkt.Length, _reply.Length));
        }
    }
}
