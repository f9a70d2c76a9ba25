// Stand-in for an MCP23S17 16-bit SPI I/O expander wired to four pins of the board (CS, SCK and
// MOSI as outputs, MISO as input) and, where used, to an input pin for its interrupt line. It
// decodes SPI mode 0 from the board's output changes and keeps the registers the driver uses.
// Words are as the driver reads them: port A in the high byte, port B in the low byte.
using System;

namespace WeltaNor.Stubs
{
    public sealed class Mcp23s17Chip : IDisposable
    {
        private const int IODIR = 0x00, IPOL = 0x02, GPINTEN = 0x04, IOCON = 0x0a;
        private const int INTF = 0x0e, INTCAP = 0x10, GPIO = 0x12, OLAT = 0x14;
        private const byte HAEN = 0x08, SEQOP = 0x20, INTPOL = 0x02;

        private readonly Board _board;
        private readonly int _cs, _sck, _mosi, _miso, _irq, _address;
        private readonly byte[] _reg = new byte[0x16];
        private readonly byte[] _inputs = new byte[2];

        private bool _selected, _sck_level;
        private int _bits, _in, _out, _phase, _pointer;
        private bool _read;

        public Mcp23s17Chip(Board board, int cs, int sck, int mosi, int miso, int irq = -1, int address = 0)
        {
            _board = board;
            _cs = 1 << cs;
            _sck = 1 << sck;
            _mosi = 1 << mosi;
            _miso = miso;
            _irq = irq;
            _address = address;
            _reg[IODIR] = _reg[IODIR + 1] = 0xff;
            board.OnOutputsChanged += OnPins;
            UpdateIrq();
        }

        /// <summary>
        /// Takes the chip off the board's pins.
        /// </summary>
        public void Dispose()
        {
            _board.OnOutputsChanged -= OnPins;
        }

        /// <summary>
        /// The levels driven on the 16 expander pins.
        /// </summary>
        public ushort Inputs
        {
            get { lock (_board) return (ushort)(_inputs[0] << 8 | _inputs[1]); }
            set
            {
                lock (_board)
                {
                    for (int p = 0; p < 2; p++)
                    {
                        byte level = (byte)(p == 0 ? value >> 8 : value);
                        // Interrupts come only from a change against the previous level; INTCON
                        // and DEFVAL are stored but ignored, unlike the real chip, which can
                        // compare pins with DEFVAL.
                        byte changed = (byte)((_inputs[p] ^ level) & _reg[IODIR + p] & _reg[GPINTEN + p]);
                        _inputs[p] = level;
                        if (changed == 0)
                            continue;
                        if (_reg[INTF + p] == 0)
                            _reg[INTCAP + p] = Port(p);
                        _reg[INTF + p] |= changed;
                    }
                    UpdateIrq();
                }
            }
        }

        /// <summary>
        /// The pin levels: inputs as read through IPOL, outputs from the output latch.
        /// </summary>
        public ushort Pins
        {
            get { lock (_board) return (ushort)(Port(0) << 8 | Port(1)); }
        }

        public byte Register(int address)
        {
            lock (_board) return _reg[address];
        }

        private byte Port(int p)
        {
            byte dir = _reg[IODIR + p];
            return (byte)(((_inputs[p] ^ _reg[IPOL + p]) & dir) | (_reg[OLAT + p] & ~dir));
        }

        private void UpdateIrq()
        {
            if (_irq < 0)
                return;
            bool pending = (_reg[INTF] | _reg[INTF + 1]) != 0;
            // Both ports drive this one line, as on the real chip with IOCON.MIRROR set; this stub
            // ignores MIRROR and the open-drain option.
            _board.Drive(_irq, pending == ((_reg[IOCON] & INTPOL) != 0));
        }

        private void OnPins(byte levels)
        {
            lock (_board)
            {
                bool sck = (levels & _sck) != 0;
                if ((levels & _cs) != 0)
                {
                    // The real chip releases its SO output while deselected; this stub leaves MISO
                    // at the last level it drove.
                    _selected = false;
                }
                else if (!_selected)
                {
                    _selected = true;
                    _bits = _in = _phase = _out = 0;
                }
                else if (sck && !_sck_level)
                {
                    _in = (_in << 1) | ((levels & _mosi) != 0 ? 1 : 0);
                    if (++_bits == 8)
                    {
                        Received((byte)_in);
                        _bits = _in = 0;
                    }
                }
                else if (!sck && _sck_level)
                {
                    _board.Drive(_miso, (_out & 0x80) != 0);
                    _out <<= 1;
                }
                _sck_level = sck;
            }
        }

        private void Received(byte b)
        {
            switch (_phase)
            {
                case 0:
                    bool mine = (b & 0xf0) == 0x40 && ((_reg[IOCON] & HAEN) == 0 || ((b >> 1) & 7) == _address);
                    _read = (b & 1) != 0;
                    _phase = mine ? 1 : 3;
                    break;
                case 1:
                    _pointer = b % _reg.Length;
                    _phase = 2;
                    if (_read)
                        _out = Read(_pointer);
                    break;
                case 2:
                    if (!_read)
                        Write(_pointer, b);
                    _pointer = (_reg[IOCON] & SEQOP) != 0 ? _pointer ^ 1 : (_pointer + 1) % _reg.Length;
                    if (_read)
                        _out = Read(_pointer);
                    break;
            }
        }

        private byte Read(int a)
        {
            int p = a & 1;
            if ((a & ~1) == GPIO || (a & ~1) == INTCAP)
            {
                // Reading GPIO or INTCAP clears the port's interrupt.
                byte value = (a & ~1) == GPIO ? Port(p) : _reg[a];
                _reg[INTF + p] = 0;
                UpdateIrq();
                return value;
            }
            return _reg[a];
        }

        private void Write(int a, byte b)
        {
            switch (a & ~1)
            {
                case IOCON:
                    // The BANK bit is stored but the register map never changes, unlike the real
                    // chip, whose register addresses move when BANK is set.
                    _reg[IOCON] = _reg[IOCON + 1] = b;
                    UpdateIrq();
                    break;
                case GPIO:
                case OLAT:
                    _reg[OLAT + (a & 1)] = b;
                    break;
                case INTF:
                case INTCAP:
                    break;
                default:
                    _reg[a] = b;
                    break;
            }
        }
    }
}
