/*
 * Exercises the power readers under the Stubs setup. The first test reads watts from a WattsUp
 * meter on a serial device while every core is spun for 5 seconds partway through the trace. The
 * second test reads the battery's discharge rate on the laptop machine, which must stay within a
 * fixed band.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PowerTracer;
using Tools;
using Xunit;

namespace Tests
{
    public class MeterTests
    {
        [Fact]
        public void ReaderFindsTheMeterAndRecordsWattsThatRiseUnderLoad()
        {
            string folder = Stubs.TempDir();
            using (Stubs.Meter("/dev/ttyUSB7"))
            {
                // The trace thread is joined after the load without being stopped, so WattsUpInit
                // has to end on its own.
                WattsUpReader reader = new WattsUpReader(folder, 10);
                Assert.True(reader.WattsUpFound);
                Thread trace = new Thread(reader.WattsUpInit);
                trace.Start();
                Thread.Sleep(5000);
                long loadStart = TraceFile.Now();
                // Starts one busy-spinning thread per core for 5 seconds, starting 5 seconds into
                // the trace.
                Thread[] cores = Enumerable.Range(0, Environment.ProcessorCount).Select(i => new Thread(() =>
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    while (clock.ElapsedMilliseconds < 5000) { }
                })).ToArray();
                Array.ForEach(cores, c => c.Start());
                trace.Join();
                var power = TraceFile.Read(Path.Combine(folder, "power.csv"));
                // The lowest idle reading comes from before the load, and the highest loaded
                // reading skips its first second; the two must differ by more than 10 W per core,
                // for example 40 W on 4 cores.
                double idle = power.Where(p => p.Key < loadStart).Min(p => p.Value[0]);
                double busy = power.Where(p => p.Key > loadStart + 1).Max(p => p.Value[0]);
                Assert.True(busy > idle + 10 * Environment.ProcessorCount, idle + " W idle, " + busy + " W loaded");
            }
        }

        [Fact]
        public void BatteryTraceRecordsTheDischargeRateInWatts()
        {
            Stubs.Machine("laptop");
            MonitorPwr.MonitorPwrEx.SetBrightness(70); // the machine file's level, which a monitor test may have changed
            string folder = Stubs.TempDir();
            BatteryRoDReader battery = new BatteryRoDReader(folder, 2);
            Assert.True(battery.BatteryFound);
            Assert.True(battery.OnBattery());
            battery.StoreRoDTrace();
            // Each recorded discharge rate must lie between 8.8 and 23.8 W.
            Assert.All(TraceFile.Read(Path.Combine(folder, "power.csv")).Values, w => Assert.InRange(w[0], 8.8, 8.8 + 0.15 * 100));
        }
    }
}
