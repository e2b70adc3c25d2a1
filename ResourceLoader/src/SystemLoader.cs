using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using PowerCfg;
using PwrTest;

namespace ResourceLoader
{
    /// <summary>
    /// Drives the CPU and disk through the load profiles, at each P-state in turn. A profile file has
    /// one step a line, "seconds,CPU percent on every core,disk MB/s" ('#' starts a comment).
    /// </summary>
    public class SystemLoader
    {
        const int SliceMilliseconds = 100;

        struct Step
        {
            public int Seconds;
            public double CpuPercent;
            public double DiskMBps;
        }

        readonly List<Step> steps = new List<Step>();
        int cpuLoaders;
        string diskFile;

        /// <summary>Length of all the profiles read, in seconds.</summary>
        public int ProfileLength
        {
            get
            {
                int seconds = 0;
                foreach (Step step in steps)
                    seconds += step.Seconds;
                return seconds;
            }
        }

        /// <summary>Reads every profile in the folder, in name order; none when the folder is missing.</summary>
        public void ReadProfiles(string folder)
        {
            steps.Clear();
            if (!Directory.Exists(folder))
                return;
            string[] files = Directory.GetFiles(folder);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
                foreach (string line in File.ReadAllLines(file))
                {
                    string text = line.Split('#')[0].Trim();
                    if (text.Length == 0)
                        continue;
                    string[] parts = text.Split(',');
                    double[] fields = new double[parts.Length];
                    for (int i = 0; i < parts.Length; i++)
                        fields[i] = double.Parse(parts[i], CultureInfo.InvariantCulture);
                    steps.Add(new Step { Seconds = (int)fields[0], CpuPercent = fields[1], DiskMBps = fields[2] });
                }
        }

        /// <summary>One CPU loader per processor and a disk loader; what was learned goes to the file.</summary>
        public void CreateLoaders(string syscharPath)
        {
            cpuLoaders = Environment.ProcessorCount;
            diskFile = Path.Combine(Path.GetTempPath(), "diskload" + Environment.MachineName + ".tmp");
            cpuStates cpu = PwrTestEx.cpuInfo[0];
            string[] states = new string[cpu.number_of_pState];
            for (int k = 0; k < states.Length; k++)
                states[k] = cpu.pState[k].freq + "MHz@" + cpu.pState[k].purcent + "%";
            File.WriteAllLines(syscharPath, new[]
            {
                "Processors," + cpuLoaders,
                "PStates," + string.Join(";", states),
                "DiskLoadFile," + diskFile
            });
        }

        /// <summary>
        /// Holds each P-state of the first processor in turn, runs the profiles at it, then idles 10 s;
        /// runs the profiles once when there are no P-states. Stops once durationSeconds have passed,
        /// and gives the user's processor settings back at the end.
        /// </summary>
        public void RunLoadersWithPStates(bool verbose, int durationSeconds, PowerSource source)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(durationSeconds);
            cpuStates cpu = PwrTestEx.cpuInfo[0];
            if (cpu.number_of_pState == 0)
            {
                RunProfiles(verbose, end);
                return;
            }
            int userMin = PowerCfgEx.GetMinProcessorState(source);
            int userMax = PowerCfgEx.GetMaxProcessorState(source);
            try
            {
                for (int k = 0; k < cpu.number_of_pState && DateTime.UtcNow < end; k++)
                {
                    if (verbose)
                        Console.WriteLine("P-state " + cpu.pState[k].freq + " MHz");
                    PowerCfgEx.SetProcessorState(cpu.pState[k].purcent, cpu.pState[k].purcent, source);
                    PowerCfgEx.SetActiveState();
                    RunProfiles(verbose, end);
                    Thread.Sleep(10000);
                }
            }
            finally
            {
                PowerCfgEx.SetProcessorState(userMin, userMax, source);
                PowerCfgEx.SetActiveState();
            }
        }

        void RunProfiles(bool verbose, DateTime end)
        {
            foreach (Step step in steps)
            {
                int seconds = Math.Min(step.Seconds, (int)Math.Ceiling((end - DateTime.UtcNow).TotalSeconds));
                if (seconds <= 0)
                    return;
                if (verbose)
                    Console.WriteLine("Load " + step.CpuPercent + "% CPU, " + step.DiskMBps + " MB/s disk, " + seconds + " s");
                List<Thread> loaders = new List<Thread>();
                for (int i = 0; i < cpuLoaders; i++)
                    loaders.Add(new Thread(() => LoadCpu(step.CpuPercent, seconds)));
                loaders.Add(new Thread(() => LoadDisk(step.DiskMBps, seconds)));
                loaders.ForEach(t => t.Start());
                loaders.ForEach(t => t.Join());
            }
        }

        /// <summary>Busy for the CPU share of each short slice, asleep for the rest.</summary>
        static void LoadCpu(double percent, int seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < seconds * 1000L)
            {
                long sliceEnd = clock.ElapsedMilliseconds + SliceMilliseconds;
                long busyEnd = clock.ElapsedMilliseconds + (long)(SliceMilliseconds * percent / 100);
                while (clock.ElapsedMilliseconds < busyEnd) { }
                long rest = sliceEnd - clock.ElapsedMilliseconds;
                if (rest > 0)
                    Thread.Sleep((int)rest);
            }
        }

        /// <summary>Writes the rate to the disk load file, flushed to the disk, slice by slice.</summary>
        void LoadDisk(double mbPerSecond, int seconds)
        {
            if (mbPerSecond <= 0)
            {
                Thread.Sleep(seconds * 1000);
                return;
            }
            byte[] chunk = new byte[(int)(mbPerSecond * 1024 * 1024 * SliceMilliseconds / 1000)];
            Stopwatch clock = Stopwatch.StartNew();
            using (FileStream stream = new FileStream(diskFile, FileMode.Create, FileAccess.Write))
            {
                for (int slice = 1; clock.ElapsedMilliseconds < seconds * 1000L; slice++)
                {
                    if (stream.Position > 64 * 1024 * 1024)
                        stream.Position = 0;
                    stream.Write(chunk, 0, chunk.Length);
                    stream.Flush(true);
                    long rest = slice * SliceMilliseconds - clock.ElapsedMilliseconds;
                    if (rest > 0)
                        Thread.Sleep((int)rest);
                }
            }
            File.Delete(diskFile);
        }
    }
}
