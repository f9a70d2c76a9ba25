/*
 * Drives an MCP23S17 16-bit I/O expander over a read-capable SPI bus. The constructor resets the
 * chip through _Reset and, when an IRQ pin is given, starts a worker thread. The IRQ handler reads
 * the interrupt flag and capture words and either hands them straight to a claimed direct
 * interface or queues them for isr_worker, which dispatches to interrupt ports and then once to
 * each affected bus. Ports register by pin bit in the _pins hashtable, whose lock also serialises
 * register access by ports, busses and the IRQ path. All register traffic goes through word-level
 * helpers that send the high byte first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using WeltaNor.Toolkit;

namespace WeltaNor.Toolkit
{
    /*
     * MCP23S17 16-Bit SPI I/O Expander Driver
     * 
     * You can control everything through the ports and busses so do not touch (unless you feel
     * comfortable) the direct IO to the chip.
     * 
     */
    public partial class MCP23S17 : IDisposable
    {
        private const int spiSpeedkHz_default = 10000;	//10MHz drive speed

        /*
         * Register names and some commands for MCP23S17
         */
        private const byte IODIRA = 0x00;
        /// <summary>
        /// Each constant is the address at which a word access starts; the word's high byte is sent
        /// first.
        /// </summary>
        private const byte IPOLA = 0x02;
        private const byte GPINTENA = 0x04;
        private const byte INTCONA = 0x08;
        private const byte IOCON = 0x0A;
        private const byte GPPUA = 0x0C;
        private const byte INTFA = 0x0E;
        private const byte INTCAPA = 0x10;
        private const byte GPIOA = 0x12;
        private const byte OLATA = 0x14;

        /// <summary>
        /// Bit values for IOCON; _Reset ORs them into one byte and writes that byte to both halves
        /// of the IOCON word.
        /// </summary>
        private  const byte IOCON_INTPOL = 0x02;
        private  const byte IOCON_HAEN = 0x08;
        private  const byte IOCON_SEQOP = 0x20;
        private  const byte IOCON_MIRROR = 0x40;

        /*
         * Private data
         */

        private byte _opc_wr = 0x40;
        /// <summary>
        /// The read opcode differs from the write opcode only in bit 0; _Reset ORs the hardware
        /// address into bits 1 to 3 of both.
        /// </summary>
        private byte _opc_rd = 0x41;

        private SPI _spi;
        private _DirectInterface _directinterface;
        private UInt16[] _wrw;
        private UInt16[] _rdw;
        /// <summary>
        /// Maps a pin bit, boxed as UInt16, to its _Port. Lookups must use a UInt16 key, because a
        /// boxed int never equals a boxed UInt16. Its monitor also serialises register access by
        /// ports, busses and the IRQ handler.
        /// </summary>
        private Hashtable _pins;

        /// <summary>
        /// _irq, _iq, _isync and _iwt stay null when the driver is built without an IRQ pin;
        /// CreateInterruptPort checks _irq for that case.
        /// </summary>
        private WeltaNor.InputPort _irq;
        /// <summary>
        /// Queue of ISRData filled by the IRQ handler and drained by isr_worker. It is locked on
        /// its own, apart from _pins.
        /// </summary>
        private Queue _iq;
        private AutoResetEvent _isync;
        private Thread _iwt;

        /// <summary>
        /// Device.Pin.nap0 is the value that makes the main constructor skip interrupt setup, and
        /// 0xff keeps the opcodes unaddressed.
        /// </summary>
        public MCP23S17(SPI spi)
            : this(spi, Device.Pin.nap0, 0xff)
        {
        }

        public MCP23S17(SPI spi, Device.Pin irqPin)
            : this(spi, irqPin, 0xff)
        {
        }

        /// <summary>
        /// An hwAddr of 0xff leaves the opcodes unaddressed and HAEN off. Any other value uses only
        /// its low three bits.
        /// </summary>
        public MCP23S17(SPI spi, Device.Pin irqPin, byte hwAddr)
        {
            // Checked before any SPI traffic, because every register read goes through WriteRead.
            if (!spi.Config.IsReadEnabled)
            {
                throw new PPException("The MCP23S17 driver requires a 4-bit read enabled SPI bus");
            }

            /*
             * Map objects and allocate memory 
             */
            _spi = spi;
            _pins = new Hashtable();

            // Runs before the IRQ input is hooked up, so no interrupt callback can run during the
            // reset writes.
            _Reset(hwAddr);

            if (irqPin != Device.Pin.nap0)
            {
                _isync = new AutoResetEvent(false);
                _iq = new Queue ();

                // The chip's interrupt line is watched through this input port; each change calls
                // _irq_OnValueChanged.
                _irq = new WeltaNor.InputPort(irqPin, WeltaNor.Port.Trigger.ToggleUp, null);
                _irq.OnValueChanged += new WeltaNor.Port.ValueChanged(_irq_OnValueChanged); 

                // The worker waits on _isync and drains _iq; it loops until Dispose aborts it.
                _iwt = new Thread(isr_worker);

                _iwt.Start();
            }
        }

        /*
         * Set the default pins and bus configuration for the GPIO expander.
         */
        private void _Reset(byte hwAddr)
        {
            // c is one IOCON byte; HAEN is added below only for an addressed device.
            byte c = IOCON_INTPOL | IOCON_SEQOP | IOCON_MIRROR;

            /*
             * Update SPI opcodes to support hardware addresses
             */
            if (hwAddr != 0xff)
            {
                // Example: hwAddr 2 gives write opcode 0x44 and read opcode 0x45, and hwAddr 5
                // gives 0x4A/0x4B. The bits are ORed in, so this must run only once.
                _opc_wr |= (byte)((hwAddr & 0x07) << 1);
                _opc_rd |= (byte)((hwAddr & 0x07) << 1);
                c |= IOCON_HAEN;
            }

            /*
             * Register write copy
             */
            _wrw = new ushort[2];
            _rdw = new ushort[2];

            // Written before any other register. The same byte c goes in both halves of the word.
            _WriteWord(IOCON, (ushort)((c << 8) | c));

            /*
             * All inputs, active high and no interrupts
             *
             * This should protect against unintended high input buffer drives in case the
             * GPIO is not implemented 16 bits wide in the design.
             */
            _Inputs = 0xffff;
            // These setters AND their value with the direction word read back from the chip, so
            // they rely on _Inputs having just been set to all inputs.
            _InputsInterrupt = 0x0000;
            // The driver writes the INTCON word only here.
            _WriteWord(INTCONA, 0);
            _InputsActiveLow = 0x0000;
        }

        /*
         * Build a bus with GPIO's on it.
         */
        public Bus CreateBus(params Port[] ports)
        {
            // Holding the _pins lock means no port can join another bus between this check and the
            // _Bus constructor.
            lock (_pins)
            {
                /*
                 * Check ports if possible to connect
                 */
                foreach (Port p in ports)
                {
                    // A port passed twice in one call gets past this check; the _Bus constructor's
                    // Hashtable.Add then throws ArgumentException for the duplicate key.
                    if (p.Bus != null)
                    {
                        throw new MCP23S17Exception("Pin does already belong to a bus: " + p.Name);
                    }
                }

                return new _Bus(this, ports);
            }
        }

        public InputPort CreateInputPort(Pins pin)
        {
            return CreateInputPort(pin, PullupMode.Disabled);
        }

        public InputPort CreateInputPort(Pins pin, PullupMode pullupMode)
        {
            return CreateInputPort(pin, pullupMode, Polarity.ActiveHigh);
        }

        public InputPort CreateInputPort(Pins pin, PullupMode pullupMode, Polarity polarity)
        {
            lock (_pins)
            {
                // A plain input port passes interrupt mode 0, which clears the pin's
                // interrupt-enable bit.
                return new _InputPort(this, pin, pullupMode, polarity, 0);
            }        
        }

        public InterruptPort CreateInterruptPort(Pins pin)
        {
            return CreateInterruptPort(pin, PullupMode.Disabled);
        }

        public InterruptPort CreateInterruptPort(Pins pin, PullupMode pullupMode)
        {
            return CreateInterruptPort(pin, pullupMode, InterruptMode.EdgeBoth, Polarity.ActiveHigh);
        }

        public InterruptPort CreateInterruptPort(Pins pin, PullupMode pullupMode, InterruptMode interruptMode)
        {
            return CreateInterruptPort(pin, pullupMode, interruptMode, Polarity.ActiveHigh);
        }

        public InterruptPort CreateInterruptPort(Pins pin, PullupMode pullupMode, InterruptMode interruptMode, Polarity polarity)
        {
            // _irq is set only when the constructor was given an IRQ pin.
            if (_irq == null)
            {
                throw new MCP23S17Exception ("Interrupt mode required");
            }

            lock (_pins)
            {
                return new _InterruptPort(this, pin, pullupMode, interruptMode, polarity);
            }
        }

        public OutputPort CreateOutputPort(Pins pin)
        {
            return CreateOutputPort(pin, false);
        }

        public OutputPort CreateOutputPort(Pins pin, bool initialValue)
        {
            lock (_pins)
            {
                // The pin becomes an output and receives its first level inside the constructor,
                // under this lock.
                return new _OutputPort(this, pin, initialValue);
            }
        }

        public DirectInterface GetDirectInterface()
        {
            lock (_pins)
            {
                // The direct interface needs exclusive use of the chip: there must be no existing
                // claim and no registered port. _Port's constructor makes the reverse check.
                if (_directinterface != null)
                {
                    throw new MCP23S17Exception("Direct interface already claimed");
                }

                if (_pins.Count > 0)
                {
                    throw new MCP23S17Exception("Cannot claim direct interface while ports exists");
                }

                // The _DirectInterface constructor resets direction and input settings before the
                // claim is returned.
                return _directinterface = new _DirectInterface(this);
            }
        }

        /// <summary>
        /// Holds words as big-endian bytes behind a two-byte header. ReadData and WriteData put the
        /// opcode and register into that header, so the whole buffer goes out in one SPI transfer
        /// without copying.
        /// </summary>
        public class _DataBuffer : DataBuffer
        {
            public byte[] _data;
            private int _length;

            /// <summary>
            /// Length is the word count; each word is stored through the indexer.
            /// </summary>
            public _DataBuffer(ushort[] data)
                : this(data.Length)
            {
                for (int i = 0; i < _length; i++)
                {
                    this[i] = data[i];
                }
            }

            /// <summary>
            /// (data.Length + 1) / 2 rounds up: 5 bytes give 3 words, and the last word's low byte
            /// stays zero.
            /// </summary>
            public _DataBuffer (byte[] data) : this ((data.Length + 1) / 2)
            {
                // Two bytes make one big-endian word.
                for (int i = 0; i < data.Length; i++)
                {
                    _data[i + 2] = data[i];
                }                 
            }

            public _DataBuffer(int length)
            {
                // Two header bytes plus two per word, so a length of 0 gives a 2-byte array.
                _data = new byte[2 + (2 * length)];
                _length = length;
            }

            private _DataBuffer(_DataBuffer db)
            {
                // Copies header and words into a new array, so the clone and the source don't
                // share storage.
                _data = (byte[])db._data.Clone();
                _length = db._length;
            }

            public int Length
            {
                get
                {
                    return _length;
                }
            }

            public UInt16 this[int index]
            {
                get
                {
                    // Word i sits at bytes 2i+2 and 2i+3; index 3 maps to bytes 8 and 9.
                    index++;
                    index <<= 1;
                    return (UInt16)((_data[index] << 8) | _data[index + 1]);    //*it unsigned implemented as big endian
                }

                set
                {
                    index++;
                    index <<= 1;
                    _data[index] = (byte)(value >> 8);
                    _data[index + 1] = (byte)(value & 0xff);
                }
            }

            public DataBuffer Clone()
            {
                return new _DataBuffer(this);
            }

            public void Dispose()
            {
                // After this, the indexer, Clone, ReadData and WriteData throw
                // NullReferenceException on this buffer, while Length still returns the old count.
                _data = null;
            }
        }

        public class MCP23S17Exception : Exception
        {
            public MCP23S17Exception(string message, Exception inner = null)
                : base("MCP23S17: " + message, inner)
            {

            }
        }

        /*
         * Assert on Pins IEnumerable interface thus it can be used in a foreach statement
         */
        private class _PinArray : PinArray, IEnumerable, IDisposable
        {
            private readonly Pins[] _pins;

            public _PinArray(Pins[] pins)
            {
                _pins = pins;
            }

            public Pins this[int index]
            {
                get
                {
                    return _pins[index];
                }
            }

            public int Count
            {
                get
                {
                    return _pins.Length;
                }
            }

            public System.Collections.IEnumerator GetEnumerator()
            {
                // Enumerates in array order; _Bus supplies the pins lowest bit first.
                return _pins.GetEnumerator();
            }

            /*
             * This Dispose will not dispose the actual pins. Its strictly here for
             * being symetric with the _PortArray
             */
            public void Dispose()
            {

            }
        }

        /*
         * Assert on Port IEnumerable interface thus it can be used in a foreach statement
         * Implement IDisposable to aid bus reconfiguration
         */
        private class _PortArray : PortArray, IEnumerable, IDisposable
        {
            private readonly Port[] _ports;

            public _PortArray(Port[] ports)
            {
                _ports = ports;
            }

            public Port this[int index]
            {
                get
                {
                    return _ports[index];
                }
            }

            public int Count
            {
                get
                {
                    return _ports.Length;
                }
            }

            public System.Collections.IEnumerator GetEnumerator()
            {
             	return _ports.GetEnumerator();

            }

            /*
             * Clear all pins from bus  bindings, thay will restore bus to a state as if ports
             * was created individually.
             * 
             * Call this function with dispose pins set to true when a bus is done properly
             */
            public void Dispose()
            {
                Dispose(true);
            }

            /*
             * Clear all pins from bus bindings, thay will restore bus to a state as if ports
             * was created individually.
             * 
             * Call this function with dispose pins set to true when a bus is done properly
             */
            public void Dispose(bool disposePins)
            {
                // Clearing Bus lets each port join a new bus; disposing also removes it from the
                // chip's pin table.
                foreach (_Port p in _ports)
                {
                    p.Bus = null;
                    if (disposePins)
                    {
                        p.Dispose();
                    }
                }
            }
        }

        private class _Bus : Bus, IDisposable
        {
            private readonly MCP23S17 _ic;
            private readonly _PinArray _pins;
            private readonly _PortArray _ports;

            /// <summary>
            /// Mask has one bit per bus pin at its place in the chip word, and _shift is the bit
            /// number of the lowest pin. GPIO_3 to GPIO_5 give Mask 0x0038 and _shift 3.
            /// </summary>
            public readonly UInt16 Mask;
            protected readonly int _shift = 0;

            public event BusInterrupt OnInterrupt;
            /// <summary>
            /// Starts true, so a new bus reports interrupts as soon as a handler is attached.
            /// </summary>
            private bool _eni = true;

            public _Bus(MCP23S17 ic, params Port[] ports)
            {
                UInt16 icnt;
                UInt16 fmsk;
                Pins[] pins;
                Port[] ordp;
                Hashtable porp;

                _ic = ic;
                // This first array wraps the caller's order; it is replaced below by one sorted by
                // bit.
                _ports = new _PortArray(ports);

                /*
                 * Assert a few constrictions on specified pins
                 */
                if (ports.Length == 0)
                {
                    throw new MCP23S17Exception("Bus cannot be empty");
                }

                pins = new Pins[ports.Length];
                ordp = new Port[ports.Length];
                porp = new Hashtable();

                /*
                 * Add bus pin references and construct lookup table for port numbers
                 */
                for (icnt = 0; icnt < pins.Length; icnt++)
                {
                    // Keys are boxed UInt16, so the later Contains and indexer calls with the
                    // UInt16 fmsk match them.
                    porp.Add((UInt16)ports[icnt].Pin, ports[icnt]);
                }

                // Finds the lowest pin bit in use while counting the shift. The loop stops at
                // 0x8000, so a bus starting at GPIO_15 ends with fmsk 0x8000 and _shift 15.
                fmsk = 0x0001;
                for (; fmsk < 0x8000; fmsk <<= 1)
                {
                    if (porp.Contains(fmsk)) break;
                    _shift++;
                }

                // Walks upward one bit per port from the lowest pin, and any gap throws. Pins
                // GPIO_2 and GPIO_4 fail when 0x0008 is not found, since the Hashtable indexer
                // returns null for a missing key.
                for (int i = 0; i < ports.Length; i++)
                {
                    Port p = (Port)porp[fmsk];

                    if (p == null)
                    {
                        throw new MCP23S17Exception("Bus pins must be consecutive");
                    }

                    pins[i] = p.Pin;
                    ordp[i] = p;
                    Mask |= fmsk;
                    fmsk <<= 1;
                }

                // The ports join the bus only once it is known to be valid.
                foreach (_Port p in ordp)
                    p.Bus = this;

                _pins = new _PinArray(pins);
                _ports = new _PortArray(ordp);
                porp.Clear();
            }

            /*
             * Callbacks
             */
            public bool EnableInterrupts
            {
                get
                {
                    // Read and written under the chip lock, the same lock isr_worker holds when it
                    // calls _ISR.
                    lock (_ic._pins)
                    {
                        return _eni;
                    }
                }

                set
                {
                    lock (_ic._pins)
                    {
                        _eni = value;
                    }
                }
            }

            /*
             * Internal call, avoid to useuse
             */
            public void _ISR(UInt16 widemask, UInt16 widevalue, DateTime time)
            {
                // Copies the event delegate once, so the null check and the call use the same
                // handler list.
                BusInterrupt _h = this.OnInterrupt;

                if (_h != null && _eni)
                {
                    // Both words are cut to the bus pins and shifted down. With Mask 0x0038 and
                    // flags 0x0030, the handler gets 0x0006.
                    _h((UInt16)((widemask & Mask) >> _shift), (UInt16)((widevalue & Mask) >> _shift), time);
                }
            }

            /*
             * Virtual control arrays
             */
            public PinArray Pins
            {
                get
                {
                    return _pins;
                }
            }

            /*
             * Virtual control arrays
             */
            public PortArray Ports
            {
                get
                {
                    return _ports;
                }
            }

            /*
             * Retrieve number of pins in bus
             */
            public int Width
            {
                get
                {
                    return _pins.Count;
                }
            }

            /*
             * A short name provider, useful for debugging
             */
            public string Name
            {
                get
                {
                    // Built from the width alone, so two busses of equal width share a name.
                    return "Bus" + _pins.Count;
                }
            }

            public override string ToString()
            {
                return Name;
            }

            /*
             * This can be used to globally disable interrupts for this bus. Disable interrupts
             * will cancel any notification (having no effect) and avoid activation of the callbacks
             * setup in this bus
             */
            public bool InterruptsEnabled
            {
                get
                {
                    lock (_ic._pins)
                    {
                        return _eni;
                    }
                }

                set
                {
                    lock (_ic._pins)
                    {
                        _eni = value;
                    }
                }
            }

            public UInt16 Value
            {
                get
                {
                    lock (_ic._pins)
                    {
                        // Reads the live GPIO word on each call; nothing is cached.
                        return (UInt16)((_ic._Value & Mask) >> _shift);
                    }
                }

                set
                {
                    lock (_ic._pins)
                    {
                        // Read-modify-write: bits outside Mask are rewritten with their just-read
                        // levels. Value 5 on Mask 0x0038 sets bits 3 and 5 and clears bit 4, and
                        // bits of value beyond the width are dropped by the mask.
                        _ic._Value = (UInt16)((_ic._Value & ~Mask) | ((value << _shift) & Mask));
                    }
                }
            }

            public void BurstRead(UInt16[] data)
            {
                BurstRead(data, 0, data.Length);
            }

            public void BurstRead(UInt16[] data, int offset, int length)
            {
                lock (_ic._pins)
                {
                    // Every word of the burst is masked and shifted the same way as Value.
                    _ic._ReadWords(MCP23S17.GPIOA, data, offset, length, Mask, _shift);
                }
            }

            public void BurstRead(byte[] data)
            {
                BurstRead(data, 0, data.Length);
            }

            public void BurstRead(byte[] data, int offset, int length)
            {
                // Words are read into a temporary array and then cut to their low byte, so a bus
                // wider than 8 pins loses its upper bits here: 0x01FF becomes 0xFF.
                UInt16[] temp = new UInt16[length];
                int src, dst;

                BurstRead(temp, 0, length);

                /*
                 * Its not terribly efficient. Better a bad idea than a good plan
                 */
                src = 0;
                dst = offset;

                while (src < length)
                {
                    data[dst] = (byte)temp[src];
                    src++; dst ++;
                }
            }

            public void BurstWrite(UInt16[] data)
            {
                BurstWrite(data, 0, data.Length);
            }

            public void BurstWrite(UInt16[] data, int offset, int length)
            {
                lock (_ic._pins)
                {
                    _ic._WriteWords(MCP23S17.GPIOA, data, offset, length, Mask, _shift);
                }
            }

            public void BurstWrite(byte[] data)
            {
                BurstWrite(data, 0, data.Length);
            }

            public void BurstWrite(byte[] data, int offset, int length)
            {
                // Each byte widens to a word, and only Mask bits survive in _WriteWords.
                UInt16[] temp = new UInt16[length];
                int src, dst;

                /*
                 * Its not terribly efficient. Better a bad idea than a good plan
                 */
                src = 0;
                dst = offset;

                while (src < length)
                {
                    temp[src] = data[dst];
                    src++; dst++;
                }

                BurstWrite(temp, 0, length);
            }

            public void Dispose()
            {
                Dispose(true);
            }

            /*
             * This function utilize the Dispose function in pin and port arrays. This function
             * is only public available for symmetry with anything else.
             */
            public void Dispose(bool disposePins)
            {
                // The pin array's Dispose does nothing. The port array detaches every port and,
                // with disposePins, releases each one.
                lock (_ic._pins)
                {
                    _pins.Dispose();
                    _ports.Dispose(disposePins);
                }
            }
        }

        private abstract class _Port : Port, IDisposable
        {
            protected readonly MCP23S17 _ic;
            protected readonly Pins _pin;

            public _Bus _bus;

            public _Port(MCP23S17 ic, Pins pin)
            {
                if (ic._directinterface != null)
                {
                    throw new MCP23S17Exception("Cannot create port while direct interface claimed");
                }

                _ic = ic;
                _pin = pin;

                // Registration throws for a pin already taken before the subclass constructor
                // touches any register, so a duplicate leaves the chip unchanged.
                _ic._RegisterPort(this);
            }

            public Pins Pin
            {
                get
                {
                    return _pin;
                }
            }

            public string Name
            {
                get
                {
                    // The name is the pin's bit in hex, so GPIO_10 gives "Port0400".
                    return "Port" + ((UInt16)_pin).ToString("x4");
                }
            }

            public override string ToString()
            {
                return Name;
            }

            public virtual void Dispose()    //*it virtual implemented 
            {
                // Only deregisters; the pin's direction and other register bits stay as they were.
                lock (_ic._pins)
                {
                    _ic._DeregisterPort(this);
                }
            }

            public bool Value
            {
                get
                {
                    lock (_ic._pins)
                    {
                        // Level of this pin in a fresh GPIO read.
                        return (_ic._Value & (UInt16)Pin) != 0;
                    }
                }
            }

            public void BurstRead(bool[] values)
            {
                BurstRead(values, 0, values.Length);
            }

            public void BurstRead(bool[] values, int offset, int length)
            {
                UInt16[] temp = new UInt16[length];

                lock (_ic._pins)
                {
                    // The mask is the pin bit and the shift is 0, so each word is either 0 or the
                    // pin bit, which the loop turns into false or true.
                    _ic._ReadWords(GPIOA, temp, 0, length, (UInt16)Pin, 0);
                }

                int src = 0;
                int dst = offset;

                while (src < length)
                {
                    values[dst] = temp[src] != 0;
                    src++; dst ++;
                }
            }

            public Bus Bus
            {
                get 
                {
                    return _bus;
                }

                set
                {
                    // The cast throws InvalidCastException for a Bus that isn't a _Bus; null
                    // clears the link.
                    _bus = (_Bus)value;
                }
            }
        }

        private class _InputPort : _Port, InputPort
        {
            public _InputPort(MCP23S17 ic, Pins pin, PullupMode pullupMode, Polarity polarity, InterruptMode interruptMode) : base (ic, pin)
            {
                // Each step is a separate read-modify-write over SPI. The direction bit is set
                // first because the three setters below keep only bits of inputs.
                _ic._Inputs |= (ushort)pin;

                if (pullupMode == PullupMode.Pullup)
                {
                    _ic._InputsPullup |= (ushort)pin;
                }
                else
                {
                    _ic._InputsPullup &= (ushort)~(ushort)pin;
                }

                if (polarity == Polarity.ActiveLow)
                {
                    _ic._InputsActiveLow |= (ushort)pin;
                }
                else
                {
                    _ic._InputsActiveLow &= (ushort)~(ushort)pin;
                }

                // Interrupt ports pass a nonzero mode and plain input ports pass 0, so this
                // decides the pin's interrupt-enable bit.
                if (interruptMode != (ushort)0)
                {
                    _ic._InputsInterrupt |= (ushort)pin;
                }
                else
                {
                    _ic._InputsInterrupt &= (ushort)~(ushort)pin;
                }
            }
        }

        private class _InterruptPort : _InputPort, InterruptPort
        {
            public event PortInterrupt OnInterrupt;
            private bool _eni = true;
            /// <summary>
            /// Used only in software, by _ISR; the register setup is the same for every mode.
            /// </summary>
            public readonly InterruptMode _im;

            public _InterruptPort(MCP23S17 ic, Pins pin, PullupMode pullupMode, InterruptMode interruptMode, Polarity polarity)
                : base(ic, pin, pullupMode, polarity, interruptMode)
            {
                _im = interruptMode;
            }

            /*
             * Callbacks
             */
            public bool EnableInterrupts
            {
                get
                {
                    lock (_ic._pins)
                    {
                        return _eni;
                    }
                }

                set
                {
                    lock (_ic._pins)
                    {
                        _eni = value;
                    }
                }
            }

            public bool _ISR(DateTime time, bool value)
            {
                // value is the captured level. EdgeLow skips a high one, EdgeHigh skips a low one,
                // and EdgeBoth passes both. The return value tells isr_worker whether to notify
                // the port's bus.
                if ((value && _im != InterruptMode.EdgeLow) || (!value && _im != InterruptMode.EdgeHigh))
                {
                    PortInterrupt _h = this.OnInterrupt;

                    /*
                     * Interrupts can be disabled pr Port, yet by return value it can be avoided that
                     * Bus interrupts are generated.
                     */
                    if (_h != null && _eni)
                    {
                        _h(Pin, value, time);
                    }

                    // Returns _eni even when there is no handler, so a port with interrupts
                    // enabled but no subscriber still lets its bus be notified.
                    return _eni;
                }
                else
                {
                    // A filtered edge never reaches the bus.
                    return false;
                }
            }
        }

        private class _OutputPort : _Port, OutputPort
        {
            public _OutputPort(MCP23S17 ic, Pins pin, bool initialValue)
                : base(ic, pin)
            {
                // The port becomes an output before its first level is written; the pin's pullup,
                // polarity and interrupt bits are not touched.
                _ic._Inputs = (UInt16)(_ic._Inputs & ~((UInt16)Pin));
                Value = initialValue;
            }

            /// <summary>
            /// Hides Port.Value to add a setter; the getter still reads the live GPIO level of the
            /// pin.
            /// </summary>
            public new bool Value
            {
                get
                {
                    return base.Value;
                }

                set
                {
                    // Read-modify-write of the whole GPIO word under the chip lock, so two ports
                    // writing through this setter at once don't overwrite each other's bits.
                    lock (_ic._pins)
                    {
                        if (value)
                        {
                            _ic._Value = (UInt16)(_ic._Value | (UInt16)Pin);
                        }
                        else
                        {
                            _ic._Value = (UInt16)(_ic._Value & ~((UInt16)Pin));
                        }
                    }
                }
            }

            public void BurstWrite(bool[] values)
            {
                BurstWrite(values, 0, values.Length);
            }

            public void BurstWrite(bool[] values, int offset, int length)
            {
                UInt16[] temp = new UInt16[length];
                int src = 0;
                int dst = offset;

                while (src < length)
                {
                    // true becomes the pin bit and false becomes 0. _WriteWords then merges in the
                    // other pins' levels from one GPIO read taken before the burst.
                    temp[src] = (ushort)(values[dst] ? (UInt16)Pin : 0);
                    src++; dst ++;
                }

                lock (_ic._pins)
                {
                    _ic._WriteWords(GPIOA, temp, 0, length, (ushort)Pin, 0);
                }
            }
        }

        /// <summary>
        /// One queued interrupt: the flag word, the capture word and the time of the IRQ event.
        /// </summary>
        private class ISRData
        {
            public ushort imask;
            public ushort ivalue;
            public DateTime itime;
        }

        private void _RegisterPort(_Port port)
        {
            UInt16 Key = (UInt16)port.Pin;

            // Pins are compared by their bit value, so a second port on the same pin is refused
            // whatever its type.
            if (_pins.Contains(Key))
            {
                throw new MCP23S17Exception("Pin already in use: " + port.Name);
            }

            _pins[Key] = port;
        }

        private void _DeregisterPort(_Port port)
        {
            UInt16 Key = (UInt16)port.Pin;

            // Throws if the port was already removed, so disposing a port twice raises an
            // exception.
            if (!_pins.Contains(Key))
            {
                throw new MCP23S17Exception("Pin inconsistency detected: " + port.Name);
            }

            _pins.Remove(Key);
        }

        /// <summary>
        /// Holds the chip lock while reading INTFA and then INTCAPA, so no port register access
        /// falls between them.
        /// </summary>
        private void _irq_OnValueChanged(WeltaNor.Port sender, WeltaNor.Port.ValueChangedEventArgs e)
        {
            lock (_pins)
            {
                // A claimed direct interface gets the words synchronously here and the queue is
                // bypassed. No ports can exist then, so isr_worker would have nothing to dispatch.
                if (this._directinterface != null)
                {
                    _directinterface.ISR(_ReadWord(INTFA), _ReadWord(INTCAPA), e.BaseEvent.Date);
                    return;
                }

                // _iq has its own lock so the worker can dequeue without taking the chip lock.
                lock (_iq)
                {
                    _iq.Enqueue(new ISRData()
                    {
                        imask = _ReadWord(INTFA),
                        ivalue = _ReadWord(INTCAPA),
                        itime = e.BaseEvent.Date
                    });
                }
            }

            // Signalled after the locks are released. The AutoResetEvent stays set until the
            // worker next waits, so a wake-up isn't lost while the worker is busy.
            _isync.Set();
        }

        private void isr_worker()
        {
            // isrdata goes back to null after each event; that is how the loop tells an empty
            // queue from a dequeued item.
            ISRData isrdata = null;
            _Port port;

            // Records busses already called for the current event, so a bus with several flagged
            // pins gets one callback.
            Hashtable notified = new Hashtable();

            while (true)
            {
                /*
                 * Dequeue oldest action
                 */
                lock (_iq)
                {
                    if (_iq.Count > 0)
                    {
                        isrdata = (ISRData)_iq.Dequeue();
                    }
                }

                // The queue is checked before waiting, so events queued while the worker was busy
                // are handled without a fresh signal.
                if (isrdata == null)
                {
                    /*
                     * Wait with no resource lock for next dispatch
                     */
                    _isync.WaitOne();
                    continue;
                }
                
                UInt16 mask, i, j;

                i = 1;
                mask = isrdata.imask;

                // Walks the flag bits from bit 0 upward and stops once every set bit is handled;
                // flags 0x0012 visit 0x0002 and then 0x0010.
                while (mask != 0)
                {
                    if ((j = (ushort)(mask & i)) != 0)
                    {
                        mask &= (ushort)~i;

                        lock (_pins)
                        {
                            // j is a single UInt16 bit, matching the boxed keys of _pins; an
                            // unregistered pin gives null.
                            port = (_Port)_pins[j];

                            // Only exact _InterruptPort instances are dispatched; flagged plain
                            // inputs and outputs are skipped.
                            if (port != null && port.GetType().Equals(typeof(_InterruptPort)))
                            {
                                if (((_InterruptPort)_pins[j])._ISR(isrdata.itime, (isrdata.ivalue & j) != 0))
                                {
                                    if (port._bus != null)
                                    {
                                        if (!notified.Contains(port._bus))
                                        {
                                            // The bus gets the full flag and capture words and
                                            // masks them itself.
                                            port._bus._ISR(isrdata.imask, isrdata.ivalue, isrdata.itime);
                                        }

                                        notified[port._bus] = 1;
                                    }
                                }
                            }
                        }
                    }

                    i <<= 1;
                }


                /*
                 * Dispose ISRData object
                 */
                isrdata = null;
                // Cleared per event, so the next event can notify the same busses again.
                notified.Clear ();

                /*
                 * Sleep to allow other threads to run
                 */
                Thread.Sleep(1);
            }
        }

        /*
         * Low level SPI read or write functions for 16 bit registers
         */
        private void _WriteWord(byte reg, UInt16 data)
        {
            // The frame is opcode, register, high byte, low byte.
            byte[] exd = new byte[4];

            exd[0] = _opc_wr;
            exd[1] = reg;
            exd[2] = (byte)(data >> 8);
            exd[3] = (byte)(data & 0xff);

            _spi.Write(exd, 0, exd.Length);
        }

        private UInt16 _ReadWord(byte reg)
        {
            byte[] tmp = new byte[4];

            tmp[0] = _opc_rd;
            tmp[1] = reg;

            // Sends four bytes and stores the two reply bytes over tmp[2] and tmp[3], skipping the
            // two bytes clocked during the opcode and register.
            _spi.WriteRead(tmp, 0, 4, tmp, 2, 2, 2);

            // High byte first: replies 0x12 and 0x34 give 0x1234.
            return (UInt16)((tmp[2] << 8) + tmp[3]);
        }

        /*
         * Low level read or write functions for words that are only a part of the register
         */
        private void _WriteWords(byte reg, UInt16[] data, int offset, int length, UInt16 mask, int shift)
        {
            byte[] exd = new byte[2 + (2 * length)];
            // dck holds the levels of pins outside the mask, read once before the burst; every
            // word sent repeats them.
            UInt16 dck = (UInt16)(_Value & ~mask);
            UInt16 ddt;
            int i = 0;
            int j;

            for (j = 0; j < length; j ++)
            {
                // With mask 0x0038, shift 3, a current word of 0x0101 and data 5, the word sent is
                // 0x0129.
                ddt = (UInt16)(((data[j + offset] << shift) & mask) | dck);
                exd[2 + i] = (byte)(ddt >> 8);
                exd[3 + i] = (byte)(ddt & 0xff);
                i += 2;
            }

            exd[0] = _opc_wr;
            exd[1] = reg;

            _spi.Write(exd, 0, exd.Length);
        }

        private void _ReadWords(byte reg, UInt16[] data, int offset, int length, UInt16 mask, int shift)
        {
            length <<= 1;   //* length to octets
            byte[] exo = new byte[2 + length];
            byte[] exi = new byte[length];

            exo[0] = _opc_rd;
            exo[1] = reg;

            // The reply bytes are clocked after the opcode and register and land from exi[0].
            _spi.WriteRead(exo, 0, 2 + length, exi, 0, length, 2);

            int i = 0;
            int j = offset;
            while (i < length)
            {
                // Each byte pair becomes one word, masked and shifted down; replies 0x00 and 0xA8
                // with mask 0x0038 and shift 3 give 5.
                data[j] = (UInt16)((((exi[i] << 8) | exi[i + 1]) & mask) >> shift);
                i += 2;
                j ++;
            }
        }

        /*
         * Low level SPI read or write functions for 16 bit registers
         */

        private ushort _InputsActiveLow
        {
            get
            {
                return _ReadWord(IPOLA);
            }

            set
            {
                // Bits of output pins are dropped: with direction 0x00FF, a value of 0xFFFF is
                // written as 0x00FF. The direction is read back over SPI on every set.
                value &= _Inputs;
                _WriteWord(IPOLA, value);
            }
        }

        private ushort _InputsPullup
        {
            get
            {
                return _ReadWord(GPPUA);
            }

            set
            {
                // Same input-only masking as _InputsActiveLow.
                value &= _Inputs;
                _WriteWord(GPPUA, value);
            }
        }

        private ushort _InputsInterrupt
        {
            get
            {
                return _ReadWord(GPINTENA);
            }

            set
            {
                value &= _Inputs;
                _WriteWord(GPINTENA, value);
            }
        }

        /// <summary>
        /// A set bit makes the pin an input; input ports set their bit and output ports clear it.
        /// </summary>
        private UInt16 _Inputs
        {
            get
            {
                return _ReadWord(IODIRA);
            }

            set
            {
                _WriteWord(IODIRA, value);
            }
        }

        /// <summary>
        /// Reads the GPIO word on every get. The setter writes the whole word, so callers must
        /// merge in the other pins' bits first.
        /// </summary>
        private UInt16 _Value
        {
            get
            {
                UInt16 value = _ReadWord(GPIOA);
                return value;
            }

            set
            {
                _WriteWord(GPIOA, value);
            }
        }

        /*
         * Three wire bus GPIO does not require any close protocol.
         */
        public void Dispose()
        {
            Hashtable bl;

            // The lock is reentrant, so the port and bus Dispose calls below can take it again.
            lock (_pins)
            {
                if (_irq != null)
                {
                    _iwt.Abort();
                    _irq.Dispose();
                }

                bl = new Hashtable();

                // Iterates over a copy because each port's Dispose removes it from _pins, and
                // changing a Hashtable while enumerating it throws.
                foreach (_Port p in new ArrayList(_pins.Values))
                {
                    if (p._bus == null)
                    {
                        p.Dispose();
                    }
                    else
                    {
                        // Busses are collected in a table so each is disposed once, however many
                        // of its ports are found.
                        bl [p._bus] = true;
                    }
                }

                foreach (_Bus b in bl.Keys)
                {
                    b.Dispose(true);
                }

                _pins.Clear();
            }
        }

        /// <summary>
        /// Gives raw word access to the chip registers, with no masking and no port bookkeeping.
        /// </summary>
        private class _DirectInterface : DirectInterface
        {
            private MCP23S17 _ic;

            public event DirectInterrupt OnInterrupt;

            public _DirectInterface (MCP23S17 ic)
            {
                _ic = ic;

                // Direction and input settings are reset when the interface is claimed, and again
                // on Dispose.
                _Reset();
            }

            public DataBuffer CreateDataBuffer(ushort[] data)
            {
                return new _DataBuffer(data);
            }

            public DataBuffer CreateDataBuffer(byte[] data)
            {
                return new _DataBuffer(data);
            }

            public DataBuffer CreateDataBuffer(int length)
            {
                return new _DataBuffer(length);
            }

            /// <summary>
            /// Called by _irq_OnValueChanged with the chip lock held, on the IRQ event's thread
            /// rather than the worker.
            /// </summary>
            public void ISR(UInt16 mask, UInt16 value, DateTime time)
            {
                DirectInterrupt _h = this.OnInterrupt;

                if (_h != null)
                {
                    _h(mask, value, time);
                }
            }

            private void _Reset()
            {
                // Inputs is set first, since the other setters mask with the direction word;
                // writing 0 is unaffected by that mask.
                this.Inputs = 0xffff;
                this.InputsActiveLow = 0;
                this.InputsInterrupt = 0;
                this.InputsPullup = 0;
            }

            public UInt16 Value
            {
                get
                {
                    return _ic._Value;
                }

                set
                {
                    _ic._Value = value;
                }
            }

            public UInt16 Inputs
            {
                get
                {
                    return _ic._Inputs;
                }

                set
                {
                    _ic._Inputs = value;
                }
            }

            public UInt16 Outputs
            {
                get
                {
                    // Complement of the direction word: IODIR 0xFF00 reads as Outputs 0x00FF.
                    return (ushort)~_ic._Inputs;
                }
                set
                {
                    _ic._Inputs = (ushort)~value;
                }
            }

            public UInt16 InputsActiveLow
            {
                get
                {
                    return _ic._InputsActiveLow;
                }
                set
                {
                    _ic._InputsActiveLow = value;
                }
            }

            public UInt16 InputsInterrupt
            {
                get
                {
                    return _ic._InputsInterrupt;
                }
                set
                {
                    _ic._InputsInterrupt = value;
                }
            }

            public UInt16 InputsPullup
            {
                get
                {
                    return _ic._InputsPullup;
                }
                set
                {
                    _ic._InputsPullup = value;
                }
            }

            public void Dispose()
            {
                lock (_ic._pins)
                {
                    _Reset();
                    // Releasing the claim lets ports be created again.
                    _ic._directinterface = null;
                }
            }

            public void WriteData(DataBuffer db)
            {
                WriteData(db, 0, db.Length);
            }

            public void WriteData(DataBuffer db, int offset, int length)
            {
                // Casts to the driver's own buffer type; a DataBuffer from elsewhere throws
                // InvalidCastException.
                byte[] data = ((_DataBuffer)db)._data;

                // Word offset and length become byte counts; word k sits at bytes 2k+2 and 2k+3.
                offset <<= 1;
                length <<= 1;

                // The two bytes just before word offset (the header, or word offset-1) are
                // borrowed for the opcode and register and restored afterwards, so the buffer ends
                // unchanged. Offset 1 borrows word 0's bytes.
                byte saveopc = data[offset];
                byte saveadr = data[offset + 1];

                data[offset] = _ic._opc_wr;
                data[offset + 1] = GPIOA;

                // Sends 2 + length bytes and reads nothing back.
                _ic._spi.WriteRead(data, offset, 2 + length, null, 0, 0, 0);

                data[offset] = saveopc;
                data[offset + 1] = saveadr;
            }

            public void ReadData(DataBuffer db, int offset, int length)
            {
                byte[] data = ((_DataBuffer)db)._data;

                offset <<= 1;
                length <<= 1;

                // The transfer always starts at the header; 2 + length bytes are clocked and the
                // replies land from word offset onward.
                data[0] = _ic._opc_rd;
                data[1] = GPIOA;

                _ic._spi.WriteRead(data, 0, 2 + length, data, 2 + offset, length, 2);
            }

            public void ReadData(DataBuffer db)
            {
                ReadData(db, 0, db.Length);
            }
        }
    }
}
