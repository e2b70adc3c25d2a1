using System;
using System.Diagnostics;
using System.Threading;
using Tools;

namespace CounterReaders
{
    /// <summary>
    /// Logs one performance counter (category, counter, instance) to a trace file on its own thread.
    /// </summary>
    public class CounterReader
    {
        PerformanceCounter counter;
        Thread logger;
        volatile bool stopping;

        public CounterReader(string category, string counterName, string instance)
        {
            try
            {
                if (PerformanceCounterCategory.Exists(category) &&
                    PerformanceCounterCategory.CounterExists(counterName, category) &&
                    Array.IndexOf(new PerformanceCounterCategory(category).GetInstanceNames(), instance) >= 0)
                    counter = new PerformanceCounter(category, counterName, instance, true);
            }
            catch (Exception)
            {
                counter = null;
            }
        }

        /// <summary>The counter's category; null when the counter or instance isn't on this machine.</summary>
        public string GetCategoryName()
        {
            return counter == null ? null : counter.CategoryName;
        }

        /// <summary>Logs the counter's value every interval for the duration; no file when the counter is missing.</summary>
        public void LogCounterAsynch(string file, int durationSeconds, int intervalSeconds)
        {
            if (counter == null)
                return;
            counter.NextValue();
            logger = new Thread(() => TraceFile.Log(file, durationSeconds, intervalSeconds,
                () => new double[] { counter.NextValue() }, () => stopping));
            logger.IsBackground = true;
            logger.Start();
        }

        /// <summary>Stops the logging and releases the counter.</summary>
        public void CleanUp()
        {
            stopping = true;
            if (logger != null)
                logger.Join();
            if (counter != null)
                counter.Dispose();
            counter = null;
        }
    }
}
