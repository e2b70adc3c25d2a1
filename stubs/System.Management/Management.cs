// Stand-in for Windows Management Instrumentation (System.Management), which Mono lacks.
// It answers queries from the machine file named by WMI_MACHINE (stubs/machines/*.txt): each
// "[namespace Class]" header starts an instance (namespace root\cimv2 when left out), each
// "Name type value" line gives it a property, typed as WMI types it. Two types are live:
// "brightness" (what WmiSetBrightness last set) and "discharge base perCpu perBrightness period",
// a battery discharge rate in mW that follows this machine's CPU load (/proc/stat) and the
// brightness while the monitor stand-in's state file (MONITOR_STATE, by default /tmp/monitor-state;
// see stubs/win32) says on, or is missing, and changes only every period seconds, to their average
// over the period before, as a battery's figure does.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectSearcher
    {
        readonly string scope;
        readonly string className;

        public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            className = queryString.Trim().Split(' ').Last();
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Machine.Load().Where(o =>
                string.Equals(o.Scope, scope, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(o.ClassName, className, StringComparison.OrdinalIgnoreCase)).ToList());
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public int Count { get { return objects.Count; } }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObject
    {
        internal string Scope;
        internal string ClassName;
        internal readonly Dictionary<string, Func<object>> Properties = new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName] { get { return GetPropertyValue(propertyName); } }

        public object GetPropertyValue(string propertyName)
        {
            Func<object> value;
            if (!Properties.TryGetValue(propertyName, out value))
                throw new ManagementException("Not found");
            return value();
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (ClassName != "WmiMonitorBrightnessMethods" || methodName != "WmiSetBrightness")
                throw new ManagementException("Method not found");
            Machine.Brightness = Convert.ToByte(args[1]);
            return null;
        }
    }

    static class Machine
    {
        internal static byte Brightness = 100;
        static bool brightnessRead;
        static long lastWindow = -1, lastBusy, lastTotal;
        static uint lastRate;
        static double displaySum;
        static int displayReads;

        internal static List<ManagementObject> Load()
        {
            List<ManagementObject> objects = new List<ManagementObject>();
            string path = Environment.GetEnvironmentVariable("WMI_MACHINE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return objects;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("["))
                {
                    string[] header = line.Trim('[', ']').Split(' ');
                    objects.Add(new ManagementObject
                    {
                        Scope = header.Length > 1 ? header[0] : @"root\cimv2",
                        ClassName = header.Last()
                    });
                    continue;
                }
                string[] parts = line.Split(new[] { ' ' }, 3);
                string value = parts.Length > 2 ? parts[2] : "";
                object typed = Parse(parts[1], value);
                objects.Last().Properties[parts[0]] = parts[1] == "brightness" ? (() => Brightness)
                    : parts[1] == "discharge" ? (Func<object>)(() => DischargeRate(value)) : () => typed;
                if (parts[1] == "brightness" && !brightnessRead)
                {
                    Brightness = byte.Parse(value);
                    brightnessRead = true;
                }
            }
            return objects;
        }

        static object Parse(string type, string value)
        {
            switch (type)
            {
                case "boolean": return bool.Parse(value);
                case "uint8": return byte.Parse(value);
                case "uint16": return ushort.Parse(value);
                case "uint32": return uint.Parse(value);
                case "uint64": return ulong.Parse(value);
                case "uint8[]": return value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(byte.Parse).ToArray();
                default: return value;
            }
        }

        /// <summary>base + perCpu * CPU load (% of the whole machine) + perBrightness * brightness while the monitor is on, in mW, averaged over the last period.</summary>
        static uint DischargeRate(string rule)
        {
            double[] r = rule.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            long window = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / (long)r[3];
            lock (typeof(Machine))
            {
                double display = MonitorOn() ? r[2] * Brightness : 0;
                if (window != lastWindow)
                {
                    long[] jiffies = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Skip(1).Select(long.Parse).ToArray();
                    long total = jiffies.Sum(), busy = total - jiffies[3] - jiffies[4];
                    double load = total > lastTotal && lastWindow >= 0 ? 100.0 * (busy - lastBusy) / (total - lastTotal) : 0;
                    lastRate = (uint)(r[0] + r[1] * load + (displayReads > 0 && window == lastWindow + 1 ? displaySum / displayReads : display));
                    displaySum = 0;
                    displayReads = 0;
                    lastWindow = window;
                    lastBusy = busy;
                    lastTotal = total;
                }
                displaySum += display;
                displayReads++;
                return lastRate;
            }
        }

        static bool MonitorOn()
        {
            string path = Environment.GetEnvironmentVariable("MONITOR_STATE");
            path = string.IsNullOrEmpty(path) ? "/tmp/monitor-state" : path;
            return !File.Exists(path) || File.ReadAllText(path).Trim() != "0";
        }
    }
}
