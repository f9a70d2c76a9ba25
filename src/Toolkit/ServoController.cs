/*
 * Drives servos by timing serial bursts: a DerivedTimer calls PulseMultiplexer 50 times a second,
 * and for each enabled channel it points the port bus at that channel's pin and writes a
 * precomputed byte string whose bit count sets the pulse width. Channel turns an angle, with its
 * offset, limits and inversion, into an index into that shared table, kept in its ChannelState.
 * ChannelCollection maps pins to channels and rebuilds the bus and position array on every Add or
 * Remove. Connection events drop or reopen the serial port, and the frame loop and collection
 * changes share one lock on the collection.
 */
using System;
using System.IO.Ports;
using System.Collections;
using System.Collections.Generic;

namespace WeltaNor.Toolkit {
	public class ServoController : IDisposable {
		private class Config {
			/// <summary>
			/// At 160000 baud one bit lasts 6.25 µs, so MinBits gives 128/160000 = 0.8 ms and
			/// MaxBits gives 352/160000 = 2.2 ms, matching MinPulse and MaxPulse.
			/// </summary>
			public const int    Baud        = 160000;
			public const double MinPulse    = 0.8;
			public const double MaxPulse    = 2.2;
			public const int    MinBits     = 128;       // 16x8 = 128 
			public const int    MaxBits     = 352;
			public const int    MinAngle    = -45;
			public const int    MaxAngle    = +45;
			/// <summary>
			/// Index 112 selects 112 + 128 = 240 bits, or 1.5 ms, midway between the pulse limits;
			/// at 2 bits per degree, ±45 degrees gives index 22 or 202.
			/// </summary>
			public const int    CenterIndex = 112;       // 14x8 = 112
			public const double BitsPerDegree = 2.0;  // 2bits per degree
			public const int    PulseFrequency = 50;     // 1/50hz = 20ms

		}
		private Device _ppu;
		private SerialPort _sp;
		private DerivedTimer _timer;
		private static byte[][] _bits;               // holds all valid pulse strings
		private static byte[] _buf = new byte[]{ 0xf0 };

		protected bool disposed = false;
		private object _sync = new object();

		public readonly ChannelCollection Channels = new ChannelCollection();
		
		private HiResStopwatch _hrs = new HiResStopwatch();

		public ServoController() {
			_ppu = Device.Current;

			// The port is opened first, so a failure throws before the table, event handler or
			// timer are set up.
			OpenPort();

			if( _bits == null ) {
				// One entry per bit count from 128 to 352, 225 in all, so index i sends i +
				// MinBits bits; the table is static and built only by the first controller.
				_bits = new byte[ (Config.MaxBits-Config.MinBits )+1 ][];
				for( int i=Config.MinBits; i<=Config.MaxBits; i++ ) 
					_bits[i-Config.MinBits] = BitFiddle.GetBytes(new string('1',i), true);
			}
			_ppu.OnConnectionChanged += new PPHID.ConnectionChanged( OnConnectionChanged );

			// A second live controller fails here, because only one DerivedTimer may be registered
			// at a time.
			_timer = new DerivedTimer( Config.PulseFrequency, new DerivedTimer.TickHandler(PulseMultiplexer) );
			Optimize = false;
			// Set last, so ticks arriving during construction see Enabled false and send nothing.
			Enabled = true;
		}
		public bool Enabled { 
			get; 
			set;
		}
		public bool Optimize {
			get;
			set;
		}
		/// <summary>
		/// Sends one frame: each enabled channel's pulse in collection order, spaced about 4.9 ms
		/// apart; it runs on the thread that bumps the DerivedTimer and blocks it while spinning.
		/// </summary>
		private void PulseMultiplexer() {
			// drive the port and send the signal out the serial port
			if( _sp == null || !Enabled ) return;
			try {
				// Holding the collection's lock keeps Add, Remove and Dispose from replacing the
				// channel array or bus mid-frame.
				lock( Channels.Synchronizer ) {
					int N = Channels.Count;
					for( int i=0; i<N; i++ ) {
						// Restarted per channel so the spacing is measured from the start of this
						// channel's write.
						_hrs.Restart();
						Channel ch = Channels[i];
						if( ch.Enabled ) {
							Channel.ChannelState s = ch.State;
							if( Optimize && s.Optimize && s.Index == s.IndexSet ) {
								// After more than 20 unchanged frames, counts with bit 1 set are
								// skipped (22, 23, 26, 27 and so on), so the pulse goes out in
								// only half the frames; skipped channels also skip the spacing
								// wait.
								if( ++s.SameCount > 20 && (s.SameCount & 0x02)==0x02 ) 
									continue;
							} else {
								s.SameCount = 0;
							}
							byte[] b = _bits[ s.Index ];
							// The bus has to select this channel's pin before the write begins so
							// the pulse goes out on that pin.
							Channels.Multiplex(i);
							_sp.BaseStream.BeginWrite(b, 0, b.Length, new AsyncCallback(SendPulseDone), _sp.BaseStream );
							// There is no wait after the last channel, so N channels spend about
							// (N-1)×4.9 ms here; the write itself is asynchronous and is finished
							// in SendPulseDone.
							if( i < N-1 ) {
								while( _hrs.ElapsedMicroSeconds < 4900 ) System.Threading.Thread.SpinWait(50);
							}
							// Records what was sent; the next frame compares it with Index to
							// detect an unchanged position.
							s.IndexSet = s.Index;
						}
					}
				}
			} catch {
			}
		}
		private void SendPulseDone( IAsyncResult iar ) {
			// The write's own stream comes with it, as a disconnect may have nulled _sp. Errors are
			// ignored because the device may already be gone.
			try {
				((System.IO.Stream)iar.AsyncState).EndWrite( iar );
			} catch {
			}
		}

		/// <summary>
		/// On disconnect the port is disposed and nulled under _sync, which makes PulseMultiplexer
		/// return early until a reconnect reopens it.
		/// </summary>
		private void OnConnectionChanged( object sender, PPHID.ConnectionChangedEventArgs e ) {
			lock( _sync ) {
				if( e.IsConnected ) {
					OpenPort();
				} else {
					try {
						try {
							_sp.Dispose();
						} catch {
						}
					} finally {
						_sp = null;
					}
				}
			}
		}
				
		/// <summary>
		/// Does nothing if a port is already held; otherwise takes the device's serial port, sets
		/// 160000 baud, 8 data bits and one stop bit, and opens it, while any failure, including no
		/// port, leaves _sp null and throws a PPException wrapping the cause.
		/// </summary>
		private void OpenPort() {
			lock( _sync ) {
				if( _sp == null ) {
					try {
						_sp = _ppu.SerialPort;
						if( _sp != null ) {
							_sp.BaudRate    = Config.Baud;
							_sp.StopBits    = StopBits.One;
							_sp.DataBits    = 8;
							_sp.Open();
						} else {
							throw new PPException("Failed to find the accompanying serial port");
						}
					} catch( Exception e ) {
						_sp = null;
						throw new PPException("Could not open serial port", e);
					}
				}
			}
		}

		/// <summary>
		/// Sending is stopped and the timer slot freed before the channels are disposed under the
		/// frame lock and the port is closed; it runs once, and the finalizer also calls it.
		/// </summary>
		public virtual void Dispose() {
			// A refused controller never got its timer, and owns nothing to tear down.
			if( disposed || _timer == null ) return;
			disposed = true;

			Enabled = false;
			_timer.Dispose();
			_ppu.OnConnectionChanged -= new PPHID.ConnectionChanged( OnConnectionChanged );

			// detach and dispose of all channels

			lock( Channels.Synchronizer ) 
				Channels.Dispose();

			if( _sp != null ) {
				if( _sp.IsOpen ) _sp.Close();
				_sp.Dispose();
				_sp = null;
			}
		}

		~ServoController() { Dispose(); }

		#region ForChannels
		/// <summary>
		/// One servo output: it keeps the requested angle, offset, limits, inversion and speed, and
		/// publishes the resulting bit-table index through State for the frame loop.
		/// </summary>
		public class Channel : IDisposable {
			#region ArrivalEvent
			public delegate void Arrival( object sender, ArrivalEventArgs e );
			/// <summary>
			/// Created when a move starts, so the start time is taken then; SetArrival later fills
			/// in arrival time and elapsed seconds.
			/// </summary>
			public class ArrivalEventArgs : EventArgs {
				public DateTime Time { get; private set; }
				public readonly double ToAngle;
				public readonly double FromAngle;
				public double Duration { get; private set; }
				private long _startticks = DateTime.Now.Ticks;
				internal ArrivalEventArgs( double oldangle, double newangle ) {
					ToAngle = newangle; 
					FromAngle = oldangle;
				}
				internal void SetArrival( double angle ) {
					Time = DateTime.Now;
					// DateTime ticks are 100 ns, so dividing by 10^7 gives seconds; 5,000,000
					// ticks is 0.5 s.
					Duration = (Time.Ticks - _startticks) / 10000000.0;
				}
			}
			#endregion

			#region ChangeEvent
			public delegate void Change( object sender, ChangeEventArgs e );
			public class ChangeEventArgs : EventArgs {
				public readonly DateTime Time;
				public readonly double NewAngle;
				public readonly double OldAngle;
				public readonly bool Enabled;
				internal ChangeEventArgs( bool enabled, double oldangle, double newangle ) {
					Time = DateTime.Now;
					Enabled = enabled;
					NewAngle = newangle;
					OldAngle = oldangle;
				}
			}
			#endregion

			public event Change        OnChange;
			public event Arrival       OnArrival;
	
			#region public properties
			public bool Optimize {
				get { return State.Optimize; }
				set { State.Optimize = value; }
			}
			/// <summary>
			/// Both limits are read shifted down by Offset, while the setters store the value
			/// given.
			/// </summary>
			public double MinAngle {
				get { return _angle_min - Offset; }
				set { 
					if( value > MaxAngle ) throw new PPException( "Minimum angle must be <= maximum" );
					_angle_min = value;
				}
			}
			public double MaxAngle {
				get { return _angle_max - Offset; }
				set { 
					if( value < MinAngle ) throw new PPException( "Maximum angle must be >= minimum" );
					_angle_max = value;
				}
			}
			#endregion

			#region public readonly fields
			public readonly Device.Pin Pin;
			#endregion

			public Channel( Device.Pin pin ) : this(pin, false ) {}
			public Channel( Device.Pin pin, bool inverted ) : this( pin, inverted, Config.MinAngle, Config.MaxAngle ) {}
			/// <summary>
			/// The maximum is stored first, so MinAngle is checked against the one given.
			/// </summary>
			public Channel( Device.Pin pin, bool inverted, float minangle, float maxangle ) {
				Pin        = pin;
				_inverted  = inverted;
				_angle_max = maxangle;
				MinAngle   = minangle;
				MaxAngle   = maxangle;
				// _angle is already 0, so this raises no OnChange but sets State.Index from the
				// clamped angle 0.
				this.Angle = 0;
			}
			public override string ToString() {
				return string.Format( "Channel-{0}", Pin );
			}

			private double _speed = 60.0;                // degrees per second
			private bool _inverted;
			public bool Inverted { 
				get { return _inverted; }
			}

			// Public property object to get and set the speed at which the servo
			// moves between angles.   This will 
			//  a) be different for different servos and 
			//  b) should be adjusted depending on momentum and friction of the payload being moved.
			public double Speed {
				get { return _speed; }
				set { _speed = value; }
			}

			private double _angle_min;
			private double _angle_max;
			private double _angle;
			private double _offset;
			public double Offset {
				get { return _offset; }
				// Re-running the Angle setter with the stored angle recomputes the index with the
				// new offset.
				set { 
					_offset = value;
					Angle = _angle;
				}
			}

			// Public property object to get and set the angle of the servo arm within the 
			// closed range of MinAngle ... MaxAngle
			public double Angle {
				get { return _angle + Offset; }
				set {
					double oldangle = _angle;
					// The stored _angle keeps the unclamped request; only the index uses the
					// offset, clamped value.
					double val = value + Offset;
					if( val < MinAngle ) val = MinAngle; 
					else if( val > MaxAngle ) val = MaxAngle;

					// The index is set on every set, so a new Offset takes effect too. The cast
					// truncates toward zero. For example, 10.4 degrees gives inc 20 and index 92, or
					// 132 when inverted.
					int inc = (int)(Config.BitsPerDegree*val);
					State.Index = Config.CenterIndex + (Inverted ? inc : -inc);
					// OnChange fires only when the requested value changes, but the index and
					// arrival timer are refreshed on every set.
					if( _angle != value ) {
						_angle = value;
						if( OnChange != null ) OnChange( this, new ChangeEventArgs( Enabled, oldangle, _angle ) );
					}
					// Only enabled channels with arrival listeners arm a timer, and each set
					// replaces any pending one.
					if( Enabled && OnArrival !=null ) SetArrivalTimer( oldangle, _angle );
				}
			}

			private System.Threading.Timer _arrival_timer = null;
			private void KillArrivalTimer() {
				// CompareExchange with equal arguments is an atomic read of the field; the field
				// itself is left pointing at the disposed timer.
				System.Threading.Timer t = System.Threading.Interlocked.CompareExchange( ref _arrival_timer, null, null );
				if( t != null ) t.Dispose();
			}

			/// <summary>
			/// A period of -1 makes the timer fire once, after the travel time.
			/// </summary>
			private void SetArrivalTimer( double fromangle, double toangle ) {
				KillArrivalTimer();
				// Moving from 0 to 30 degrees at the default 60 degrees per second gives 500 ms;
				// the cast drops fractions.
				double ms = 1000.0*(Math.Abs(toangle-fromangle))/Speed;
				_arrival_timer = new System.Threading.Timer( _arrival_due, new ArrivalEventArgs( fromangle, toangle ), (int)ms, -1 );
			}
			private void _arrival_due( object e ) {
				KillArrivalTimer();
				if( OnArrival != null ) {
					ArrivalEventArgs args = (ArrivalEventArgs)e;
					// Runs on a thread-pool thread from System.Threading.Timer, not on the thread
					// that set the angle.
					args.SetArrival( Angle );
					OnArrival( this, args );
				}
			}

			protected bool disposed = false;

			public virtual void Dispose() {
				if( disposed ) return;
				KillArrivalTimer();
				disposed = true;
			}

			~Channel() { Dispose(); }

			/// <summary>
			/// Per-channel data shared with the frame loop: Index is the offset into the bit table,
			/// IndexSet the last one sent, SameCount the run of unchanged frames.
			/// </summary>
			internal class ChannelState {
				public bool Optimize = false;
				public int  SameCount = 0;
				public int  Index = Config.CenterIndex;
				public int  IndexSet = Config.CenterIndex;     // used to mark the last value set
			}

			internal readonly ChannelState State = new ChannelState();
			internal ChannelCollection Owner;

			public bool Enabled = true;
		}

		/// <summary>
		/// Maps pins to channels and keeps two snapshots in step with it: _channels for positional
		/// access in the frame loop and a Port.Bus over the same pins.
		/// </summary>
		public class ChannelCollection : IEnumerable<Channel>, IDisposable 
		{
			/// <summary>
			/// The dictionary doubles as the lock; Monitor locks are reentrant, so the nested locks
			/// in Contains, Remove and RebuildBus don't block the holder.
			/// </summary>
			internal object Synchronizer { get { return _dic; } }

			private Dictionary<Device.Pin, Channel> _dic;
			private Port.Bus _bus;
			private Channel[] _channels;
		
			internal ChannelCollection() {
				_dic = new Dictionary<Device.Pin,Channel>();
				_bus = new Port.Bus( new Device.Pin[0] );
			}

			public bool Contains( Device.Pin pin ) {
				lock( _dic ) {
					return _dic.ContainsKey(pin); 
				}
			}
			public Channel this[Device.Pin pin] {
				get {
					lock( _dic ) 
						if( Contains(pin) ) return _dic[pin];
						else throw new PPException( "No channel exists for pin '{0}'", pin );
				}
			}
			public Channel this[int index] {
				get {
					lock( _dic ) {
						// Null until the first Add, since only RebuildBus builds _channels.
						if( _channels != null )
							return _channels[index];
						else
							return null;
					}
				}
			}
			
			/// <summary>
			/// Selects the pin of the channel at index on the bus; a negative index sets the bus
			/// value to 0.
			/// </summary>
			internal byte Multiplex( int index ) {
				if( index >= 0 ) {
					Channel ch = _channels[index];
					_bus.Value = _bus.PinMask( ch.Pin );
				} else {
					_bus.Value = 0x00;
				}
				return _bus.Value;
			}

			#region IEnumberable<> & IEnumerable

			IEnumerator<Channel> IEnumerable<Channel>.GetEnumerator() {
				lock( _dic ) {
					return _dic.Values.GetEnumerator();
				}
			}
			IEnumerator IEnumerable.GetEnumerator() {
				lock(_dic) {
					return  _dic.Values.GetEnumerator();
				}
			}
			#endregion

			public int Count {
				get {
					lock( _dic ) { return _dic.Count; }
				}
			}
			/// <summary>
			/// A duplicate pin throws before Owner is set; otherwise the bus and array are rebuilt
			/// to match the new key set.
			/// </summary>
			public void Add( Channel channel ) {
				lock( _dic ) { 
					if( !_dic.ContainsKey(channel.Pin) ) 
						_dic.Add(channel.Pin, channel); 
					else throw new PPException( "Channel '{0}' already present", channel );

					channel.Owner = this;
					RebuildBus();
				}
			}
			/// <summary>
			/// Replaces the bus and array wholesale, so channel positions may shift after any Add
			/// or Remove.
			/// </summary>
			private void RebuildBus() {
				lock( _dic ) {
					if( _bus != null ) _bus.Dispose();
					Device.Pin[] pins = new Device.Pin[ _dic.Count ];
					// Dictionary Keys and Values enumerate in the same order, so pins[i] belongs
					// to _channels[i], which Multiplex relies on.
					_dic.Keys.CopyTo(pins,0);
					_channels = new Channel[_dic.Count];
					_dic.Values.CopyTo( _channels, 0 );
					_bus = new Port.Bus( pins ); 
				}
			}
			public void Remove( Device.Pin pin ) {
				lock( _dic ) {
					if( _dic.ContainsKey(pin) ) _dic.Remove( pin );
					else throw new PPException( "No channel exists for pin '{0}'", pin );

					RebuildBus();
				}
			}
			public void Remove( Channel channel ) {
				Remove( channel.Pin );
			}
			
			protected bool disposed = false;
			/// <summary>
			/// Removes channels one at a time by position, rebuilding the bus after each, disposes
			/// each channel's arrival timer, and finally disposes the last bus.
			/// </summary>
			public virtual void Dispose() {
				if( disposed ) return;
				disposed = true;

				lock( _dic ) {
					while( _dic.Count > 0 ) {
						Channel o = this[0];
						Remove(o);
						o.Dispose();
					}
					_dic.Clear();
				}
				_bus.Dispose();
			}
			~ChannelCollection() { Dispose(); }
		}
		#endregion
	}
}
