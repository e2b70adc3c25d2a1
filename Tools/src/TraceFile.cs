using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Tools
{
    /// <summary>
    /// The per-second trace files: one sample a line, "time,value[,value…]", time in whole seconds
    /// since the Unix epoch (UTC), numbers in the invariant culture.
    /// </summary>
    public static class TraceFile
    {
        /// <summary>
        /// Writes sample() to the file at each whole interval of seconds for the duration, or until
        /// stop() says so; a sample that fails or gives null is left out.
        /// </summary>
        public static void Log(string path, int durationSeconds, int intervalSeconds, Func<double[]> sample, Func<bool> stop = null)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                long end = Now() + durationSeconds;
                while (Now() < end && (stop == null || !stop()))
                {
                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    Thread.Sleep((int)(1000 * (intervalSeconds - now.ToUnixTimeSeconds() % intervalSeconds)) - now.Millisecond);
                    double[] values;
                    try { values = sample(); }
                    catch (Exception) { values = null; }
                    if (values == null)
                        continue;
                    string line = Now().ToString();
                    foreach (double value in values)
                        line += "," + value.ToString(CultureInfo.InvariantCulture);
                    writer.WriteLine(line);
                    writer.Flush();
                }
            }
        }

        /// <summary>The samples by second; a missing file gives none (opened, not looked up: MONO_IOMAP maps only opens).</summary>
        public static SortedDictionary<long, double[]> Read(string path)
        {
            SortedDictionary<long, double[]> samples = new SortedDictionary<long, double[]>();
            FileStream stream;
            try
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (FileNotFoundException)
            {
                return samples;
            }
            catch (DirectoryNotFoundException)
            {
                return samples;
            }
            using (stream)
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split(',');
                    if (fields.Length > 1)
                    {
                        long time = long.Parse(fields[0]);
                        double[] values = new double[fields.Length - 1];
                        for (int i = 1; i < fields.Length; i++)
                            values[i - 1] = double.Parse(fields[i], CultureInfo.InvariantCulture);
                        samples[time] = values;
                    }
                }
            }
            return samples;
        }

        public static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
