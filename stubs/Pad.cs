// Stand-in for the other HID devices a test or run plugs into the bench (game pads, RC
// transmitters, dongles): input reports are queued by the caller. Like an interrupt endpoint, a
// read waits for a report and repeats the last one every 10 ms (a zero report before the first).
using System;
using System.Collections.Generic;
using System.Threading;

namespace WeltaNor.Stubs
{
    public sealed class Pad : UsbDevice
    {
        private readonly int _length;
        private readonly Queue<byte[]> _reports = new Queue<byte[]>();
        private byte[] _last;

        /// <summary>
        /// The reports written to the device, in order.
        /// </summary>
        public readonly List<byte[]> Written = new List<byte[]>();

        public Pad(int vid, int pid, int length) : base(vid, pid)
        {
            _length = length;
            _last = new byte[length];
        }

        public void Queue(params byte[] report)
        {
            var r = new byte[_length];
            Array.Copy(report, r, Math.Min(report.Length, _length));
            lock (_reports)
            {
                _reports.Enqueue(r);
                Monitor.PulseAll(_reports);
            }
        }

        internal override void Read(byte[] report)
        {
            lock (_reports)
            {
                if (_reports.Count == 0)
                    Monitor.Wait(_reports, 10);
                if (_reports.Count > 0)
                    _last = _reports.Dequeue();
                Array.Copy(_last, report, Math.Min(report.Length, _length));
            }
        }

        internal override void Write(byte[] report)
        {
            lock (Written) Written.Add((byte[])report.Clone());
        }
    }
}
