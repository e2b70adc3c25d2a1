using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Tools;

namespace PowerTracer
{
    /// <summary>
    /// Finds a Watts up? meter on the serial ports and records its watts, once a second, to power.csv.
    /// Protocol: "#V,R,0;" asks the version, "#L,W,3,E,,1;" starts external logging every second,
    /// and each "#d,…;" record's fourth field is tenths of a watt.
    /// </summary>
    public class WattsUpReader
    {
        readonly string dataFolder;
        readonly int durationSeconds;
        string portName;

        public WattsUpReader(string dataFolder, int durationSeconds)
        {
            this.dataFolder = dataFolder;
            this.durationSeconds = durationSeconds;
            foreach (string name in SerialPort.GetPortNames())
            {
                try
                {
                    using (SerialPort port = Open(name))
                    {
                        port.Write("#V,R,0;");
                        if (ReadRecord(port).StartsWith("#v"))
                        {
                            portName = name;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public bool WattsUpFound
        {
            get { return portName != null; }
        }

        /// <summary>Thread body: has the meter log every second and writes power.csv for the duration.</summary>
        public void WattsUpInit()
        {
            double watts = double.NaN;
            using (SerialPort port = Open(portName))
            {
                port.Write("#L,W,3,E,,1;");
                Thread reader = new Thread(() =>
                {
                    try
                    {
                        while (port.IsOpen)
                        {
                            string[] fields = ReadRecord(port).Split(',');
                            if (fields[0] == "#d" && fields.Length > 3)
                                watts = double.Parse(fields[3], CultureInfo.InvariantCulture) / 10;
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
                reader.IsBackground = true;
                reader.Start();
                TraceFile.Log(Path.Combine(dataFolder, "power.csv"), durationSeconds, 1, () =>
                {
                    double last = watts;
                    watts = double.NaN;
                    return double.IsNaN(last) ? null : new[] { last };
                });
            }
        }

        static SerialPort Open(string name)
        {
            SerialPort port = new SerialPort(name, 115200, Parity.None, 8, StopBits.One);
            port.ReadTimeout = 2000;
            port.WriteTimeout = 2000;
            port.Open();
            port.DiscardInBuffer();
            return port;
        }

        /// <summary>The next record, from '#' to before ';'.</summary>
        static string ReadRecord(SerialPort port)
        {
            string record = port.ReadTo(";");
            return record.Substring(Math.Max(0, record.IndexOf('#')));
        }
    }
}
