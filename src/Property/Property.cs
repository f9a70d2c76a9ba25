using System;
using System.Threading;

namespace WeltaNor.Property
{
    /// <summary>
    /// Semantic wrapper of a OutputPort port instance. Use Property.OnValueChanged to implement various device behavior.
    /// </summary>
    public abstract class Property : IDisposable
    {
        /// <summary> Contains a reference to Device.Current which identifies the used device. </summary>
        protected readonly Device _ppu;
        /// <summary> The pin the property is bound to. </summary>
        protected readonly Device.Pin _pin;

        /// <summary>
        /// A null port means the property is disabled; Enabled tests exactly this.
        /// </summary>
        private PropertyPort _port;
        /// <summary> Adds or removes the entries of the property in the given profile, depending on whether it is enabled or disabled.</summary>
        internal abstract void Modify(ProfileManager.Profile profile, bool enable);

        /// <summary>
        /// The device is captured once at construction.
        /// </summary>
        internal Property(Device.Pin pin)
        {
            this._ppu = Device.Current;
            this._pin = pin;
        }

        public delegate void ValueChanged(Property sender, WeltaNor.Port.ValueChangedEventArgs e);
        private ValueChanged OnValueChangedEvent;

        /// <summary>
        /// Primary event - indicates a change in value, that is a rising or falling flank.
        /// </summary>
        public event ValueChanged OnValueChanged
        {
            // This is a lock-free add. It retries until no other thread replaced the handler
            // between the read and the swap.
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
                    ValueChanged remaining = (ValueChanged)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange<ValueChanged>(ref OnValueChangedEvent, remaining, expected);
                } while (!ReferenceEquals(current, expected));
            }
        }

        /// <summary>
        /// Gets or sets a the enabled status of the property.
        /// </summary>
        public bool Enabled
        {
            get { lock (_ppu._sync) return (_port != null); }
            set
            {
                lock (_ppu._sync)
                {
                    // Asking for the current state returns early, so the profile is not modified
                    // or applied twice.
                    if (value == (_port != null)) return;

                    if (value)
                    {
                        // The port is named after the concrete property type. PropertyPort is the
                        // only type allowed a pin whose low byte is zero.
                        _port = new PropertyPort(this._pin, GetType().Name);
                        _port.OnValueChanged += new Port.ValueChanged(_port_OnValueChanged);
                    }
                    else
                    {
                        // The handler is removed before disposal so the disposed port raises
                        // nothing more here.
                        _port.OnValueChanged -= new Port.ValueChanged(_port_OnValueChanged);
                        _port.Dispose();
                        _port = null;
                    }

                    // The current profile is modified and applied after the port change, always
                    // inside the device lock.
                    WeltaNor.ProfileManager.Profile p = _ppu.ProfileManager.Profiles.Current;
                    this.Modify(p, value);
                    p.Apply();
                }
            }
        }
        /// <summary>
        /// The port's event is forwarded with this property as sender and the same event args.
        /// </summary>
        private void _port_OnValueChanged(WeltaNor.Port sender, Port.ValueChangedEventArgs e)
        { // need to propagate the event ...  in this case OnValueChangedEvent

            OnValueChangedEvent?.Invoke(this, e);
        }

        private bool disposed;
        ~Property()
		{
			this.Dispose();
		}
		/// <summary>
		/// This releases only the port; the profile entries made by Modify are left as they are.
		/// </summary>
		public void Dispose()
		{
            if (disposed) return;
            if (_port != null)
            {
			    _port.Dispose();
            }
			disposed = true;
		}

        /// <summary>
        /// Event args class for value changes of a property
        /// </summary>
        public class ValueChangedEventArgs
        {
            /// <summary>
            /// Value after the change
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

        /// <summary>
        /// Output port used internally by a property
        /// </summary>
        internal class PropertyPort : OutputPort
        {
            /// <summary>
            /// A toggle trigger raises the event on every change, in either direction.
            /// </summary>
            public PropertyPort(Device.Pin pin, string name)
                : base(pin, false, Port.Trigger.Toggle, name)
            {
            }
        }
    }
}
