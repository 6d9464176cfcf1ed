// Stand-in for WMI's System.Management, which Mono does not implement. Referenced off Windows only.
// It answers the two queries the project sends from this machine's kernel:
//   Win32_PnPEntity     a Name for each serial port under /sys/class/tty with a device driver,
//                       in the form Windows gives: "<driver> <tty> (COMn)"
//   Win32_PhysicalMedia the SerialNumber of each disk in /sys/block/*/serial or device/serial
// Any other query gets no rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }
        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        readonly Dictionary<string, object> values;
        internal PropertyDataCollection(Dictionary<string, object> values) { this.values = values; }
        public PropertyData this[string propertyName]
        {
            // An unknown property gives a PropertyData whose Value is null in this stub, whereas
            // System.Management throws a ManagementException.
            get { values.TryGetValue(propertyName, out object value); return new PropertyData(value); }
        }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal ManagementObject(string name, object value) { values[name] = value; }
        public object this[string propertyName] { get { return Properties[propertyName].Value; } }
        public PropertyDataCollection Properties { get { return new PropertyDataCollection(values); } }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get()
        {
            // Only the last word of the query is read as the class name, so a WHERE clause is not
            // applied: a query ending in a condition gets no rows here, unlike WMI, which filters
            // the class by it.
            string cls = query.Split(' ').LastOrDefault() ?? "";
            if (cls.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase)) return new ManagementObjectCollection(SerialPorts());
            if (cls.Equals("Win32_PhysicalMedia", StringComparison.OrdinalIgnoreCase)) return new ManagementObjectCollection(Disks());
            return new ManagementObjectCollection(new List<ManagementObject>());
        }

        static List<ManagementObject> SerialPorts()
        {
            List<ManagementObject> result = new List<ManagementObject>();
            if (!Directory.Exists("/sys/class/tty")) return result;
            int com = 0;
            foreach (string dir in Directory.GetDirectories("/sys/class/tty").OrderBy(d => d, StringComparer.Ordinal))
            {
                string uevent = Path.Combine(dir, "device", "uevent");
                if (!Directory.Exists(Path.Combine(dir, "device", "driver")) || !File.Exists(uevent)) continue;
                string driverName = File.ReadAllLines(uevent).Where(l => l.StartsWith("DRIVER=")).Select(l => l.Substring(7)).FirstOrDefault() ?? "serial";
                com++;
                result.Add(new ManagementObject("Name", driverName + " " + Path.GetFileName(dir) + " (COM" + com + ")"));
            }
            return result;
        }

        static List<ManagementObject> Disks()
        {
            List<ManagementObject> result = new List<ManagementObject>();
            if (!Directory.Exists("/sys/block")) return result;
            foreach (string dir in Directory.GetDirectories("/sys/block").OrderBy(d => d, StringComparer.Ordinal))
            {
                foreach (string file in new[] { Path.Combine(dir, "serial"), Path.Combine(dir, "device", "serial") })
                {
                    if (!File.Exists(file)) continue;
                    string serial = File.ReadAllText(file);
                    if (serial.Trim().Length == 0) continue;
                    result.Add(new ManagementObject("SerialNumber", serial));
                    break;
                }
            }
            return result;
        }

        public void Dispose() { }
    }
}
