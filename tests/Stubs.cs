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

        /// <summary>P-states are read once a process: every test starts from the desktop's.</summary>
        static Stubs()
        {
            Machine("desktop");
            PwrTest.PwrTestEx.Init();
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Calibration.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>Uses stubs/machines/{name}.txt, or a file path, as the simulated machine, with fresh power settings and its monitor on.</summary>
        public static void Machine(string name)
        {
            string bin = Path.Combine(Root, "stubs", "bin");
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(bin))
                Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            Environment.SetEnvironmentVariable("POWERCFG_STATE", Path.Combine(TempDir(), "powercfg.json"));
            Environment.SetEnvironmentVariable("MONITOR_STATE", Path.Combine(TempDir(), "monitor"));
            Environment.SetEnvironmentVariable("WMI_MACHINE",
                File.Exists(name) ? name : Path.Combine(Root, "stubs", "machines", name + ".txt"));
        }

        /// <summary>A stand-in process, stopped (SIGTERM) when disposed.</summary>
        public sealed class Running : IDisposable
        {
            readonly Process process;

            public Running(string file, string arguments, Func<bool> ready)
            {
                process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
                for (int i = 0; i < 100 && !ready(); i++)
                    System.Threading.Thread.Sleep(100);
            }

            public void Dispose()
            {
                Process.Start("kill", process.Id.ToString()).WaitForExit();
                process.WaitForExit();
            }
        }

        /// <summary>The meter stand-in, 15 W per busy core over 40 W and 20 W while the monitor is on, on the given port name.</summary>
        public static Running Meter(string link)
        {
            File.Delete(link);
            return new Running(Path.Combine(Root, "stubs", "wattsup"), "--link " + link, () => File.Exists(link));
        }

        /// <summary>The cloud service stand-in at the address of the tests' App.config, storing into the folder.</summary>
        public static Running CloudService(string folder)
        {
            return new Running("mono", Path.Combine(Root, "stubs", "CloudService", "bin", "Debug", "net48", "CloudService.exe")
                + " http://127.0.0.1:8734/GreenUpCloudSvc " + folder, () => Listening(8734));
        }

        static bool Listening(int port)
        {
            try
            {
                using (new System.Net.Sockets.TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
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
