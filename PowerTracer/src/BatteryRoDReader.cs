using System;
using System.IO;
using System.Management;
using Tools;

namespace PowerTracer
{
    /// <summary>
    /// Reads the battery's rate of discharge (WMI root\WMI BatteryStatus) and records it, in watts,
    /// once a second to power.csv.
    /// </summary>
    public class BatteryRoDReader
    {
        readonly string dataFolder;
        readonly int durationSeconds;

        public BatteryRoDReader(string dataFolder, int durationSeconds)
        {
            this.dataFolder = dataFolder;
            this.durationSeconds = durationSeconds;
            try
            {
                BatteryFound = Status("DischargeRate") != null;
            }
            catch (Exception)
            {
                BatteryFound = false;
            }
        }

        public bool BatteryFound { get; private set; }

        /// <summary>True when the machine runs from its battery, not from the mains.</summary>
        public bool OnBattery()
        {
            return BatteryFound && !(bool)Status("PowerOnline");
        }

        /// <summary>Thread body: writes power.csv for the duration.</summary>
        public void StoreRoDTrace()
        {
            TraceFile.Log(Path.Combine(dataFolder, "power.csv"), durationSeconds, 1, () => new[] { Watts() });
        }

        /// <summary>The rate of discharge now, in watts.</summary>
        internal double Watts()
        {
            return Convert.ToDouble(Status("DischargeRate")) / 1000;
        }

        static object Status(string property)
        {
            foreach (ManagementObject battery in new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM BatteryStatus").Get())
                return battery[property];
            return null;
        }
    }
}
