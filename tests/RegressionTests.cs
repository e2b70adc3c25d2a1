/*
 * Writes synthetic per-second traces with known coefficients and checks that RegressionSolver
 * recovers them. It also covers missing traces, a monitor trace that starts late, too few rows,
 * Rebalance, and the XML form of PowerModel's per-frequency maps.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using PowerTracer;
using Tools;
using Xunit;

namespace Tests
{
    public class RegressionTests
    {
        const long Start = 1700000000;
        static readonly double[] Freq = { 2000, 1000 };
        static readonly int Cores = Environment.ProcessorCount;

        /// <summary>
        /// Synthetic traces: watts = 20 base + 0.3/% at 2000 MHz, 0.1/% at 1000 MHz, 4 W per core share
        /// at 2000 MHz, 1e-6 W per disk byte/s, and 0.05 W per brightness point + 6 W while the monitor is on.
        /// </summary>
        static string Traces(int seconds, bool withFreq, bool withDisk, bool withMonitor)
        {
            string folder = Stubs.TempDir();
            Random random = new Random(7);
            var cpu = Enumerable.Range(0, Cores).Select(i => new StreamWriter(Path.Combine(folder, "cpuPerPeriod" + i + ".csv"))).ToArray();
            var freq = Enumerable.Range(0, Cores).Select(i => new StreamWriter(Path.Combine(folder, "cpuFreq" + i + ".csv"))).ToArray();
            using (StreamWriter power = new StreamWriter(Path.Combine(folder, "power.csv")))
            using (StreamWriter disk = new StreamWriter(Path.Combine(folder, "diskBW.csv")))
            using (StreamWriter monitor = new StreamWriter(Path.Combine(folder, "monitor.csv")))
            {
                for (long t = Start; t < Start + seconds; t++)
                {
                    double watts = 20;
                    for (int i = 0; i < Cores; i++)
                    {
                        // For example, with 2 cores, one fast at 50% and one slow at 20%, a
                        // second's watts are 20 + 15 + 2 + 2 = 39.
                        double util = random.Next(0, 101);
                        bool fast = withFreq && random.Next(2) == 0;
                        watts += util * (fast ? 0.3 : 0.1) + (fast ? 4.0 / Cores : 0);
                        cpu[i].WriteLine(t + "," + util);
                        // Fast cores record 1990 MHz and slow cores 1010, close to the 2000 and
                        // 1000 in Freq.
                        freq[i].WriteLine(t + "," + (fast ? 1990 : 1010));
                    }
                    // Drawn every second whatever the flags, so the seed-7 sequence, and with it
                    // the CPU data, is the same in every variant.
                    double bytes = random.Next(0, 5000000), on = random.Next(2), brightness = random.Next(0, 101);
                    if (withDisk)
                        watts += bytes * 1e-6;
                    if (withMonitor)
                        watts += on * (brightness * 0.05 + 6);
                    disk.WriteLine(t + "," + bytes);
                    monitor.WriteLine(t + "," + on + "," + brightness);
                    // Only power has fractional values, so only it is formatted with the invariant
                    // culture.
                    power.WriteLine(t + "," + watts.ToString(CultureInfo.InvariantCulture));
                }
            }
            // Closes the per-core writers so their files are flushed before being read or deleted.
            foreach (StreamWriter w in cpu.Concat(freq))
                w.Close();
            // The disk and monitor files are always written and then deleted when not wanted.
            if (!withFreq) Array.ForEach(Directory.GetFiles(folder, "cpuFreq*"), File.Delete);
            if (!withDisk) File.Delete(Path.Combine(folder, "diskBW.csv"));
            if (!withMonitor) File.Delete(Path.Combine(folder, "monitor.csv"));
            return folder;
        }

        static double[] Fit(string folder)
        {
            RegressionMatrics matrix = RegressionSolver.RegressionCreateMatrix(folder, 2, Freq, folder);
            return RegressionSolver.Regression2(matrix, 2, 2);
        }

        [Fact]
        public void KnownTracesGiveTheirCoefficientsBack()
        {
            double[] c = Fit(Traces(100, true, true, true));
            // The expected order is: slopes at 2000 and 1000 MHz, the 2000 MHz base, the system
            // base, disk per byte/s, the brightness slope, and the monitor-on base.
            double[] expected = { 0.3, 0.1, 4, 20, 1e-6, 0.05, 6 };
            Assert.Equal(expected.Length, c.Length);
            for (int i = 0; i < c.Length; i++)
                Assert.Equal(expected[i], c[i], 6);
        }

        [Fact]
        public void MissingFrequencyDiskAndMonitorTracesGiveZeros()
        {
            double[] c = Fit(Traces(60, false, false, false));
            // Without frequency traces, every core is slow at 0.1 W per %, so only 0.1 and the
            // base of 20 remain.
            Assert.Equal(new[] { 0, 0.1, 0, 20, 0, 0, 0 }, c.Select(v => Math.Round(v, 6)));
        }

        [Fact]
        public void SecondsBeforeTheMonitorTraceCountAsOnAtItsFirstBrightness()
        {
            string folder = Traces(20, false, false, true);
            string[] monitor = File.ReadAllLines(Path.Combine(folder, "monitor.csv"));
            // Drops the first 5 monitor rows; row 0, which now comes before the monitor trace,
            // must take the first remaining brightness with on = 1.
            File.WriteAllLines(Path.Combine(folder, "monitor.csv"), monitor.Skip(5));
            double brightness = double.Parse(monitor[5].Split(',')[2], CultureInfo.InvariantCulture);
            RegressionMatrics matrix = RegressionSolver.RegressionCreateMatrix(folder, 2, Freq, folder);
            Assert.Equal(new[] { brightness, 1 }, matrix.ComponentData[0].Skip(5));
        }

        [Fact]
        public void TooFewRowsGiveAnEmptyArray()
        {
            // 4 seconds of data give too few rows, so the result is an empty array.
            Assert.Empty(Fit(Traces(4, true, true, true)));
        }

        [Fact]
        public void RebalanceZeroesNegativeSlopesOnly()
        {
            double[] c = { -1, 2, -3, 5, -0.5, -2, -7 };
            // Only the two frequency slopes, the disk coefficient and the brightness slope are
            // zeroed when negative; the bases at indices 2, 3 and 6 keep their signs.
            Assert.Equal(new double[] { 0, 2, -3, 5, 0, 0, -7 }, RegressionSolver.Rebalance(c, 2, 2));
        }

        [Fact]
        public void ModelXmlHoldsThePerFrequencyCoefficients()
        {
            PowerModel model = new PowerModel();
            model.cpuCoeffByFreq.Add(2400, 0.25);
            model.cpuBaseByFreq.Add(2400, 1.5);
            model.monitorBrightness.Add(0, 40);
            string xml = new Serializer().SerializeToXmlString(model);
            // Newlines and double spaces are stripped so the check does not depend on the
            // serializer's indentation.
            Assert.Contains("<cpuCoeffByFreq><item key=\"2400\" value=\"0.25\" /></cpuCoeffByFreq>", xml.Replace("\r", "").Replace("\n", "").Replace("  ", ""));
            // The int → byte map writes the value 40 as plain text.
            Assert.Contains("<item key=\"0\" value=\"40\" />", xml);
        }
    }
}
