// Stand-in for WMI (System.Management): answers "SELECT * FROM <class> [WHERE <property>='<value>'
// [AND ...]]" from the bench. Each plugged device with a serial port is one Win32_SerialPort.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WeltaNor.Stubs;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var m = Regex.Match(_query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*?))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ManagementException("Invalid query");
            var result = new ManagementObjectCollection();
            if (!m.Groups[1].Value.Equals("Win32_SerialPort", StringComparison.OrdinalIgnoreCase))
                return result;
            foreach (UsbDevice d in Bench.Plugged)
            {
                if (d.SerialPortName == null)
                    continue;
                var o = new ManagementObject();
                o.Properties.Add("DeviceID", d.SerialPortName);
                o.Properties.Add("PnPDeviceID", string.Format(@"USB\VID_{0:X4}&PID_{1:X4}&MI_00\6&1A2B3C4&0&0000", d.Vid, d.Pid));
                o.Properties.Add("Status", "OK");
                if (Matches(o, m.Groups[2].Value))
                    result.Add(o);
            }
            return result;
        }

        private static bool Matches(ManagementObject o, string where)
        {
            if (where.Length == 0)
                return true;
            foreach (string cond in Regex.Split(where, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                var c = Regex.Match(cond, @"^\s*(\w+)\s*=\s*'([^']*)'\s*$");
                if (!c.Success)
                    throw new ManagementException("Invalid query");
                var p = o.Properties[c.Groups[1].Value];
                if (p == null || !string.Equals((string)p.Value, c.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject> { }

    public class ManagementObject
    {
        public readonly PropertyDataCollection Properties = new PropertyDataCollection();

        public object GetPropertyValue(string propertyName)
        {
            return Properties[propertyName].Value;
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> _props = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData p;
                return _props.TryGetValue(propertyName, out p) ? p : null;
            }
        }

        internal void Add(string name, object value)
        {
            _props[name] = new PropertyData { Value = value };
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }
}
