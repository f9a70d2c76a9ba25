using System;
using System.Threading;

namespace WeltaNor.Toolkit
{
	/// <summary>
	/// Control logic for the APD controller device.
	/// </summary>
	public class APD
	{
		#region State classes

		/// <summary>
		/// Container for the raw state of a control.
		/// </summary>
		public class State<T>
		{
			#region State variables

			/// <summary>
			/// The raw value of our state.
			/// </summary>
			private T _value =  default(T);

			#endregion

			/// <summary>
			/// Constructor, with setting an initial value.
			/// </summary>
			internal State(T value) { _value = value; }

			/// <summary>
			/// Compare a value against our saved value, and update if different.
			/// </summary>
			/// <returns>True if the new value is different from the saved value.</returns>
			internal virtual bool Consume(T value)
			{
				// Equals is called on the stored value, so a reference-type T holding null would
				// throw here. The uses shown are bool, byte and int, which compare by value.
				bool		b = !_value.Equals(value);
				
				// The new value is stored even when equal, so the next call always compares
				// against the latest reading.
				_value = value;
				return b;
			}

			/// <summary>
			/// Convenience method to get the value.
			/// </summary>
			public T Value { get { return _value; } }

			/// <summary>
			/// Cloner method.
			/// </summary>
			/// <returns>A copy of the current state.</returns>
			internal State<T> Clone()
			{
				// A fresh State is returned so event handlers keep a snapshot that later Consume
				// calls do not alter.
				return new State<T>(Value);
			}
		}

		/// <summary>
		/// State of a single stick axis.
		/// </summary>
		public class StickState: State<int>
		{
			/// <summary>
			/// Constructor, sets our initial values.
			/// </summary>
			/// <param name="value"></param>
			internal StickState(int value): base(value) { }

			/// <summary>
			/// Cloner method.
			/// </summary>
			new internal StickState Clone()
			{
				// This hides rather than overrides the base Clone, so calling Clone through a
				// State<int> reference returns a plain State<int>.
				return new StickState(Value);
			}
		}

		#endregion

		#region Event processing

		/// <summary>
		/// Handler signature for rotary switch changed notification.
		/// </summary>
		public delegate void Rotary(object sender, RotaryEventArgs e);

		/// <summary>
		/// Event args for our rotary switch.
		/// </summary>
		public class RotaryEventArgs
		{
			/// <summary>
			/// The time of the event.
			/// </summary>
			public readonly DateTime Time;

			/// <summary>
			/// The state.
			/// </summary>
			public readonly State<byte> State;

			/// <summary>
			/// Constructor
			/// </summary>
			internal RotaryEventArgs(DateTime time, State<byte> state)
			{
				Time = time;
				State = state;
			}
		}

		/// <summary>
		/// Event args for any analog stick.
		/// </summary>
		public class StickEventArgs: EventArgs
		{
			/// <summary>
			/// The time of the event.
			/// </summary>
			public readonly DateTime Time;

			/// <summary>
			/// State of points X.
			/// </summary>
			public readonly StickState StateX;

			/// <summary>
			/// State of points Y.
			/// </summary>
			public readonly StickState StateY;

			/// <summary>
			/// Constructor
			/// </summary>
			internal StickEventArgs(DateTime time, StickState x, StickState y)
			{
				Time = time;
				StateX = x;
				StateY = y;
			}
		}

		/// <summary>
		/// Handler signature for stick events.
		/// </summary>
		public delegate void Stick(object sender, StickEventArgs e);

		/// <summary>
		/// Handler signature for digital switch changed notification.
		/// </summary>
		public delegate void DigitalSwitch(object sender, DigitalSwitchEventArgs e);

		/// <summary>
		/// Event args for our digital switch.
		/// </summary>
		public class DigitalSwitchEventArgs
		{
			/// <summary>
			/// The time of the event.
			/// </summary>
			public readonly DateTime Time;

			/// <summary>
			/// The state.
			/// </summary>
			public readonly State<bool> State;

			/// <summary>
			/// Constructor
			/// </summary>
			internal DigitalSwitchEventArgs(DateTime time, State<bool> state)
			{
				Time = time;
				State = state;
			}
		}

		#endregion

		#region WeltaNor HID Wrappers

		/// <summary>
		/// Overridden class for our connection to the device.
		/// </summary>
		private class APDHID: PPHID
		{
			/// <summary>
			/// Constructor for our simple WeltaNor device.
			/// </summary>
			public APDHID(): base(0x127F, 0xE007, 9)
			{ }
		}

		#endregion

		#region State variables

		/// <summary>
		/// Handle to our reader thread.
		/// </summary>
		private Thread			_reader;

		/// <summary>
		/// Handle to our connection to the device.
		/// </summary>
		private APDHID			_ctrl;

		/// <summary>
		/// Buffer for the packets read from the device.
		/// </summary>
		private byte[]			pkt = new byte[9];

		#endregion

		#region Event handler tracking

		public event Rotary			OnCh6;
		public event DigitalSwitch	OnCh5;
		public event Stick			OnLeftStick;
		public event Stick			OnRightStick;

		#endregion

		#region Implementation

		/// <summary>
		/// Constructor, to start our threads and reader and hook our HID root.
		/// </summary>
		public APD()
		{
			// Create our connection to the HID itself, and handle events
			// generated by it.
			_ctrl = new APDHID();
			// Hook the connection handler before the reader thread starts, so it is in place
			// before the first Read.
			_ctrl.OnConnectionChanged += _pad_OnConnectionChanged;

			// Start our thread for reading packets from the HID and then parsing
			// them into events to generate.
			_reader = new Thread(_readerloop);
			// _readerloop takes an object, so this runs it as a ParameterizedThreadStart with a
			// null argument. The loop never exits, so the thread is a background one that does not
			// keep the process alive.
			_reader.IsBackground = true;
			_reader.Start();
		}

		/// <summary>
		/// Reader loop, polls the controller for packets and handles them
		/// as they come in.
		/// </summary>
		private void _readerloop(object obj)
		{
			// Local variable to save previous state.
			State<bool>		prev_sw = new State<bool>(false);
			// These previous values live on the reader thread's own stack, so only that thread
			// touches them and Consume needs no lock.
			State<byte>		prev_rot = new State<byte>(0);
			StickState		prev_leftx = new StickState(0);
			StickState		prev_lefty = new StickState(0);
			StickState		prev_rightx = new StickState(0);
			StickState		prev_righty = new StickState(0);

			// Loop our reader.
			for(;;)
			{
				// Grab some timing information.
				DateTime	time = DateTime.Now;

				// Get the current packet from our device
				_ctrl.Read(pkt);

				// Any nonzero byte 7 turns the switch on; byte 4 is the rotary switch.
				if(prev_sw.Consume(pkt[7] != 0x00))
					OnCh5?.Invoke(this, new DigitalSwitchEventArgs(time, prev_sw.Clone()));
				if(prev_rot.Consume(pkt[4]))
					OnCh6?.Invoke(this, new RotaryEventArgs(time, prev_rot.Clone()));

				// Single | so both axes consume on every pass: left X from byte 5 and Y from
				// byte 3, right X from byte 1 and Y from byte 2.
				if(prev_leftx.Consume(pkt[5]) | prev_lefty.Consume(pkt[3]))
					OnLeftStick?.Invoke(this, new StickEventArgs(time, prev_leftx.Clone(), prev_lefty.Clone()));
				if(prev_rightx.Consume(pkt[1]) | prev_righty.Consume(pkt[2]))
					OnRightStick?.Invoke(this, new StickEventArgs(time, prev_rightx.Clone(), prev_righty.Clone()));

				// Now, sleep for our desired delay.
				Thread.Sleep(100);
			}
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Called when the status of our device connection has been changed.
		/// </summary>
		private void _pad_OnConnectionChanged(object sender, PPHID.ConnectionChangedEventArgs e)
		{
		}

		#endregion
	}
}
