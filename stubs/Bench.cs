// Stand-in for the machine's USB ports: the devices plugged into them. The WeltaNor V1 board is
// plugged from the start; tests and runs plug, feed and unplug the rest. HIDDevice and the WMI
// stand-in enumerate what is plugged here.
using System.Collections.Generic;
using System.Threading;

namespace WeltaNor.Stubs
{
    public static class Bench
    {
        private static readonly List<UsbDevice> _plugged = new List<UsbDevice>();

        /// <summary>
        /// The WeltaNor V1 board (VID 0x04D8, PID 0xF7EB).
        /// </summary>
        public static readonly Board Board = new Board();

        public static List<UsbDevice> Plugged
        {
            get { lock (_plugged) return new List<UsbDevice>(_plugged); }
        }

        internal static void Plug(UsbDevice device, bool plugged)
        {
            lock (_plugged)
            {
                _plugged.Remove(device);
                if (plugged)
                    _plugged.Add(device);
            }
        }
    }

    public abstract class UsbDevice
    {
        private static int _count;

        public readonly int Vid;
        public readonly int Pid;
        public readonly string Path;

        protected UsbDevice(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
            Path = string.Format("hid-{0:x4}-{1:x4}-{2}", vid, pid, Interlocked.Increment(ref _count));
        }

        public bool IsPlugged
        {
            get { return Bench.Plugged.Contains(this); }
        }

        public void Plug()
        {
            Bench.Plug(this, true);
        }

        public void Unplug()
        {
            Bench.Plug(this, false);
        }

        /// <summary>
        /// The path of the device's serial port, or null when it has none.
        /// </summary>
        public virtual string SerialPortName
        {
            get { return null; }
        }

        internal abstract void Write(byte[] report);
        internal abstract void Read(byte[] report);
    }
}
