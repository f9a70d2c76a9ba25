/*
 * Reads 8-byte reports from a HID dongle on its own thread and raises change events for steering
 * (byte 2) and throttle (byte 3), using the same Consume-and-clone pattern. The reader thread is
 * not a background thread, so it keeps the program alive until Dispose sets the stop flag and
 * joins it. Dispose then disposes the device.
 */
using System;
using System.Management;
using System.Threading;

namespace WeltaNor.Toolkit
{
    public class VRCDongle : IDisposable
    {
        public delegate void StateChanged(object sender, StateEventArgs e);
        public class State<T>
        {
            private T _value = default(T);
            internal State(T value) { _value = value; }
            internal virtual bool Consume(T value) { bool r = !_value.Equals(value); _value = value; return r; }
            public T Value { get { return _value; } }

            internal State<T> Clone() { return new State<T>(Value); }
        }
        public class StateEventArgs
        {
            public readonly DateTime Time;
            public readonly State<byte> State;
            internal StateEventArgs(DateTime time, State<byte> state)
            {
                Time = time;
                State = state;
            }
        }

        public event StateChanged OnSteeringChanged;
        public event StateChanged OnThrottleChanged;

        private Thread _reader;
        /// <summary>
        /// Volatile so the reader sees the flag set by the thread that calls Dispose.
        /// </summary>
        private volatile bool _reader_stop;

        private VRCHID _pad;

        private void _readerloop(object obj)
        {
            DateTime t;
            byte[] pkt = new byte[8];
            State<byte> steering = new State<byte>(0);
            State<byte> throttle = new State<byte>(0);

            // The flag is checked once per pass, so Dispose waits for the current Read and any
            // running handlers to finish.
            while (!_reader_stop)
            {
                t = DateTime.Now;
                _pad.Read(pkt);

                if (steering.Consume(pkt[2])) { OnSteeringChanged?.Invoke(this, new StateEventArgs(t, steering.Clone())); }
                if (throttle.Consume(pkt[3])) { OnThrottleChanged?.Invoke(this, new StateEventArgs(t, throttle.Clone())); }
            }
        }

        private class VRCHID : PPHID
        {
            public VRCHID()
                : base(1033, 2816, 8)
            {
            }
        }

        public VRCDongle()
        {
            _pad = new VRCHID();
            _pad.OnConnectionChanged += _pad_OnConnectionChanged;

            _reader = new Thread(_readerloop);
            _reader.Start();
        }

        void _pad_OnConnectionChanged(object sender, PPHID.ConnectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Stops and joins the reader before disposing the device, so the loop never reads from a
        /// disposed device. Nulling the fields makes a second call do nothing. It must not be
        /// called from an event handler, because the reader thread would then wait on itself.
        /// </summary>
        public void Dispose()
        {
            if (_reader != null)
            {
                _reader_stop = true;
                _reader.Join();
                _reader = null;
            }

            if (_pad != null)
            {
                _pad.Dispose();
                _pad = null;
            }
        }
    }
}
