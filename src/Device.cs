/*
 * Drives one USB board through fixed-size packets. The constructor opens the board through the
 * base class, builds a ProfileManager and the option properties, then starts a Sampler. On each
 * timer tick the Sampler reads the full status packet and, when masked GPIO bits change, raises
 * OnGpioChanged, notifies registered ports and can beep. ApplyProfile turns a profile's masks and
 * baud rate into a configuration packet and rewrites the board only when bytes 5 to 10 differ from
 * what the board reports. Request and reply pairs are made under the shared _sync lock, so sampler
 * ticks, EEPROM byte transfers and configuration reads do not interleave.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using System.IO.Ports;
using System.Management;
using System.IO;

namespace WeltaNor
{
    public sealed class Device : PPHID
    {
        #region Constructor
        /// <summary>
        /// Upper bound for the constructor's refreshRateHz; the Sampler's SampleRate setter accepts
        /// up to 1000 Hz when the rate is changed later.
        /// </summary>
        public const int MaxRefreshRateHz     =   500;    
        public const int DefaultRefreshRateHz =   500;
        public const int DefaultBaudrate      = 38400;

        private static Device _current=null;
        private static object _cursync = new object();
        /// <summary>
        /// Creates a Device on first read when none exists; every constructor assigns _current, so
        /// afterwards this returns the most recently constructed Device.
        /// </summary>
        public static Device Current {
            get {
                lock(_cursync) {
                    if(_current == null) {
                        _current = new Device();
                    }
                }
                return _current;
            }
            internal set { _current = value; }
        }

        /// <summary>
        /// Constructs and intializes a new WeltaNor V1 instance.
        /// </summary>
        public Device(int refreshRateHz=MaxRefreshRateHz, bool asyncEvents=false) : base(0x04d8,0xF7EB,0x0011)
        {
           // Rates above 500 Hz are rejected; the base constructor has already opened the board, so
           // it is let go again.
           if(refreshRateHz > MaxRefreshRateHz) {
                base.Dispose();
                throw new PPException(String.Format("Sample rate exceed maximum of {0}", MaxRefreshRateHz));
            }
            
            Device._current = this;
            
            // _ports and the mask stack must exist before the sampler starts, because each tick
            // reads _ports.Count and notifications enumerate it.
            _ports = new Dictionary<byte,WeltaNor.Port>(8);
            _isr_mask_stack = new Stack<byte>();

            this.ProfileManager = new ProfileManager(this);

            SSPND            = new Property.SSPND();
            USBCFG           = new Property.USBCFG();
            RxLed            = new Property.RxLed();
            TxLed            = new Property.TxLed();
            HwFlowControl    = new Property.HwFlowControl();
            InvertUartLogic  = new Property.InvertUartLogic();

            // Created last: the Sampler constructor reads GPIO from the device for its first mask,
            // and Start begins timer ticks that call back into this object.
            _sampler = new Sampler(this, refreshRateHz, asyncEvents);
            _sampler.Start();
        }
	
        /// <summary>
        /// The sampler's timer is disposed first, then every registered port, then the base device.
        /// </summary>
        public override void Dispose() {
            if(disposed != null)
                return;

            if(_sampler != null) {
                _sampler.Dispose();
                _sampler = null;
            }

            // Ports are disposed from a copied list, so a port that deregisters itself does not
            // change the dictionary while it is enumerated; Monitor locks are reentrant, so
            // DeregisterPort can lock _ports again on the same thread.
            List<Port> list;
            lock(_ports) {
                list = new List<Port>();
                foreach(Port port in _ports.Values) {
                    list.Add(port);
                }
                foreach(Port port in list) {
                    port.Dispose();
                }
            }

            base.Dispose();
        }

        ~Device() {
            Dispose();
        }

		/// <summary>
		/// Beep frequency in Hz for each GPIO bit, indexed by bit number 0 to 7 and used by
		/// GpioDiffBeep.
		/// </summary>
		private int[] _beep_keys = {
            82,     // #41,  E2
            110,    // #45,  A2
            147,    // #50,  D3
            196,    // #55,  G3
            247,    // #60,  B3
            330,    // #64,  E4
            600,
            800
		};
        #endregion

        #region Properties
        /// <summary>
        /// Reads 0 once Dispose has cleared the sampler; only bits set here let a GPIO change raise
        /// notifications (see sample_Tick).
        /// </summary>
        public byte GpioChangedEventMask { 
            get { return _sampler != null ? _sampler.GpioIsrMask : (Byte)0; }
            set { _sampler.GpioIsrMask = value; }
        }
        /// <summary>
        /// Measured from timestamped ticks, so it can differ from SampleRate, which is only the
        /// rate the timer period implies.
        /// </summary>
        public double AverageSampleRate { get { return _sampler.AverageSampleRate; } }
        /// <summary>
        /// Goes through the Sampler's clamping, so reading back may not give the value written: 300
        /// becomes a 3 ms period and reads as 333.
        /// </summary>
        public int SampleRate { 
            get { return _sampler.SampleRate; }
            set { _sampler.SampleRate = value; }
		}
        public bool BeepEnabled { get; set; }
        /// <summary>
        /// Sounds one 1 ms beep per changed bit, lowest bit first; a diff of 0x05 sounds
        /// _beep_keys[0] and then _beep_keys[2].
        /// </summary>
        private void GpioDiffBeep(byte giodiff) {
			int bit=0x01;
			for(int i=0;i<8;i++) {
				if((giodiff&bit) != 0)
					System.Console.Beep( _beep_keys[i], 1);
				bit <<= 1;
			}
		}
		#endregion

	  #region Device
        /// <summary>
        /// Get the name of the current active device configuration.
        /// </summary>
        public string Name { get { return this.ProfileManager.Profiles.Current.Name;  } }

        internal static readonly byte[] _altxmask = {
            1<<7, 1<<6,      0,      0,      0,      0, 1<<3 ,1<<2
        };

        /// <summary>
        /// Performs a fresh device read on every access rather than returning a cached value.
        /// </summary>
        internal byte GpioMask { get { return ReadGPIO();  } }

		/// <summary>
		/// Changes the ISR's GPIO change mask setting and adds a copy of the current setting to the top of the mask stack.
		/// </summary>
		public void PushISRMask( byte new_isr_mask ) {
			// The old mask is saved before it is replaced, so PopISRMask restores masks in reverse
			// push order; pushes and pops are meant to be paired.
			_isr_mask_stack.Push( _sampler.GpioIsrMask );
			_sampler.GpioIsrMask = new_isr_mask;
		}
		public void PopISRMask() {
        	// On an empty stack it throws PPException and leaves the current mask as it is.
        	if(_isr_mask_stack.Count > 0) {
				_sampler.GpioIsrMask = _isr_mask_stack.Pop();
			} else {
				throw new PPException("ISR mask stack underflow");
			}
		}

        /// <summary>
        /// Claims a pin for a port, keyed by its bit mask, then updates the current profile's
        /// direction and default-output masks and applies the profile.
        /// </summary>
        internal void RegisterPort(Port port, bool defaultValue) {
            // This is an exact type match: only InputPort itself counts as input, and any other
            // type, a subclass included, is treated as output.
            bool isinput = port.GetType().Equals(typeof(InputPort));

            lock(_ports) {
                Port old_port;
                // The duplicate check runs before the PropertyPort skip, so a PropertyPort is also
                // refused when its pin is already held, yet a PropertyPort never enters _ports.
                if(_ports.TryGetValue(port.Mask, out old_port)) {
                    throw new PPException(String.Format("The pin {0} is already in use for {1}", port.pin, old_port.Name));
                }
                if(port.GetType().Equals(typeof( Property.Property.PropertyPort ))) {
                    // Skip registration
                    return;
                }
                _ports.Add(port.Mask, port);
            }

            // Profile updates run outside the lock. For mask 0x04, an input sets bit 2 of
            // GpioDirMask; an output clears that bit and sets or clears bit 2 of GpioDefMask from
            // defaultValue.
            var profile = ProfileManager.Profiles.Current;
            if(isinput) {
                profile.GpioDirMask |= port.Mask;    
            } else {
                profile.GpioDirMask &= (byte)~port.Mask;    
            }
            if(!isinput) {
                if(defaultValue) {
                    profile.GpioDefMask |= port.Mask; 
                } else {
                    profile.GpioDefMask &= (byte)~port.Mask; 
                }
            }
            profile.Apply();
        }

        internal void DeregisterPort(Port port) {
            lock(_ports) {
                // Only the port that holds the pin lets it go; a refused port never held it.
                Port owner;
                if(_ports.TryGetValue(port.Mask, out owner) && owner == port)
                    _ports.Remove(port.Mask);
            }
        }

        #region Baud / serial
        /// <summary>
        /// Created under _sync on first access with the current Baudrate, 8 data bits, no parity
        /// and one stop bit. If no matching COM port is found it returns null and searches again on
        /// the next access. Once created, the same object is returned with the baud rate it was
        /// built with.
        /// </summary>
        public SerialPort SerialPort {
            get {
		        lock(_sync) {
                    if(_serialport == null) {
                        var p = ComPortName;
                        if(p != null) {
                            _serialport = new SerialPort(p, this.Baudrate, Parity.None, 8, StopBits.One);
                        }
                    }
                }
                return _serialport;
            }
        }

        /// <summary>
        /// The shorter overloads fill missing masks with 0 and the baud rate with DefaultBaudrate
        /// (38400).
        /// </summary>
        public void Configure(byte gpio_dir_mask) {
            Configure(gpio_dir_mask, 0, 0, 0, DefaultBaudrate);
        }

        public void Configure(byte gpio_dir_mask, byte alt_func_mask) {
            Configure(gpio_dir_mask, alt_func_mask, 0, 0, DefaultBaudrate);
        }

        public void Configure(byte gpio_dir_mask, byte alt_func_mask, byte defaultout_mask) {
            Configure(gpio_dir_mask, alt_func_mask, defaultout_mask, 0, DefaultBaudrate);
        }

        public void Configure(byte gpio_dir_mask, byte alt_func_mask, byte defaultout_mask, byte alt_options_mask) {
            Configure(gpio_dir_mask, alt_func_mask, defaultout_mask, alt_options_mask, DefaultBaudrate);
        }

        /// <summary>
        /// Replaces all four masks and the baud rate of the current profile, overwriting any
        /// direction or default bits that RegisterPort set, then applies the profile.
        /// </summary>
        public void Configure(byte gpio_dir_mask, byte alt_func_mask, byte defaultout_mask, byte alt_options_mask, int baudrate) {
            var profile = this.ProfileManager.Profiles.Current;
            profile.GpioDirMask = gpio_dir_mask;
            profile.GpioAltMask = alt_func_mask;
            profile.GpioDefMask = defaultout_mask;
            profile.GpioOptMask = alt_options_mask;
            profile.Baudrate    = baudrate;
            profile.Apply();
        }

        /// <summary>
        /// Both conversions use integer division, so a round trip can change the rate: 38400 gives
        /// 12000000/38400 = 312, minus 1 is 311, and 311 gives 12000000/312 = 38461.
        /// </summary>
        internal static int DivisorFromBaudrate(int baudrate) { return (12000000/baudrate)-1; }
        internal static int BaudrateFromDivisor(int divisor) { return 12000000/(divisor+1); }

		/// <summary>
		/// Stores the divisor big-endian in byte 9 (high) and byte 10 (low); 311 = 0x0137 gives
		/// 0x01 and 0x37.
		/// </summary>
		private void SetDivisor(byte[] pkt, int baudrate) {
				int d = DivisorFromBaudrate(baudrate);
				pkt[9] = (byte)(d >> 8);
				pkt[10] = (byte)(d & 0xff);
		}
		/// <summary>
		/// Reverses SetDivisor for a packet read back from the board.
		/// </summary>
		private int GetBaudrate(byte[] pkt) {
				int d = (pkt[9]<<8) + pkt[10];
				return BaudrateFromDivisor(d);
		}

		/// <summary>
		/// Gets or sets the UART speed configured as baud rate. 
		/// </summary>
		public int Baudrate {
			// After a configuration change this is the rounded rate that ApplyProfile writes back
			// into the profile.
			get { return this.ProfileManager.Profiles.Current.Baudrate; }
			// Setting it applies the whole current profile under _sync, not only the divisor.
			set {
					lock(_sync) {
						var profile = this.ProfileManager.Profiles.Current;
                        profile.Baudrate = value;
						profile.Apply();
				}
			}
		}

        /// <summary>
        /// Queries WMI on every read for serial ports whose Status is OK. It returns the DeviceID
        /// of the first one whose PnP ID contains the same two IDs passed to the base constructor,
        /// or null if none matches.
        /// </summary>
        public string ComPortName {
            get {
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort WHERE Status='OK'"); 
                var pnpid = @"USB\VID_04D8&PID_F7EB&";
                foreach (ManagementObject port in searcher.Get()){
                    if (port.GetPropertyValue("PnPDeviceID").ToString().Contains(pnpid)) {
                        return port.Properties["DeviceID"].Value.ToString();
                    }
                }
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Compares bytes 5 to 10 (the four masks and the two divisor bytes) with a fresh ReadAll
        /// reply, under _sync. On the first mismatch it sets the command byte to 0x10 and writes
        /// the packet before returning true; if all bytes match it returns false without writing.
        /// </summary>
        private bool DiffersFromCurrentConfig(byte[] pkt) {
            lock(_sync) {
                var cur = ReadAll();
                for(int i=5;i<=10;i++) {
                    if(pkt[i] != cur[i]) {
                        pkt[1] = 0x10;
                        Write(pkt);
                        return true;
                    }
                }
            }
            return false;
        }

		/// <summary>
		/// Alter GPIO high/low output state atomically.
		/// IMPORTANT: Only sets high/low states of pins configured as output. 
		/// Excecution is ignored for pins configured as input.
		/// </summary>
		public void AlterGPIO(byte setmask, byte clearmask) {
            // Command 0x08 carries only the set mask in byte 12 and the clear mask in byte 13;
            // every configuration byte is left zero.
            var pkt = new byte[_packetsize];
            pkt[1] = 0x08;
            pkt[2] = 0; // getslide
            pkt[3] = 0;
            pkt[4] = 0;
            pkt[5] = 0; // gide_dir_mask
            pkt[6] = 0; // alt_func_mask
            pkt[7] = 0; // defaultout_mask
            pkt[8] = 0; // alt_options_mask
            pkt[9] = 0; // uart div high
            pkt[10] = 0; // uart div low
            pkt[11] = 0; // gpio
            pkt[12] = setmask;
            pkt[13] = clearmask;
            pkt[14] = 0; // isr_gpio_mask
            pkt[15] = 0; // inused (reserved, must be 0)
            pkt[16] = 0; // inused (reserved, must be 0)
            Write(pkt);
        }

        /// <summary>
        /// Drives every output pin to its matching bit: mask 0x05 sets bits 0 and 2 and clears
        /// 0xFA.
        /// </summary>
        public void SetGPIO(byte mask) {
            AlterGPIO(mask, (byte)~mask);
        }

        /// <summary>
        /// Byte 11 of the status reply holds the pin levels; the sampler reads the same byte.
        /// </summary>
        public byte ReadGPIO() {
            return ReadAll()[11];
        }

        /// <summary>
        /// Command 0x80 is written and the reply is read into the same buffer. Holding _sync keeps
        /// another thread's request from landing between the Write and the Read.
        /// </summary>
        internal byte[] ReadAll() {
            var pkt = new byte[_packetsize];
            pkt[1] = 0x80;
            lock(_sync) {
                Write(pkt);
                Read(pkt);
            }
            return pkt;
        }

    /// <summary>
    /// Builds a configuration packet from the profile; bytes 1 to 4 stay zero until
    /// DiffersFromCurrentConfig checks whether a rewrite is needed.
    /// </summary>
    internal void ApplyProfile(ProfileManager.Profile profile) {
			var s = profile.Name;
			s = s.Substring(0, s.Length > 16 ? 16 : s.Length);

            var pkt = new byte[_packetsize];
            pkt[5]  = profile.GpioDirMask;
            pkt[6]  = profile.GpioAltMask;
            pkt[7]  = profile.GpioDefMask;
            pkt[8]  = profile.GpioOptMask;

            SetDivisor(pkt, profile.Baudrate);

            if(DiffersFromCurrentConfig(pkt)) {
                // A profile has changed - re-initialize V1
                pkt[1] = 0x10;
                Write(pkt);
                // Stores the rate the board actually runs at; for example, 38400 becomes 38461
                // through divisor 311.
                profile.Baudrate = BaudrateFromDivisor( DivisorFromBaudrate(profile.Baudrate) );
            } else {
                // When the configuration already matches, only the output levels are reset to the
                // profile's defaults.
                AlterGPIO(profile.GpioDefMask, (byte)~profile.GpioDefMask);
            }
        }

        /// <summary> 
        /// The WeltaNor V1 device suspend (SSPND) option.
        /// </summary>
		public readonly Property.SSPND SSPND;
		/// <summary> 
		/// The WeltaNor V1 USB configuration (USBCFG) option.
		/// </summary>
		public readonly Property.USBCFG USBCFG;
		/// <summary> 
		/// The WeltaNor V1 device receive LED option.
		/// </summary> 
		public readonly Property.RxLed RxLed;
		/// <summary> 
		/// The WeltaNor V1 device transmit LED option.
		/// </summary>
		public readonly Property.TxLed TxLed;
		/// <summary> 
		/// The WeltaNor V1 device hardware flow control option.
		/// </summary>
		public readonly Property.HwFlowControl HwFlowControl;
		/// <summary> 
		/// The WeltaNor V1 device inverted UART logic option.
		/// </summary>
		public readonly Property.InvertUartLogic InvertUartLogic;
        public readonly ProfileManager ProfileManager;
        #endregion

          #region IO
          /// <summary>
          /// Each GPIO pin has one bit, in the same position it holds in the GPIO masks.
          /// </summary>
          [Flags]
          public enum Pin : int {
			Gpio0       =(1<< 0), Gpio1       =(1<< 1), Gpio2       =(1<< 2), Gpio3       =(1<< 3), Gpio4       =(1<< 4), Gpio5       =(1<< 5), Gpio6       =(1<< 6), Gpio7       =(1<< 7),
			nap0        =0, nap1        =(1<< 8)
		}

		/// <summary>
		/// GpioMask is the full pin state after the change. GpioDiffMask holds every bit that
		/// changed since the last tick and is not limited by the event mask. GpioEventMask is the
		/// ISR mask that was in force.
		/// </summary>
		public sealed class GpioChangedEventArgs : EventArgs {
			public readonly DateTime Date;
			public readonly byte GpioMask;
			public readonly byte GpioDiffMask;
            public readonly byte GpioEventMask;
            /// <summary>
            /// Per-pin levels are decoded from GpioMask, not from the diff.
            /// </summary>
            public bool Gpio0 { get { return 0 != (GpioMask & (1 << 0)); } }
			public bool Gpio1 { get { return 0 != (GpioMask & (1 << 1)); } }
			public bool Gpio2 { get { return 0 != (GpioMask & (1 << 2)); } }
			public bool Gpio3 { get { return 0 != (GpioMask & (1 << 3)); } }
			public bool Gpio4 { get { return 0 != (GpioMask & (1 << 4)); } }
			public bool Gpio5 { get { return 0 != (GpioMask & (1 << 5)); } }
			public bool Gpio6 { get { return 0 != (GpioMask & (1 << 6)); } }
			public bool Gpio7 { get { return 0 != (GpioMask & (1 << 7)); } }

			internal GpioChangedEventArgs(byte mask, byte diff_mask, byte isr_mask) {
                // The timestamp is taken when the args are built on the sampling tick, before any
                // thread-pool dispatch.
                Date = DateTime.Now;
				GpioMask     = mask;
				GpioDiffMask = diff_mask;
                GpioEventMask = isr_mask;
            }
        }

		public delegate void GpioChanged(Object sender, GpioChangedEventArgs e);

		public event GpioChanged OnGpioChanged;
	    #endregion

        #region Background Sampling
		/// <summary>
		/// Order: the public event first, then each registered port whose mask overlaps the changed
		/// bits, then the optional beeps; ports are called while _ports is locked.
		/// </summary>
		private void NotifyGpioChanged(GpioChangedEventArgs e) {
			OnGpioChanged?.Invoke(this,e);

            lock(_ports) {
				foreach(var p in _ports.Values) {
					if( (e.GpioDiffMask & p.Mask) != 0) {
						p.OnGpioChanged(e);
                    }
                }
			}

			if(this.BeepEnabled) {
				GpioDiffBeep( e.GpioDiffMask );
            }
		}

		private Sampler _sampler;
		private SerialPort _serialport;

        internal int HwVersion, FwVersion, SwVersion;
        private readonly Dictionary<byte, Port> _ports;
        private Stack<byte> _isr_mask_stack;

        /// <summary>
        /// Polls the board: a Win32Timer calls sample_Tick each period, which reads the device,
        /// detects masked changes, tracks the achieved rate and bumps DerivedTimer.
        /// </summary>
        private sealed class Sampler : IDisposable
        {
            public void Dispose() {
                if(disposed)
                    return;
                _w32tmr.Dispose();
                _w32tmr = null;
                disposed = true;
            }
            ~Sampler() {
                Dispose();
            }

            public byte GpioIsrMask { get { return _gpio_isr_mask;  } set { _gpio_isr_mask = value;  } }
            /// <summary>
            /// Starts at 0xFF so every pin raises events until the mask is changed; it is volatile
            /// because the timer thread reads it while other threads set it.
            /// </summary>
            private volatile byte _gpio_isr_mask=0xFF;

            public Sampler(Device ppu, int sampleRate, bool enableAsyncEvents) {
                _ppu = ppu;
                // The window is sampleRate+1 rounded down to a power of two: 500 Hz gives 501,
                // log2 is about 8.97, so the window has 256 entries.
                _avg_ticks = new Util.SlidingAverage(sampleRate + 1);

                _asyncevents   = enableAsyncEvents;
                // The initial state comes from the device, so the first tick reports only real
                // changes and not a change from zero.
                _gpio_mask      = _ppu.ReadGPIO();
                _gpio_mask_last = _gpio_mask;

                // 500 Hz gives a 2 ms period; the SampleRate setter below then clamps it to the
                // timer's capabilities.
                int period_ms = (int)(1000d/sampleRate);
                _w32tmr = new Win32Timer(this.sample_Tick, period_ms);

                _demanded_samplerate = sampleRate;
                SampleRate = sampleRate;    // Adjusts to preserve desired samplerate
            }
            public int SampleRate { 
                get { 
                    // Derived from a whole-millisecond period, so only rates of the form 1000/n
                    // are reported.
                    return _w32tmr.Period > 0 ? 1000/(_w32tmr.Period) : 0;
                } 
                set { 
                    // The value is clamped to 0..1000; 0 sets period 0, which the getter reports
                    // as 0 Hz.
                    int hz = Util.Max(0, Util.Min(value,1000));
                    if(hz == 0) {
                        _w32tmr.Period = 0;
                    } else {
                        int period = (1000/hz);
                        // The period is clamped to Win32Timer.Caps; if it is unchanged, the setter
                        // returns early without resetting the average.
                        period = Util.Max(Win32Timer.Caps.periodMin, Util.Min(period, Win32Timer.Caps.periodMax));
                        if(period == _w32tmr.Period)
                            return;
                        _w32tmr.Period = period;
                    }

                    // Intervals measured under the old period no longer fit, so the running
                    // average is cleared while sampling runs.
                    if(this.IsRunning) {
                        _avg_ticks.Reset();
                    }
                } 
            }

            public void Start() {
                _w32tmr.Start();
            }
            public bool IsRunning { get { return _w32tmr.IsRunning;  } }
            public void Stop() {
                _w32tmr.Stop();
                _avg_ticks.Reset();
            }
            private void sample_Tick(Win32Timer sender, Win32Timer.Win32TimerEventArgs ea) {
                // ReadAll holds _sync, so a tick waits for any EEPROM transfer or configuration
                // exchange in progress.
                var pkt = _ppu.ReadAll();

                _gpio_mask = pkt[11];

                // Only bits in the ISR mask trigger an event. With last 0x01, new 0x03 and mask
                // 0x02, the test gives 0x02, so an event fires with diff 0x02. With mask 0x01
                // nothing fires, and because _gpio_mask_last is updated below, that change is not
                // reported later.
                if( ((_gpio_mask_last^_gpio_mask) & _gpio_isr_mask) != 0) {
                    // Args are built only when something listens: an event subscriber or at least
                    // one registered port.
                    if(_ppu.OnGpioChanged != null || _ppu._ports.Count>0) {
                        var gea = new GpioChangedEventArgs(_gpio_mask, (byte)(_gpio_mask_last^_gpio_mask), _gpio_isr_mask);   // Publish changed-notifications
                        // Synchronous delivery runs handlers inside the timer callback and delays
                        // the rest of the tick. Asynchronous delivery queues them to the thread
                        // pool, which does not guarantee order between ticks.
                        if(!_asyncevents) {
                            _ppu.NotifyGpioChanged( gea );
                        } else {
                            ThreadPool.QueueUserWorkItem(delegate {
                                _ppu.NotifyGpioChanged( gea );
                            });
                        }
                    }
                }

                TrackSampleRate();

                _gpio_mask_last = _gpio_mask;
                DerivedTimer.BumpTickerAndInvokeWhenDue();  // Trigger time-slice
            }

            /// <summary>
            /// Each window entry is the length of 8 ticks in 100 ns units (10^7 per second), so 8e7
            /// divided by the mean gives ticks per second: 160000 (8 x 2 ms) gives 500.
            /// </summary>
            public double AverageSampleRate { get { 
                if(_avg_ticks.Count > 0)
                    return 8e7 / _avg_ticks.Value;
                else
                    return 0d;
                } }

            private void TrackSampleRate() {
                // A timestamp is taken only on every eighth tick.
                if( (++_fcount & 7) == 0) {
                    DateTime now  = DateTime.Now;
                    if(_avg_ticks.Count > 0) {
                        _avg_ticks.Add((int)(now - _flast).Ticks);
                    } else {
                        // With no entry yet there is no previous timestamp, so eight timer periods
                        // in ticks (10000 per ms) are used.
                        _avg_ticks.Add(8*_w32tmr.Period*10000);
                    }
                    _flast = now;
                }
            }

			private Device _ppu;
			private bool _asyncevents;
			private int _demanded_samplerate;
			private volatile byte _gpio_mask, _gpio_mask_last;
			private DateTime _flast;
			private Util.SlidingAverage _avg_ticks;
		    private Win32Timer _w32tmr;
            private bool disposed=false;
            private int _fcount=0;
        }
	  #endregion 

  	 #region EEPROM

		/// <summary>
		/// Reads and writes the board's EEPROM one byte at a time, with one request and reply
		/// packet per byte, under the device's _sync lock.
		/// </summary>
		internal class EEPROM {
			/// <summary>
			/// Wraps a fixed array of the given length, so the stream cannot grow and writes past
			/// that length throw; the helpers read and write integers big-endian.
			/// </summary>
			public class BinaryStream : System.IO.MemoryStream {
				public BinaryStream(int length)
                    : base(new byte[length]) {
					this.Seek(0, System.IO.SeekOrigin.Begin);
				}

				public static void WriteInt16(int integer, System.IO.Stream s) {
					s.WriteByte( (byte)(integer >> 8));
					s.WriteByte( (byte)(integer >> 0));
				}
				public static int ReadInt16(System.IO.Stream s) {
					int integer = s.ReadByte();
					integer <<= 8;
					integer |= s.ReadByte();
					return integer;
				}
				/// <summary>
				/// For example, 0x01020304 is written as 01 02 03 04.
				/// </summary>
				public static void WriteInt32(int integer, System.IO.Stream s) {
					s.WriteByte( (byte)(integer >> 24));
					s.WriteByte( (byte)(integer >> 16));
					s.WriteByte( (byte)(integer >> 8));
					s.WriteByte( (byte)(integer >> 0));
				}
				public static int ReadInt32(System.IO.Stream s) {
					int integer = s.ReadByte();
					integer <<= 8;
					integer |= s.ReadByte();
					integer <<= 8;
					integer |= s.ReadByte();
					integer <<= 8;
					integer |= s.ReadByte();
					return integer;
				}
			}

			private Device _ppu;
			public EEPROM(Device ppu) {
				_ppu = ppu;
			}
			/// <summary>
			/// Layout: 16 random GUID bytes, three zero Int32 values, four zero bytes, then eight
			/// profiles. The length must hold all of them, or the fixed stream throws.
			/// </summary>
			internal BinaryStream Format(int length) {
				var s = new BinaryStream(length);

				s.Write(System.Guid.NewGuid().ToByteArray(), 0, 16);

				BinaryStream.WriteInt32(0x00000000, s); // user
				BinaryStream.WriteInt32(0x00000000, s); // reserved
				BinaryStream.WriteInt32(0x00000000, s); // reserved

				s.WriteByte( 0x00 ); // reserved
				s.WriteByte( 0x00 ); // reserved
				s.WriteByte( 0x00 ); // reserved
				s.WriteByte( 0x00 ); // current_profile

				// One Profile object is reused and only its Name changes between saves, giving
				// records named Profile #1 to Profile #8.
				var p = new ProfileManager.Profile(_ppu.ProfileManager, 0, null);
				for(int i=0; i < 8; i++) {
					p.Name = string.Format("Profile #{0}", i+1);
					p.SaveToStream(s);
				}

				Write(s);	// Writes and verifies data to EEPROM
				// Rewound so the caller reads the image from the start.
				s.Seek(0, SeekOrigin.Begin);
				return s;
			}

			/// <summary>
			/// Reads all EEPROM data into a memory stream
			/// </summary>
			public BinaryStream Read(int length) {
				// Command 0x20 with the address in byte 2 returns the stored byte in reply byte 4;
				// the address is sent as a single byte.
				var s = new BinaryStream(length);
				var pkt = new byte[_ppu._packetsize];

				// The whole read holds _sync, so sampler ticks cannot interleave their packets.
				lock(_ppu._sync) {
					for(int i=0; i < s.Length; i++) {
						pkt[1] = 0x20;
						pkt[2] = (byte)i;

						_ppu.Write(pkt);
						_ppu.Read(pkt);

						s.WriteByte(pkt[4]);
					}
				}

				s.Seek(0, SeekOrigin.Begin);
				return s;
			}

			/// <summary>
			/// Rewinds first, so the whole stream is written from address 0 whatever its current
			/// position.
			/// </summary>
			public void Write(System.IO.Stream s) {
				s.Seek(0, SeekOrigin.Begin);
				var pkt = new byte[_ppu._packetsize];
				byte b;
				lock(_ppu._sync) {
					// Each byte gets up to four rounds of write and read-back. A match ends the
					// rounds; a fourth mismatch throws PPException, and bytes written before it
					// stay written.
					for(int i=0; i < s.Length; i++) {
						b = (byte)s.ReadByte();
						for(int k=0;k<4;k++) 	// Repeated write attempt for robust data storage
						{
							pkt[1] = 0x40;	// Write byte command
							pkt[2] = (byte)i;// address
							pkt[3] = b;		// value
							_ppu.Write(pkt);

							pkt[1] = 0x20;// Read byte command
							pkt[2] = (byte)i;// address
							_ppu.Write(pkt);
							_ppu.Read(pkt);	// Read back
							if(pkt[4] == b) // Verified
								break;
							if(k==3)
								throw new PPException("Data write verification failed!");
						}	// endfor verify multitimes
					}	// endfor each byte in stream
				}
			} // endof method Write
		} // endof class EEPROM
		#endregion
    }
}
