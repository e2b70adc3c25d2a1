/*
 * Tests the load generator, the processor and display power settings, and the performance-counter
 * logger against the machine described by Stubs.Machine. The tests that run loads swap core 0's
 * P-states in PwrTestEx.cpuInfo and always restore them in a finally block, because that array is
 * shared by the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CounterReaders;
using PowerCfg;
using PwrTest;
using ResourceLoader;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Writes each profile text as p&lt;i&gt;.txt in a fresh folder and reads them all; the
        /// syschar.txt path passed to CreateLoaders sits in the same folder.
        /// </summary>
        static SystemLoader Loader(params string[] profiles)
        {
            Stubs.Machine("desktop");
            string folder = Stubs.TempDir();
            for (int i = 0; i < profiles.Length; i++)
                File.WriteAllText(Path.Combine(folder, "p" + i + ".txt"), profiles[i]);
            SystemLoader loader = new SystemLoader();
            loader.ReadProfiles(folder);
            loader.CreateLoaders(Path.Combine(folder, "syschar.txt"));
            return loader;
        }

        [Fact]
        public void ProfileLengthSumsEveryProfileAndIsZeroWithoutFolder()
        {
            // The first field of each step line is its length in seconds, and the # line is not a
            // step: 10 + 20 + 5 = 35.
            Assert.Equal(35, Loader("# steps\n10,0,0\n20,50,1\n", "5,100,0\n").ProfileLength);
            SystemLoader none = new SystemLoader();
            // A folder that does not exist gives no profiles, and so a length of 0.
            none.ReadProfiles(Path.Combine(Stubs.TempDir(), "missing"));
            Assert.Equal(0, none.ProfileLength);
        }

        [Fact]
        public void FullStepLoadsEveryCore()
        {
            SystemLoader loader = Loader("3,100,0\n");
            cpuStates saved = PwrTestEx.cpuInfo[0];
            // Core 0 gets empty P-state info for this run; the saved value goes back even if the
            // run throws.
            PwrTestEx.cpuInfo[0] = new cpuStates();
            TimeSpan before = Process.GetCurrentProcess().TotalProcessorTime;
            try { loader.RunLoadersWithPStates(false, 60, PowerSource.AC); }
            finally { PwrTestEx.cpuInfo[0] = saved; }
            double busy = (Process.GetCurrentProcess().TotalProcessorTime - before).TotalSeconds;
            // A 3-second step at 100 must consume more than 70% of 3 CPU seconds per core; for
            // example, 8 cores must add more than 16.8 seconds.
            Assert.True(busy > 0.7 * 3 * Environment.ProcessorCount, "CPU seconds: " + busy);
        }

        [Fact]
        public void PStateRunGivesTheUsersProcessorSettingsBack()
        {
            SystemLoader loader = Loader("1,0,0\n");
            // The user's battery settings are set first, and the run uses a single P-state at 50%;
            // afterwards the min and max must be back at 20 and 90.
            PowerCfgEx.SetProcessorState(20, 90, PowerSource.Battery);
            cpuStates saved = PwrTestEx.cpuInfo[0];
            PwrTestEx.cpuInfo[0] = new cpuStates { number_of_pState = 1 };
            PwrTestEx.cpuInfo[0].pState[0].purcent = 50;
            try { loader.RunLoadersWithPStates(false, 60, PowerSource.Battery); }
            finally { PwrTestEx.cpuInfo[0] = saved; }
            Assert.Equal(20, PowerCfgEx.GetMinProcessorState(PowerSource.Battery));
            Assert.Equal(90, PowerCfgEx.GetMaxProcessorState(PowerSource.Battery));
        }

        [Fact]
        public void SettingsRoundTripPerPowerSource()
        {
            Stubs.Machine("desktop");
            PowerCfgEx.SetDisplayOffTime(1234, PowerSource.AC);
            PowerCfgEx.SetDimDisplayTime(567, PowerSource.Battery);
            Assert.Equal(1234, PowerCfgEx.GetDisplayOffTime(PowerSource.AC));
            // The battery display-off time stays at 300 after the AC value is set, so each power
            // source keeps its own setting.
            Assert.Equal(300, PowerCfgEx.GetDisplayOffTime(PowerSource.Battery));
            Assert.Equal(567, PowerCfgEx.GetDimDisplayTime(PowerSource.Battery));
        }

        [Fact]
        public void CounterLogsItsTraceAndAMissingCounterNone()
        {
            string folder = Stubs.TempDir();
            CounterReader missing = new CounterReader("PhysicalDisk", "Disk Bytes/sec", "_Total");
            // A counter whose category is not found reports a null category name, and logging it
            // creates no file.
            Assert.Null(missing.GetCategoryName());
            missing.LogCounterAsynch(Path.Combine(folder, "diskBW.csv"), 2, 1);
            CounterReader cpu = new CounterReader("Processor", "% Processor Time", "0");
            Assert.Equal("Processor", cpu.GetCategoryName());
            cpu.LogCounterAsynch(Path.Combine(folder, "cpu.csv"), 3, 1);
            // Gives the 3-second, 1-second-interval log time to finish before CleanUp.
            System.Threading.Thread.Sleep(3500);
            cpu.CleanUp();
            Assert.False(File.Exists(Path.Combine(folder, "diskBW.csv")));
            long[] seconds = Tools.TraceFile.Read(Path.Combine(folder, "cpu.csv")).Keys.ToArray();
            // The log should hold 2–4 rows whose timestamps are consecutive seconds.
            Assert.InRange(seconds.Length, 2, 4);
            Assert.All(seconds.Skip(1), (s, i) => Assert.Equal(seconds[i] + 1, s));
        }
    }
}
