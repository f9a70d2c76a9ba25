// Stand-in for an I2C device with 256 byte registers, wired to two board pins (SCL, SDA) with a
// 7-bit address, for the toolkit's I2C driver. It decodes START, STOP and bytes from the board's
// output changes and answers on SDA by holding the line low (the lines are wired-AND): the ACK of
// its own address and of each byte written to it, and the 0 bits of the registers it sends.
using System;

namespace WeltaNor.Stubs
{
    public sealed class I2cChip : IDisposable
    {
        private enum State { Idle, Address, Register, Write, Read }

        private readonly Board _board;
        private readonly int _scl, _sda, _address;
        private readonly byte[] _reg = new byte[256];

        private State _state;
        private bool _scl_level, _sda_level;
        private int _bits, _in;
        private byte _out, _pointer;

        public I2cChip(Board board, int scl, int sda, int address)
        {
            _board = board;
            _scl = 1 << scl;
            _sda = sda;
            _address = address;
            _scl_level = (board.Levels & _scl) != 0;
            _sda_level = (board.Levels & 1 << sda) != 0;
            board.OnOutputsChanged += OnPins;
        }

        /// <summary>
        /// Takes the chip off the board's pins.
        /// </summary>
        public void Dispose()
        {
            _board.OnOutputsChanged -= OnPins;
            _board.Hold(_sda, false);
        }

        private void OnPins(byte levels)
        {
            lock (_board)
            {
                bool scl = (levels & _scl) != 0, sda = (levels & 1 << _sda) != 0;
                if (scl && _scl_level && sda != _sda_level)
                {
                    // SDA falls while SCL is high: START; it rises: STOP.
                    _state = sda ? State.Idle : State.Address;
                    _bits = _in = 0;
                    _board.Hold(_sda, false);
                }
                else if (scl && !_scl_level && _state != State.Idle)
                {
                    if (_bits++ < 8)
                        _in = _in << 1 | (sda ? 1 : 0);
                    else if (_state == State.Read && sda)
                        _state = State.Idle; // the master's NACK
                }
                else if (!scl && _scl_level && _state != State.Idle)
                {
                    if (_bits == 9)
                    {
                        _bits = _in = 0;
                        if (_state == State.Read)
                            _out = _reg[_pointer++];
                    }
                    // While SCL is low: the ACK of a byte taken, or the next bit of a byte sent.
                    _board.Hold(_sda, _bits == 8 ? _state != State.Read && Received((byte)_in)
                        : _state == State.Read && (_out << _bits & 0x80) == 0);
                }
                _scl_level = scl;
                _sda_level = sda;
            }
        }

        /// <summary>
        /// Takes a byte from the master; true to acknowledge it.
        /// </summary>
        private bool Received(byte b)
        {
            switch (_state)
            {
                case State.Address:
                    if (b >> 1 != _address)
                    {
                        _state = State.Idle;
                        return false;
                    }
                    _state = (b & 1) != 0 ? State.Read : State.Register;
                    break;
                case State.Register:
                    _pointer = b;
                    _state = State.Write;
                    break;
                default:
                    _reg[_pointer++] = b;
                    break;
            }
            return true;
        }
    }
}
