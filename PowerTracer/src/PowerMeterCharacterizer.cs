using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Tools;

namespace PowerTracer
{
    /// <summary>The kinds of power source the characterizer learns; a battery reports an averaged figure.</summary>
    public enum MachineType
    {
        BatteryAVGMachine
    }

    /// <summary>How the lag is taken from the load steps: the shift of the load with the least error at the figure's updates.</summary>
    public enum FilterLearnMethod
    {
        LocalMinima
    }

    /// <summary>What a power source's figure does to the true power, learned from a stepped load.</summary>
    public class PowerMeterFilter
    {
        /// <summary>Seconds between changes of the figure.</summary>
        public int DownSamplingPeriod = 1;
        /// <summary>Seconds before an update at which the period the figure averages ends.</summary>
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
                Thread[] cores = new Thread[Environment.ProcessorCount];
                for (int i = 0; i < cores.Length; i++)
                    cores[i] = new Thread(() =>
                    {
                        Stopwatch clock = Stopwatch.StartNew();
                        while (clock.ElapsedMilliseconds < phaseSeconds * 1000L) { }
                    });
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
            SortedDictionary<long, double[]> trace = TraceFile.Read(path);
            int n = trace.Count;
            long[] times = new long[n];
            double[] watts = new double[n];
            bool[] load = new bool[n];
            List<double> busyWatts = new List<double>(), idleWatts = new List<double>();
            int index = 0;
            foreach (KeyValuePair<long, double[]> sample in trace)
            {
                times[index] = sample.Key;
                watts[index] = sample.Value[0];
                load[index] = sample.Value[1] > 0;
                if (load[index])
                    busyWatts.Add(watts[index]);
                else
                    idleWatts.Add(watts[index]);
                index++;
            }
            PowerMeterFilter filter = new PowerMeterFilter();
            List<int> changes = new List<int>();
            for (int i = 1; i < n; i++)
                if (watts[i] != watts[i - 1])
                    changes.Add(i);
            if (changes.Count > 1)
            {
                Dictionary<int, int> gaps = new Dictionary<int, int>();
                for (int k = 1; k < changes.Count; k++)
                {
                    int gap = changes[k] - changes[k - 1];
                    int seen;
                    gaps.TryGetValue(gap, out seen);
                    gaps[gap] = seen + 1;
                }
                int most = 0;
                foreach (KeyValuePair<int, int> gap in gaps)
                    if (gap.Value > most || (gap.Value == most && gap.Key < filter.DownSamplingPeriod))
                    {
                        filter.DownSamplingPeriod = gap.Key;
                        most = gap.Value;
                    }
            }
            filter.OffsetStartTimestamp = changes.Count > 0 ? times[changes[0]] : n > 0 ? times[0] : 0;

            double busy = Median(busyWatts);
            double idle = Median(idleWatts);
            List<double> updates = new List<double>();
            for (int step = 1; step < n; step++)
            {
                if (!load[step] || load[step - 1])
                    continue;
                int response = 0, level = 0;
                for (int j = step; j < n && response == 0; j++)
                    if (watts[j] > idle + 0.1 * (busy - idle))
                        response = j;
                for (int j = step; j < n && level == 0; j++)
                    if (watts[j] >= idle + 0.9 * (busy - idle))
                        level = j;
                if (response == 0 || level == 0)
                    continue;
                int count = 0;
                foreach (int c in changes)
                    if (c > response && c <= level)
                        count++;
                updates.Add(count);
            }
            if (updates.Count > 0)
                filter.AveragingPeriods = Math.Max(1, (int)Median(updates));
            // The lag, shorter than a phase: the figure at each update against the mean load over the
            // period ending lag seconds before; the steps' phase on the update grid doesn't count.
            double least = double.MaxValue;
            int period = filter.DownSamplingPeriod;
            for (int lag = 0; lag < phaseSeconds && changes.Count > 0; lag++)
            {
                double error = 0;
                for (int u = changes[0]; u < n; u += period)
                {
                    if (u < phaseSeconds + period)
                        continue;
                    double share = 0;
                    for (int i = u - lag - period + 1; i <= u - lag; i++)
                        if (load[i])
                            share += 1.0 / period;
                    double miss = watts[u] - idle - share * (busy - idle);
                    error += miss * miss;
                }
                if (error < least)
                {
                    least = error;
                    filter.OffsetStart = lag;
                }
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
                double sum = 0;
                foreach (double error in errors)
                {
                    filter.BuiltInErrorAbsolute = Math.Max(filter.BuiltInErrorAbsolute, error);
                    sum += error;
                }
                filter.BuiltInErrorAverage = sum / errors.Count;
            }
            return filter;
        }

        /// <summary>
        /// The number of usable power samples: those from the figure's first change on, where its
        /// update grid starts.
        /// </summary>
        public static int FindOffset(double[] powerData, PowerMeterFilter filter)
        {
            int first = 0;
            for (int i = 1; i < powerData.Length && first == 0; i++)
                if (powerData[i] != powerData[i - 1])
                    first = i;
            return powerData.Length - first;
        }

        /// <summary>One sample per period from the last count samples: the figure just after each update.</summary>
        public static double[] ApplyDownSampling(double[] data, int count, int period)
        {
            int start = data.Length - count;
            double[] sampled = new double[count / period];
            for (int j = 0; j < sampled.Length; j++)
                sampled[j] = data[start + j * period];
            return sampled;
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
            double[][] filtered = new double[count / period][];
            for (int j = 0; j < filtered.Length; j++)
            {
                int end = Math.Min(rows.Length, Math.Max(1, start + j * period - filter.OffsetStart + 1));
                int from = Math.Max(0, end - filter.AveragingPeriods * period);
                double[] row = new double[columns];
                for (int i = from; i < end; i++)
                    for (int c = 0; c < columns; c++)
                        row[c] += rows[i][c] / (end - from);
                row[baseColumn] = 1;
                filtered[j] = row;
            }
            return filtered;
        }

        static double Median(List<double> values)
        {
            double[] sorted = values.ToArray();
            Array.Sort(sorted);
            return sorted.Length == 0 ? 0 : sorted[sorted.Length / 2];
        }
    }
}
