// Stand-in for the USB HID layer: opens the devices on the bench (Bench.cs) by vendor and product
// id and moves their reports. Only what PPHID calls is here.
using System;
using System.Collections.Generic;
using System.IO;
using WeltaNor.Stubs;

namespace WeltaNor
{
    public class HIDDevice : IDisposable
    {
        [Flags]
        public enum OpenMode { Exclusive = 1, Overlapped = 2 }

        public class DeviceInfo
        {
            public readonly string Path;
            internal readonly UsbDevice Device;

            internal DeviceInfo(UsbDevice device)
            {
                Device = device;
                Path = device.Path;
            }
        }

        public class DeviceInfoList : List<DeviceInfo> { }

        /// <summary>
        /// Raised when a transfer finds the device unplugged; the transfer moves nothing.
        /// </summary>
        public event EventHandler OnReadWriteFailed;

        private UsbDevice _device;

        public static DeviceInfoList EnumerateDevices(int vid, int pid)
        {
            var list = new DeviceInfoList();
            foreach (UsbDevice d in Bench.Plugged)
                if (d.Vid == vid && d.Pid == pid)
                    list.Add(new DeviceInfo(d));
            return list;
        }

        public HIDDevice(DeviceInfo di, OpenMode mode)
        {
            if (!di.Device.IsPlugged)
                throw new IOException("Device not found: " + di.Path);
            _device = di.Device;
        }

        public void Write(byte[] data)
        {
            var d = _device;
            if (d != null && d.IsPlugged)
                d.Write(data);
            else
                Failed();
        }

        public void Read(byte[] data)
        {
            var d = _device;
            if (d != null && d.IsPlugged)
                d.Read(data);
            else
                Failed();
        }

        private void Failed()
        {
            var h = OnReadWriteFailed;
            if (h != null)
                h(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            _device = null;
        }
    }
}
