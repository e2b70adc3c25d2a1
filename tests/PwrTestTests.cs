/*
 * Checks how PwrTestEx fills per-core P-state info: from the desktop machine file, from a machine
 * file that has only a maximum clock, and from a cscript on PATH that reports states for core 0
 * alone. OnFreshCores clears the shared cpuInfo array before GetCPUInfo runs and restores it
 * afterwards, so the other tests keep the process's states.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PwrTest;
using Xunit;

namespace Tests
{
    public class PwrTestTests
    {
        [Fact]
        public void InitGivesEveryCoreTheMachineFilesPStates()
        {
            Stubs.Machine("desktop");
            PwrTestEx.Init();
            Assert.All(PwrTestEx.cpuInfo, cpu =>
            {
                Assert.Equal(3, cpu.number_of_pState);
                // Every core must get the desktop file's three states: 2400, 1800 and 1200 MHz at
                // 100, 75 and 50%.
                Assert.Equal(new[] { 2400, 1800, 1200 }, cpu.pState.Take(3).Select(s => s.freq));
                Assert.Equal(new[] { 100, 75, 50 }, cpu.pState.Take(3).Select(s => s.purcent));
            });
            Assert.Equal(Environment.ProcessorCount, PwrTestEx.GetCPUCount());
        }

        /// <summary>Runs GetCPUInfo on fresh cores, then the check, and puts the process's cores back.</summary>
        static void OnFreshCores(Action check)
        {
            // The copy keeps the original elements, which CopyTo puts back even when the check
            // fails.
            cpuStates[] saved = (cpuStates[])PwrTestEx.cpuInfo.Clone();
            for (int i = 0; i < PwrTestEx.cpuInfo.Length; i++)
                PwrTestEx.cpuInfo[i] = new cpuStates();
            try
            {
                PwrTestEx.GetCPUInfo();
                check();
            }
            finally
            {
                saved.CopyTo(PwrTestEx.cpuInfo, 0);
            }
        }

        [Fact]
        public void EmptyStateInfoFixesEveryCoreToTheMaxClock()
        {
            string machine = Path.Combine(Stubs.TempDir(), "noperf.txt");
            // Without P-state info, each core gets one state at the 3100 MHz maximum clock and
            // 100%.
            File.WriteAllText(machine, "[Win32_Processor]\nMaxClockSpeed uint32 3100\n");
            Stubs.Machine(machine);
            OnFreshCores(() => Assert.All(PwrTestEx.cpuInfo, cpu =>
            {
                Assert.Equal(1, cpu.number_of_pState);
                Assert.Equal(3100, cpu.pState[0].freq);
                Assert.Equal(100, cpu.pState[0].purcent);
            }));
        }

        /// <summary>A virtualized host's script reports states for core 0 alone: the other cores take them.</summary>
        [Fact]
        public void StatesOfCoreZeroAloneFillEveryCore()
        {
            Stubs.Machine("desktop");
            string bin = Stubs.TempDir(), path = Environment.GetEnvironmentVariable("PATH");
            // A script named cscript prints states for processor 0 only: 2000 at 100% and 1000 at
            // 50%.
            File.WriteAllText(Path.Combine(bin, "cscript"), "#!/bin/sh\necho 'Processor 0'\necho '0 2000 (100%)   Performance'\n"
                + "echo '1 1000 (50%)   Performance'\necho ' '\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "cscript")).WaitForExit();
            // Puts the script's folder first on PATH, using the ':' separator; the old PATH is
            // restored in finally.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                OnFreshCores(() => Assert.All(PwrTestEx.cpuInfo, cpu =>
                {
                    Assert.Equal(2, cpu.number_of_pState);
                    Assert.Equal(new[] { 2000, 1000 }, cpu.pState.Take(2).Select(s => s.freq));
                }));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
