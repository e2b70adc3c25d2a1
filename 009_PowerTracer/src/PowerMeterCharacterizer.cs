using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Tools;

namespace PowerTracer
{
    /// <summary>The kinds of power source the characterizer learns; a battery reports an averaged figure.</summary>
    public enum MachineType
    {
        BatteryAVGMachine
    }

    /// <summary>How the lag is taken from the load steps: the smallest response time seen.</summary>
    public enum FilterLearnMethod
    {
        LocalMinima
    }

    /// <summary>What a power source's figure does to the true power, learned from a stepped load.</summary>
    public class PowerMeterFilter
    {
        /// <summary>Seconds between changes of the figure.</summary>
        public int DownSamplingPeriod = 1;
        /// <summary>Seconds from a load change to the figure's first response.</summary>
        public int OffsetStart;
        /// <summary>Trace time (Unix seconds) of the figure's first change: the phase of its updates.</summary>
        public long OffsetStartTimestamp;
        /// <summary>Update periods the figure averages the power over.</summary>
        public int AveragingPeriods = 1;
        /// <summary>Largest error of the figure on steady load, in watts.</summary>
        public double BuiltInErrorAbsolute;
        /// <summary>Mean error of the figure on steady load, in watts.</summary>
        public double BuiltInErrorAverage;
    }

    /// <summary>
    /// Learns a power source's filter by loading every core fully, then idling, phaseSeconds each,
    /// repetitions times, while the battery's figure is recorded; then brings the power trace and the
    /// component rows to the figure's period so they stay aligned.
    /// </summary>
    public class PowerMeterCharacterizer
    {
        readonly int phaseSeconds;
        readonly int repetitions;

        public PowerMeterCharacterizer(MachineType machineType, int phaseSeconds, int repetitions)
        {
            this.phaseSeconds = phaseSeconds;
            this.repetitions = repetitions;
        }

        /// <summary>
        /// Runs the stepped load and records "time,watts,load" to traceName.csv in the working folder;
        /// returns its path. With usePreCollected, a trace already there is taken as it is.
        /// </summary>
        public string PerformCharacterizationLoading(string traceName, bool usePreCollected)
        {
            string path = Path.GetFullPath(traceName + ".csv");
            if (usePreCollected && File.Exists(path))
                return path;
            BatteryRoDReader battery = new BatteryRoDReader(Path.GetDirectoryName(path), 0);
            bool loaded = false;
            Thread recorder = new Thread(() => TraceFile.Log(path, 2 * phaseSeconds * repetitions, 1,
                () => new[] { battery.Watts(), loaded ? 1 : 0 }));
            recorder.Start();
            for (int r = 0; r < repetitions; r++)
            {
                loaded = true;
                Thread[] cores = Enumerable.Range(0, Environment.ProcessorCount).Select(i => new Thread(() =>
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    while (clock.ElapsedMilliseconds < phaseSeconds * 1000L) { }
                })).ToArray();
                Array.ForEach(cores, c => c.Start());
                Array.ForEach(cores, c => c.Join());
                loaded = false;
                Thread.Sleep(phaseSeconds * 1000);
            }
            recorder.Join();
            return path;
        }

        /// <summary>Learns the filter from a "time,watts,load" trace.</summary>
        public PowerMeterFilter ObtainFilterParameters(string path, FilterLearnMethod method)
        {
            KeyValuePair<long, double[]>[] trace = TraceFile.Read(path).ToArray();
            double[] watts = trace.Select(s => s.Value[0]).ToArray();
            bool[] load = trace.Select(s => s.Value[1] > 0).ToArray();
            int n = watts.Length;
            PowerMeterFilter filter = new PowerMeterFilter();
            List<int> changes = Enumerable.Range(1, Math.Max(0, n - 1)).Where(i => watts[i] != watts[i - 1]).ToList();
            if (changes.Count > 1)
                filter.DownSamplingPeriod = changes.Skip(1).Select((c, k) => c - changes[k])
                    .GroupBy(g => g).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
            filter.OffsetStartTimestamp = changes.Count > 0 ? trace[changes[0]].Key : n > 0 ? trace[0].Key : 0;

            double busy = Median(watts.Where((w, i) => load[i]));
            double idle = Median(watts.Where((w, i) => !load[i]));
            List<int> lags = new List<int>(), updates = new List<int>();
            foreach (int step in Enumerable.Range(1, Math.Max(0, n - 1)).Where(i => load[i] && !load[i - 1]))
            {
                int response = Enumerable.Range(step, n - step).FirstOrDefault(j => watts[j] > idle + 0.1 * (busy - idle));
                int level = Enumerable.Range(step, n - step).FirstOrDefault(j => watts[j] >= idle + 0.9 * (busy - idle));
                if (response == 0 || level == 0)
                    continue;
                lags.Add(response - step);
                updates.Add(changes.Count(c => c > response && c <= level));
            }
            if (lags.Count > 0)
            {
                filter.OffsetStart = lags.Min();
                filter.AveragingPeriods = Math.Max(1, (int)Median(updates.Select(u => (double)u)));
            }

            int settle = filter.OffsetStart + (filter.AveragingPeriods + 1) * filter.DownSamplingPeriod;
            List<double> errors = new List<double>();
            for (int i = 0, since = 0; i < n; i++, since++)
            {
                if (i > 0 && load[i] != load[i - 1])
                    since = 0;
                if (since >= settle)
                    errors.Add(Math.Abs(watts[i] - (load[i] ? busy : idle)));
            }
            if (errors.Count > 0)
            {
                filter.BuiltInErrorAbsolute = errors.Max();
                filter.BuiltInErrorAverage = errors.Average();
            }
            return filter;
        }

        /// <summary>
        /// The number of usable power samples: those from the figure's first change on, where its
        /// update grid starts.
        /// </summary>
        public static int FindOffset(double[] powerData, PowerMeterFilter filter)
        {
            int first = Enumerable.Range(1, Math.Max(0, powerData.Length - 1)).FirstOrDefault(i => powerData[i] != powerData[i - 1]);
            return powerData.Length - first;
        }

        /// <summary>One sample per period from the last count samples: the figure just after each update.</summary>
        public static double[] ApplyDownSampling(double[] data, int count, int period)
        {
            int start = data.Length - count;
            return Enumerable.Range(0, count / period).Select(j => data[start + j * period]).ToArray();
        }

        /// <summary>
        /// One component row per downsampled power sample: the first columns averaged over the
        /// figure's window (the AveragingPeriods periods up to OffsetStart seconds before the
        /// update); the system-base column stays 1.
        /// </summary>
        public static double[][] FilterRegressionMatrix(double[][] rows, int columns, int count, int baseColumn, PowerMeterFilter filter)
        {
            int start = rows.Length - count;
            int period = filter.DownSamplingPeriod;
            return Enumerable.Range(0, count / period).Select(j =>
            {
                int end = Math.Min(rows.Length, Math.Max(1, start + j * period - filter.OffsetStart + 1));
                int from = Math.Max(0, end - filter.AveragingPeriods * period);
                double[] row = new double[columns];
                for (int i = from; i < end; i++)
                    for (int c = 0; c < columns; c++)
                        row[c] += rows[i][c] / (end - from);
                row[baseColumn] = 1;
                return row;
            }).ToArray();
        }

        static double Median(IEnumerable<double> values)
        {
            double[] sorted = values.OrderBy(v => v).ToArray();
            return sorted.Length == 0 ? 0 : sorted[sorted.Length / 2];
        }
    }
}
