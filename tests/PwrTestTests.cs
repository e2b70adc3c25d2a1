using System;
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
                Assert.Equal(new[] { 2400, 1800, 1200 }, cpu.pState.Take(3).Select(s => s.freq));
                Assert.Equal(new[] { 100, 75, 50 }, cpu.pState.Take(3).Select(s => s.purcent));
            });
            Assert.Equal(Environment.ProcessorCount, PwrTestEx.GetCPUCount());
        }

        [Fact]
        public void EmptyStateInfoFixesEveryCoreToTheMaxClock()
        {
            string machine = Path.Combine(Stubs.TempDir(), "noperf.txt");
            File.WriteAllText(machine, "[Win32_Processor]\nMaxClockSpeed uint32 3100\n");
            Stubs.Machine(machine);
            cpuStates[] saved = (cpuStates[])PwrTestEx.cpuInfo.Clone();
            for (int i = 0; i < PwrTestEx.cpuInfo.Length; i++)
                PwrTestEx.cpuInfo[i] = new cpuStates();
            try
            {
                PwrTestEx.GetCPUInfo();
                Assert.All(PwrTestEx.cpuInfo, cpu =>
                {
                    Assert.Equal(1, cpu.number_of_pState);
                    Assert.Equal(3100, cpu.pState[0].freq);
                    Assert.Equal(100, cpu.pState[0].purcent);
                });
            }
            finally
            {
                saved.CopyTo(PwrTestEx.cpuInfo, 0);
            }
        }
    }
}
