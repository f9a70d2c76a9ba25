/*
 * Polls a HID controller on a background thread and turns bytes of each 9-byte report into change
 * events: an on/off switch, a rotary byte, and left and right sticks. Each channel keeps its last
 * value in a State, whose Consume reports whether a new reading differs. Each event gets a cloned
 * snapshot rather than the live state. The constructor starts reading at once, and all events are
 * raised on the reader thread, so handlers must marshal to a UI thread themselves.
 */
using System;
using System.Management;
using System.Threading;

namespace WeltaNor.Toolkit
{
    public class G3G4_5
    {
        public delegate void Rotary(object sender, RotaryEventArgs e);
        public delegate void DigitalSwitch(object sender, DigitalSwitchEventArgs e);
        public delegate void Stick(object sender, StickEventArgs e);

        public class State<T>
        {
            private T _value = default(T);
            internal State(T value) { _value = value; }
            /// <summary>
            /// Returns true only when the value differs from the stored one, and stores it either
            /// way: stored 0, Consume(0) is false, Consume(5) is true, then Consume(5) is false
            /// again.
            /// </summary>
            internal virtual bool Consume(T value) { bool r = !_value.Equals(value); _value = value; return r; }
            public T Value { get { return _value; } }

            /// <summary>
            /// Events carry these copies, so a handler sees the value from the moment of the event
            /// even as the loop keeps updating the original.
            /// </summary>
            internal State<T> Clone() { return new State<T>(Value); }
        }

        public class RotaryEventArgs
        {
            public readonly DateTime Time;
            public readonly State<byte> State;
            internal RotaryEventArgs(DateTime time, State<byte> state)
            {
                Time = time;
                State = state;
            }
        }
        public class DigitalSwitchEventArgs
        {
            public readonly DateTime Time;
            public readonly State<bool> State;
            internal DigitalSwitchEventArgs(DateTime time, State<bool> state)
            {
                Time = time;
                State = state;
            }
        }
        public class StickState : State<int>
        {
            internal StickState(int value) : base(value) { }
            /// <summary>
            /// Hides the base Clone so it returns a StickState, but a call through a
            /// State&lt;int&gt; reference still runs the base Clone.
            /// </summary>
            internal new StickState Clone() { return new StickState(Value); }
        }
        public class StickEventArgs : EventArgs
        {
            public readonly DateTime Time;
            public readonly StickState StateX, StateY;
            internal StickEventArgs(DateTime time, StickState x, StickState y)
            {
                Time = time;
                StateX = x;
                StateY = y;
            }
        }

        public event Rotary OnCh6;
        public event DigitalSwitch OnCh5;
        public event Stick OnLeftStick;
        public event Stick OnRightStick;

        private Thread _reader;

        private G3G4_5HID _ctrl;

        private class G3G4_5HID : PPHID
        {
            public G3G4_5HID()
                : base(1564, 16, 9)
            {
            }
        }

        /// <summary>
        /// Shared buffer reused on every pass, written only by the reader thread.
        /// </summary>
        private byte[] pkt = new byte[9];
        private void _readerloop(object obj)
        {
            // Starting values are the baseline for Consume, so a first report that matches them
            // (switch off, bytes zero) raises no event.
            State<bool> ch5 = new State<bool>(false);
            State<byte> ch6 = new State<byte>(0);
            StickState leftx = new StickState(0);
            StickState lefty = new StickState(0);
            StickState rightx = new StickState(0);
            StickState righty = new StickState(0);

            while (true)
            {
                // Taken before Read, so the event time is when the read began, not when the report
                // arrived.
                DateTime t = DateTime.Now;
                _ctrl.Read(pkt);

                // Masking a byte with 0xFF keeps every bit, so any nonzero byte 7 turns the switch
                // on.
                if (ch5.Consume((pkt[7] & 0xFF) != 0x00)) { OnCh5?.Invoke(this, new DigitalSwitchEventArgs(t, ch5.Clone())); }
                if (ch6.Consume(pkt[4])) { OnCh6?.Invoke(this, new RotaryEventArgs(t, ch6.Clone())); }
                // Single | so both Consume calls run every pass. With ||, the Y update would be
                // skipped whenever X changed, leaving lefty stale. Both axes are sent when either
                // moves: X from byte 5, Y from byte 3.
                if (leftx.Consume(pkt[5]) | lefty.Consume(pkt[3])) { OnLeftStick?.Invoke(this, new StickEventArgs(t, leftx.Clone(), lefty.Clone())); }
                // Right stick uses byte 1 for X and byte 2 for Y, with the same single | so both
                // axes update.
                if ((rightx.Consume(pkt[1]) | righty.Consume(pkt[2])))
                {
                    OnRightStick?.Invoke(this, new StickEventArgs(t, rightx.Clone(), righty.Clone()));
                }
            }
        }

        public G3G4_5()
        {
            _ctrl = new G3G4_5HID();
            _ctrl.OnConnectionChanged += _pad_OnConnectionChanged;

            _reader = new Thread(_readerloop);
            // The reader never ends, so it must not keep the program alive.
            _reader.IsBackground = true;
            _reader.Start();
        }

        void _pad_OnConnectionChanged(object sender, PPHID.ConnectionChangedEventArgs e)
        {
        }
    }
}
