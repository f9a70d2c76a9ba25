/*
 * Polls a device through PPHID on a background thread and turns changes in its 10-byte reports
 * into events for one switch, one rotary control and two sticks. Each control's last value sits in
 * a State object whose Consume stores a new reading and reports whether it differed. Only then is
 * the matching event raised, carrying a Clone so handlers get a snapshot that the loop's next
 * Consume will not overwrite. Events fire on the reader thread, which starts in the constructor
 * and never leaves its loop.
 */
using System;
using System.Threading;

namespace WeltaNor.Toolkit
{
    public class PhoenixRC
    {
        public delegate void DigitalSwitch(Object sender, DigitalSwitchEventArgs e);
        public delegate void Rotary(Object sender, RotaryEventArgs e);
        public delegate void Stick(Object sender, StickEventArgs e);

        public class State<T>
        {
            private T _value = default(T);

            internal State(T value) { _value = value; }

            internal virtual bool Consume(T value) 
            {
                // Uses Equals against the stored value, so a reading that matches the current
                // value raises nothing.
                bool ret = !_value.Equals(value);
                _value = value;
                return ret;
            }

            public T Value { get { return _value; } }

            internal State<T> Clone() { return new State<T>(this.Value); }
        }

        public class RotaryEventArgs
        {
            public readonly DateTime Time;
            public readonly State<byte> State;
            internal RotaryEventArgs(DateTime time, State<byte> state) { Time = time; State = state; }
        }
        public class DigitalSwitchEventArgs
        {
            public readonly DateTime Time;
            public readonly State<bool> State;
            internal DigitalSwitchEventArgs(DateTime time, State<bool> state) { Time = time; State = state; }
        }
        public class StickState : State<int>
        {
            internal StickState(int value) : base(value) { }
            /// <summary>
            /// Hides the base Clone so the copy keeps the StickState type that StickEventArgs
            /// needs.
            /// </summary>
            internal new StickState Clone() { return new StickState(base.Value); }
        }
        public class StickEventArgs : EventArgs
        {
            public readonly DateTime Time;
            public readonly StickState StateX;
            public readonly StickState StateY;
            internal StickEventArgs(DateTime time, StickState x, StickState y) { Time = time; StateX = x; StateY = y; }
        }

        private class PhoenixRCHID : PPHID
        {
            /// <summary>
            /// Fixed identifiers and a 10-byte report length, matching the size of pkt.
            /// </summary>
            public PhoenixRCHID()
                : base(0x1781, 0x0898, 10)
            {
            }
        }

        /// <summary>
        /// One buffer is reused for every read, so its contents hold only until the next Read.
        /// </summary>
        byte[] pkt = new byte[10];

        Thread _reader = null;
        PhoenixRCHID _ctrl = null;

        public PhoenixRC()
        {
            _ctrl = new PhoenixRCHID();
            _ctrl.OnConnectionChanged += new PPHID.ConnectionChanged(_pad_OnConnectionChanged);

            _reader = new Thread(_readerloop);
            // The reader never ends, so it must not keep the program alive.
            _reader.IsBackground = true;
            _reader.Start();
        }

        private void _pad_OnConnectionChanged(object sender, PPHID.ConnectionChangedEventArgs e)
        {
        }

        public event Rotary OnCh6;
        public event DigitalSwitch OnCh5;
        public event Stick OnLeftStick;
        public event Stick OnRightStick;

        private void _readerloop(Object obj)
        {
            // Initial values are false and 0, so the first report with a nonzero field raises that
            // control's event.
            State<bool> ch5 = new State<bool>(false);
            State<byte> ch6 = new State<byte>(0);
            StickState leftx = new StickState(0);
            StickState lefty = new StickState(0);
            StickState rightx = new StickState(0);
            StickState righty = new StickState(0);

            while (true)
            {
                // Taken before Read, so event times mark when the read began.
                DateTime t = DateTime.Now;
                _ctrl.Read(pkt);

                // Switch from byte 7 (any nonzero is on), rotary from byte 4. Single | so both
                // axes consume on every pass: left X byte 5, Y byte 3; right X byte 1, Y byte 2.
                if (ch5.Consume(pkt[7] != 0x00)) { OnCh5?.Invoke(this, new DigitalSwitchEventArgs(t, ch5.Clone())); }
                if (ch6.Consume(pkt[4])) { OnCh6?.Invoke(this, new RotaryEventArgs(t, ch6.Clone())); }
                if (leftx.Consume(pkt[5]) | lefty.Consume(pkt[3])) { OnLeftStick?.Invoke(this, new StickEventArgs(t, leftx.Clone(), lefty.Clone())); }
                if (rightx.Consume(pkt[1]) | righty.Consume(pkt[2])) { OnRightStick?.Invoke(this, new StickEventArgs(t, rightx.Clone(), righty.Clone())); }

                // Waits 100 ms between reads, so a control moved and moved back between two reads
                // produces no event.
                Thread.Sleep(100);
            }
        }
    }
}
