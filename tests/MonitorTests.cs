/*
 * Checks that monitor state shows in monitor.csv written by StoreStatusTrace, which runs on its
 * own thread while the test changes state. The first test feeds power notifications straight into
 * ProcessMessage, and the second uses the program's own setters. Each then compares the first and
 * last rows of the trace.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MonitorPwr;
using Tools;
using Xunit;

namespace Tests
{
    public class MonitorTests
    {
        /// <summary>
        /// The same GUID that MonitorPwrEx matches for monitor power notifications.
        /// </summary>
        static readonly Guid MonitorPowerOn = new Guid("02731015-4510-4526-99e6-e5a17ebd1aea");

        [Fact]
        public void MonitorOffThenOnNotificationsShowInTheTrace()
        {
            Stubs.Machine("desktop");
            string folder = Stubs.TempDir();
            // The registration result is ignored, and the test drives ProcessMessage directly with
            // a 4-byte value.
            MonitorPwrEx.RegisterForMonitorEvents(IntPtr.Zero);
            MonitorPwrEx.SetProfileDuration(5);
            MonitorPwrEx.SetOutPath(folder);
            Thread trace = new Thread(MonitorPwrEx.StoreStatusTrace);
            trace.Start();
            IntPtr data = Marshal.AllocHGlobal(4);
            // A value of 0 means off; the buffer is reused for the on value and freed only after
            // the trace thread ends.
            Marshal.WriteInt32(data, 0);
            MonitorPwrEx.ProcessMessage(MonitorPowerOn, data);
            // Leaves a few of the 5 samples recorded as off before switching the monitor on.
            Thread.Sleep(2500);
            Marshal.WriteInt32(data, 1);
            MonitorPwrEx.ProcessMessage(MonitorPowerOn, data);
            trace.Join();
            Marshal.FreeHGlobal(data);
            double[] on = TraceFile.Read(Path.Combine(folder, "monitor.csv")).Values.Select(v => v[0]).ToArray();
            Assert.Equal(0, on.First());
            Assert.Equal(1, on.Last());
        }

        [Fact]
        public void WhatTheProgramSetsShowsInTheTrace()
        {
            Stubs.Machine("laptop");
            string folder = Stubs.TempDir();
            // Set before the trace starts, because StoreStatusTrace reads the real brightness when
            // it begins.
            MonitorPwrEx.SetBrightness(70);
            MonitorPwrEx.SetProfileDuration(4);
            MonitorPwrEx.SetOutPath(folder);
            Thread trace = new Thread(MonitorPwrEx.StoreStatusTrace);
            trace.Start();
            MonitorPwrEx.SetMonitorToOff(IntPtr.Zero);
            Thread.Sleep(2500);
            MonitorPwrEx.SetMonitorToOn(IntPtr.Zero);
            MonitorPwrEx.SetBrightness(25);
            trace.Join();
            var samples = TraceFile.Read(Path.Combine(folder, "monitor.csv")).Values;
            // The first row must show the monitor off at 70, and the last row on at 25.
            Assert.Equal(new double[] { 0, 70 }, samples.First());
            Assert.Equal(new double[] { 1, 25 }, samples.Last());
        }

        [Fact]
        public void BrightnessSetIsReadBack()
        {
            Stubs.Machine("laptop");
            // The laptop machine file's supported levels.
            Assert.Equal(new byte[] { 25, 50, 75, 100 }, MonitorPwrEx.GetBrightnessLevels());
            MonitorPwrEx.SetBrightness(50);
            Assert.Equal(50, MonitorPwrEx.GetBrightness());
        }
    }
}
