using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tools;

namespace PowerTracer
{
    /// <summary>
    /// The regression's input and output: watts per row, the component columns per row, and the
    /// fitted coefficients.
    /// </summary>
    public class RegressionMatrics
    {
        public double[] PowerData;
        public double[][] ComponentData;
        public double[] Coefficients;
    }

    public class Matrix
    {
        /// <summary>Writes the first columns of each row as a CSV line.</summary>
        public static void WriteToCSV(double[][] data, int columns, string filename)
        {
            string[] lines = new string[data.Length];
            for (int r = 0; r < data.Length; r++)
            {
                string[] values = new string[Math.Min(columns, data[r].Length)];
                for (int c = 0; c < values.Length; c++)
                    values[c] = data[r][c].ToString(CultureInfo.InvariantCulture);
                lines[r] = string.Join(",", values);
            }
            File.WriteAllLines(filename, lines);
        }
    }

    /// <summary>
    /// Fits the power model: for p P-states the columns are [0..p-1] summed % processor time of the
    /// cores at each state, [p..2p-2] share of cores at each state but the last, [2p-1] 1 (system
    /// base), [2p] disk bytes/s, [2p+1] brightness while the monitor is on, [2p+2] monitor on.
    /// </summary>
    public class RegressionSolver
    {
        /// <summary>
        /// Joins power.csv and monitor.csv (in tracePath) with the counter logs (in counterPath) on
        /// the second: one row per second of the power trace that has CPU samples. A core with no
        /// frequency sample counts at the last state; a missing trace counts as zeros. The seconds before
        /// monitor.csv's first sample count as monitor on, at that sample's brightness.
        /// </summary>
        public static RegressionMatrics RegressionCreateMatrix(string tracePath, int p, double[] psFreq, string counterPath)
        {
            SortedDictionary<long, double[]> power = TraceFile.Read(Path.Combine(tracePath, "power.csv"));
            SortedDictionary<long, double[]> monitor = TraceFile.Read(Path.Combine(tracePath, "monitor.csv"));
            SortedDictionary<long, double[]> disk = TraceFile.Read(Path.Combine(counterPath, "diskBW.csv"));
            SortedDictionary<long, double[]>[] cpu = new SortedDictionary<long, double[]>[Environment.ProcessorCount];
            SortedDictionary<long, double[]>[] freq = new SortedDictionary<long, double[]>[Environment.ProcessorCount];
            for (int i = 0; i < cpu.Length; i++)
            {
                cpu[i] = TraceFile.Read(Path.Combine(counterPath, "cpuPerPeriod" + i + ".csv"));
                freq[i] = TraceFile.Read(Path.Combine(counterPath, "cpuFreq" + i + ".csv"));
            }

            long monitorStart = long.MinValue;
            double[] monitorBefore = null;
            foreach (KeyValuePair<long, double[]> first in monitor)
            {
                monitorStart = first.Key;
                monitorBefore = new double[] { 1, first.Value[1] };
                break;
            }
            List<double> watts = new List<double>();
            List<double[]> rows = new List<double[]>();
            foreach (KeyValuePair<long, double[]> sample in power)
            {
                long t = sample.Key;
                double[] row = new double[2 * p + 3];
                int cores = 0;
                for (int i = 0; i < cpu.Length; i++)
                {
                    double[] util, mhz;
                    if (!cpu[i].TryGetValue(t, out util))
                        continue;
                    int state = p - 1;
                    if (freq[i].TryGetValue(t, out mhz))
                    {
                        state = 0;
                        for (int k = 1; k < p; k++)
                            if (Math.Abs(psFreq[k] - mhz[0]) < Math.Abs(psFreq[state] - mhz[0]))
                                state = k;
                    }
                    row[state] += util[0];
                    if (state < p - 1)
                        row[p + state] += 1;
                    cores++;
                }
                if (cores == 0)
                    continue;
                for (int k = p; k < 2 * p - 1; k++)
                    row[k] /= cores;
                row[2 * p - 1] = 1;
                double[] values;
                if (disk.TryGetValue(t, out values))
                    row[2 * p] = values[0];
                if (t < monitorStart)
                    values = monitorBefore;
                else
                    monitor.TryGetValue(t, out values);
                if (values != null && values[0] > 0)
                {
                    row[2 * p + 1] = values[1];
                    row[2 * p + 2] = 1;
                }
                watts.Add(sample.Value[0]);
                rows.Add(row);
            }
            return new RegressionMatrics { PowerData = watts.ToArray(), ComponentData = rows.ToArray() };
        }

        /// <summary>
        /// Least squares over the first 2p+1+nMetric columns. A column that is all zero or depends on
        /// earlier ones gets 0; fewer rows than columns give an empty array.
        /// </summary>
        public static double[] Regression2(RegressionMatrics matrix, int p, int nMetric)
        {
            int columns = 2 * p + 1 + nMetric;
            int rows = Math.Min(matrix.PowerData.Length, matrix.ComponentData.Length);
            if (rows < columns)
                return new double[0];
            // Gram-Schmidt: q holds the orthonormal kept columns, r the triangle that maps them back.
            List<double[]> q = new List<double[]>();
            List<int> kept = new List<int>();
            double[,] r = new double[columns, columns];
            for (int c = 0; c < columns; c++)
            {
                double[] v = new double[rows];
                for (int i = 0; i < rows; i++)
                    v[i] = matrix.ComponentData[i][c];
                double norm = Math.Sqrt(Dot(v, v));
                for (int k = 0; k < q.Count; k++)
                {
                    double dot = Dot(q[k], v);
                    r[k, q.Count] = dot;
                    for (int i = 0; i < rows; i++)
                        v[i] -= dot * q[k][i];
                }
                double rest = Math.Sqrt(Dot(v, v));
                if (norm == 0 || rest <= 1e-9 * norm)
                    continue;
                r[q.Count, q.Count] = rest;
                for (int i = 0; i < rows; i++)
                    v[i] /= rest;
                q.Add(v);
                kept.Add(c);
            }
            double[] y = new double[rows];
            Array.Copy(matrix.PowerData, y, rows);
            double[] solution = new double[q.Count];
            for (int k = q.Count - 1; k >= 0; k--)
            {
                double sum = Dot(q[k], y);
                for (int j = k + 1; j < q.Count; j++)
                    sum -= r[k, j] * solution[j];
                solution[k] = sum / r[k, k];
            }
            double[] coefficients = new double[columns];
            for (int k = 0; k < kept.Count; k++)
                coefficients[kept[k]] = solution[k];
            return coefficients;
        }

        /// <summary>Sets negative slopes (CPU per state, disk, monitor) to 0; the bases stay.</summary>
        public static double[] Rebalance(double[] coefficients, int p, int nMetric)
        {
            double[] result = (double[])coefficients.Clone();
            for (int c = 0; c < result.Length; c++)
                if ((c < p || c == 2 * p || c == 2 * p + 1) && result[c] < 0)
                    result[c] = 0;
            return result;
        }

        static double Dot(double[] a, double[] b)
        {
            double sum = 0;
            for (int i = 0; i < a.Length; i++)
                sum += a[i] * b[i];
            return sum;
        }
    }
}
