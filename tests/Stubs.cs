using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Points this process and the programs it starts at the stand-ins in stubs/.</summary>
    static class Stubs
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Calibration.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>Uses stubs/machines/{name}.txt, or a file path, as the simulated machine, with fresh power settings.</summary>
        public static void Machine(string name)
        {
            string bin = Path.Combine(Root, "stubs", "bin");
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(bin))
                Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            Environment.SetEnvironmentVariable("POWERCFG_STATE", Path.Combine(TempDir(), "powercfg.json"));
            Environment.SetEnvironmentVariable("WMI_MACHINE",
                File.Exists(name) ? name : Path.Combine(Root, "stubs", "machines", name + ".txt"));
        }

        /// <summary>Runs the meter stand-in (15 W per busy core over 40 W) on the given port name until disposed.</summary>
        public sealed class Meter : IDisposable
        {
            readonly Process process;

            public Meter(string link)
            {
                File.Delete(link);
                process = Process.Start(new ProcessStartInfo(Path.Combine(Root, "stubs", "wattsup"), "--link " + link) { UseShellExecute = false });
                for (int i = 0; i < 50 && !File.Exists(link); i++)
                    System.Threading.Thread.Sleep(100);
            }

            public void Dispose()
            {
                Process.Start("kill", process.Id.ToString()).WaitForExit();
                process.WaitForExit();
            }
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "caltest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
