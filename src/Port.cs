using System;
using System.Threading;

namespace WeltaNor
{
	/// <summary>
    /// Port is the primary class of the Framework; it provides access to a pin's value, as well as events triggered due input changes.
	/// </summary>
    /// <remarks>
    /// Port is abstract and cannot be instatiated directly. The three child classes initiates the 
    /// port as InputPort or OutputPort, or as a Property.
    /// </remarks>
    public abstract class Port : IDisposable
    {
        /// <summary> Setting determines when the event OnValueChanged will trigger. </summary>
        public enum Trigger
        {
            Disabled = 0x00, 
            Toggle = 0x01,
            ToggleUp = 0x02,
            ToggleDown = 0x03
        }
        /// <summary>
        /// Returns the current value of the port.
        /// </summary>
        public bool Read()
        {
            return Value;
        }

        /// <summary>
        /// Reference to the Device, for internal use
        /// </summary>
        protected readonly Device _ppu;
        private Trigger _trigger;

        /// <summary>
        /// Common name for the port, for information and debug use
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// Gpio pin number [0x0000..0x80]
        /// </summary>
        public readonly Device.Pin pin;

        /// <summary>
        /// Bit mask of the pin
        /// </summary>
        public readonly byte Mask;

        internal Port(Device.Pin pin, Trigger eventTrigger, bool defaultValue, string name)
        {
            this._ppu = Device.Current;
            this._trigger = eventTrigger;
            this.pin = pin;
            // Mask is the low byte of the pin value.
            this.Mask = (byte)(((int)pin) & 0xff);
            this.Name = (name != null) ? name : this.GetType().Name;
            if (this.Mask == 0)
            {
                // This is an exact type test, so a class derived from PropertyPort is also
                // rejected.
                if (!this.GetType().Equals(typeof(Property.Property.PropertyPort))) throw new PPException(String.Format("The port named '{0}' cannot be used with GPIO", this.Name));

                // The cast keeps only the low byte of the XOR.
                this.Mask = (byte)(0xff ^ (int)pin);
            }
            // The port is registered only after Mask and Name are set.
            _ppu.RegisterPort(this, defaultValue);
        }
        
        // Delegate to spread to port used with InputPort events
        
        internal void OnGpioChanged(Device.GpioChangedEventArgs e)
        {
            if (OnValueChangedEvent!=null && _trigger!=Trigger.Disabled)
            {
                // Toggle always fires. ToggleUp fires when the new Value is true (false ^ true),
                // and ToggleDown when it is false (true ^ false).
                if (_trigger == Trigger.Toggle || ((_trigger != Trigger.ToggleUp) ^ Value))
                {
                    OnValueChangedEvent?.Invoke(this, new ValueChangedEventArgs(Value, e));
                }
            }
        }

        /// <summary>
        /// Event args class for OnValueChanged
        /// </summary>
        public class ValueChangedEventArgs
        {
        	/// <summary>
        	/// Value after a ticking
        	/// </summary>
            public readonly bool Value;
        	/// <summary>
        	/// Reference to reason event
        	/// </summary>
            public readonly Device.GpioChangedEventArgs BaseEvent;
            internal ValueChangedEventArgs(bool value, Device.GpioChangedEventArgs e)
            {
                this.Value = value;
                this.BaseEvent = e;
            }
        }

        public delegate void ValueChanged(Port sender, ValueChangedEventArgs e);
        private ValueChanged OnValueChangedEvent;

        /// <summary>
        /// Used to detect changes in the port's input value
        /// </summary>
        public event ValueChanged OnValueChanged
        {
            add
            {
                ValueChanged expected;
                ValueChanged current = OnValueChangedEvent;
                do
                {
                    expected = current;
                    ValueChanged additional = (ValueChanged)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange<ValueChanged>(ref OnValueChangedEvent, additional, expected);
                } while (!ReferenceEquals(current, expected));
            }
            remove
            {
                ValueChanged expected;
                ValueChanged current = OnValueChangedEvent;
                do
                {
                    expected = current;
                    ValueChanged ev = (ValueChanged)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange<ValueChanged>(ref OnValueChangedEvent, ev, expected);
                } while (!ReferenceEquals(current, expected));
            }
        }

        internal bool Value
        {
            // The value comes from the device's GpioMask under its lock, not from a fresh read.
            get { lock (_ppu._sync) return ((_ppu.GpioMask & this.Mask)!=0); }
        }

        private bool disposed;
		~Port()
		{
			this.Dispose();
		}

		public void Dispose()
		{
            if (disposed) return;
            // Handlers are cleared before deregistering, so subscribers get no further events.
            OnValueChangedEvent = null;
			_ppu.DeregisterPort(this);
			disposed = true;
		}

        /// <summary>
        /// Groups several pins into a bus that is read and written as one value
        /// </summary>
        public class Bus : IDisposable
        {
            private readonly Device _ppu;
            /// <summary>
            /// _bits[i] is the pin mask for bus bit i, so pins[0] becomes the least significant
            /// bit.
            /// </summary>
            private readonly byte[] _bits; // used to de/mux the bus
            private readonly byte _mask;
            private readonly int _width;

            public delegate void BusChanged(object sender, BusChangedEventArgs e);
            private BusChanged OnBusChangedEvent;
            protected bool disposed;

            public event BusChanged OnBusChanged
            {
                add
                {
                    BusChanged expected;
                    BusChanged current = OnBusChangedEvent;
                    do
                    {
                        expected = current;
                        BusChanged additional = (BusChanged)Delegate.Combine(expected, value);
                        current = Interlocked.CompareExchange<BusChanged>(ref OnBusChangedEvent, additional, expected);
                    } while (!ReferenceEquals(current, expected));
                }
                remove
                {
                    BusChanged expected;
                    BusChanged current = OnBusChangedEvent;
                    do
                    {
                        expected = current;
                        BusChanged ev = (BusChanged)Delegate.Remove(expected, value);
                        current = Interlocked.CompareExchange<BusChanged>(ref OnBusChangedEvent, ev, expected);
                    } while (!ReferenceEquals(current, expected));
                }
            }

            public Bus(params Device.Pin[] pins)
            {
                this._ppu = Device.Current;
                this._width = pins.Length;
                this._bits = new byte[this._width];
                for (int i = 0; i < this._width; i++)
                {
                    // Only the low byte of the pin value is kept; a pin whose low byte is zero
                    // adds nothing to _mask.
                    this._bits[i] = (byte)pins[i];
                    this._mask |= (byte)pins[i];
                }
                // The device event holds a reference to this bus, so it is not collected while the
                // device lives. Call Dispose to unsubscribe.
                _ppu.OnGpioChanged += new Device.GpioChanged(_ppu_OnGpioChanged);
            }

            private void _ppu_OnGpioChanged(object sender, Device.GpioChangedEventArgs e)
            {
                if (disposed) return;
                
                
                // Changes on pins outside the bus raise no event.
                byte change = (byte)(e.GpioDiffMask & _mask);
                if (change == 0) return;

                if (OnBusChangedEvent != null)
                {
                    // Both the value and the diff are mapped to bus bit positions. For bits {0x04,
                    // 0x01}, GpioMask 0x05 gives 3 and diff 0x01 gives 2.
                    OnBusChangedEvent?.Invoke(this, new BusChangedEventArgs(Assemble(e.GpioMask), Assemble(change)));
                }
            }
            
            /// <summary>
            /// Since 1 &lt;&lt; i is cut to a byte, only the first 8 bus bits can appear in the
            /// result.
            /// </summary>
            private byte Assemble(byte value8)
            {
                byte r = 0;
                for (int i = 0; i < this._width; i++)
                {
                    if ((value8 & _bits[i]) != 0) r |= (byte)(1 << i);
                }
                return r;
            }

            /// <summary>
            /// Returns the bit mask that represent a specific instance of the Device.Pin type
            /// </summary>
            public byte PinMask(Device.Pin pin)
            {
                // Returns 0 for a pin not on the bus; for a repeated pin, the first position wins.
                for (int i = 0; i < this._bits.Length; i++)
                {
                    if (_bits[i] == (int)pin) return (byte)(1 << i);
                }
                return 0;
            }

            /// <summary>
            /// Get the width of the bus
            /// </summary>
            public int Width
            {
                get { return this._width; }
            }

            /// <summary>
            /// The current signals expressed in 2^Width bits
            /// </summary>
            /// <remarks>Use this property when working with the content of a bus</remarks>
            public byte Value
            {
                get
                {
                    return this.Assemble(this._ppu.ReadGPIO());
                }
                set
                {
                    // This is the inverse of Assemble; bits of value at or above Width are
                    // ignored. For bits {0x04, 0x01}, value 2 sets 0x01 and clears 0x04.
                    byte v = 0;
                    byte t = 1;

                    for (int i = 0; i < this._width; i++)
                    {
                        if ((value & t) != 0) v |= this._bits[i];
                        t <<= 1;
                    }

                    // Pins outside the bus are neither set nor cleared. Both halves go to one
                    // AlterGPIO call under the device lock.
                    lock (_ppu._sync)
                    {
                        byte set = (byte)(v & this._mask);
                        byte unset = (byte)(~v & this._mask);
                        this._ppu.AlterGPIO(set, unset);
                    }
                }
            }

            /// <summary> Use OnBusChanged event with class BusChangedEventArgs </summary>
            public class BusChangedEventArgs : EventArgs
            {
            	/// <summary>
            	/// Date of this event from the event class
            	/// </summary>
                public readonly DateTime Date;
            	/// <summary>
            	/// A bit mask telling which bits of the bus changed
            	/// </summary>
                public readonly byte DiffMask;
            	/// <summary>
            	/// Current value of the bus
            	/// </summary>
            	public readonly byte Value;
                internal BusChangedEventArgs(byte value, byte diffmask)
                {
                    // The date is stamped when the event args are built, not when the device
                    // reported the change.
                    this.Date = DateTime.Now;
                    this.DiffMask = diffmask; this.Value = value;
                }
            }

            /// <summary> POV write operation; works the same as setting bus.Value </summary>
            public void Write(byte value) { this.Value = value; }
            /// <summary> POV read operation; works the same as using bus.Value </summary>
            public byte Read() { return this.Value; }

            ~Bus()
            {
                this.Dispose();
            }
            /// <summary>
            /// This only unsubscribes from the device; the pin levels stay as they are.
            /// </summary>
            public virtual void Dispose()
            {
                if (disposed) return;
                _ppu.OnGpioChanged -= new Device.GpioChanged(_ppu_OnGpioChanged);
                disposed = true;
            }
        }
    }
}
