/*
 * Builds a battery-style power reading that refreshes every Period seconds, at timestamps of a
 * fixed phase, to the mean of an earlier window. The first test writes it as a trace and checks
 * that PowerMeterCharacterizer learns that period, lag and phase. The second test checks that the
 * downsampled figure and the filtered regression rows come out the same length and stay
 * row-for-row equal.
 */
using System;
using System.IO;
using System.Linq;
using PowerTracer;
using Xunit;

namespace Tests
{
    public class FilterTests
    {
        const int Period = 5, Lag = 2, Phase = 3;
        const long Start = 1700000000;

        /// <summary>
        /// A battery's figure over a stepped load (20 s loaded, 20 s idle, so every step meets the updates
        /// at the same phase): 10 W idle, 30 W loaded, updated at times ≡ Phase (mod Period) to the mean
        /// power over the period ending Lag s before.
        /// </summary>
        static void Stepped(int seconds, out double[] power, out double[] figure, out bool[] load)
        {
            // The load is on for seconds 20–39, 60–79 and so on.
            load = Enumerable.Range(0, seconds).Select(i => i / 20 % 2 == 1).ToArray();
            double[] truth = load.Select(l => l ? 30.0 : 10.0).ToArray();
            power = truth;
            figure = new double[seconds];
            for (int i = 0; i < seconds; i++)
                figure[i] = (Start + i) % Period != Phase || i < Lag + Period ? (i > 0 ? figure[i - 1] : 10)
                    : Enumerable.Range(i - Lag - Period + 1, Period).Average(k => truth[k]);
        }

        [Fact]
        public void LearnsThePeriodAndLagOfASteppedTrace()
        {
            double[] power, figure;
            bool[] load;
            Stepped(420, out power, out figure, out load);
            string path = Path.Combine(Stubs.TempDir(), "pmcrTrace.csv");
            // Each row is "timestamp,figure,load flag", one per second.
            File.WriteAllLines(path, figure.Select((w, i) => (Start + i) + "," + w + "," + (load[i] ? 1 : 0)));
            PowerMeterFilter filter = new PowerMeterCharacterizer(MachineType.BatteryAVGMachine, 20, 10)
                .ObtainFilterParameters(path, FilterLearnMethod.LocalMinima);
            // The learned filter must match the generator: period 5, lag 2, updates at timestamps
            // ≡ 3 (mod 5), one averaged period and no built-in error.
            Assert.Equal(Period, filter.DownSamplingPeriod);
            Assert.Equal(Lag, filter.OffsetStart);
            Assert.Equal(Phase, filter.OffsetStartTimestamp % Period);
            Assert.Equal(1, filter.AveragingPeriods);
            Assert.Equal(0, filter.BuiltInErrorAbsolute);
        }

        [Fact]
        public void DownsampledPowerAndFilteredRowsStayAligned()
        {
            double[] power, figure;
            bool[] load;
            Stepped(300, out power, out figure, out load);
            // Each row is {w − 10, 1, 0}, so 10 × column 1 + column 0 recovers the true power;
            // after the same filtering it must equal the downsampled figure.
            double[][] rows = power.Select(w => new[] { w - 10, 1.0, 0 }).ToArray();
            PowerMeterFilter filter = new PowerMeterFilter { DownSamplingPeriod = Period, OffsetStart = Lag, AveragingPeriods = 1 };
            int count = PowerMeterCharacterizer.FindOffset(figure, filter);
            double[] sampled = PowerMeterCharacterizer.ApplyDownSampling(figure, count, Period);
            double[][] filtered = PowerMeterCharacterizer.FilterRegressionMatrix(rows, 2, count, 1, filter);
            Assert.Equal(sampled.Length, filtered.Length);
            // 300 seconds at a period of 5 give at most 60 samples, so at least 50 must remain
            // after the offset.
            Assert.True(sampled.Length >= 50);
            for (int j = 0; j < sampled.Length; j++)
                Assert.Equal(sampled[j], 10 * filtered[j][1] + filtered[j][0], 9);
        }
    }
}
