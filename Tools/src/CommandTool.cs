using System;
using System.Diagnostics;

namespace Tools
{
    /// <summary>
    /// Runs command-line utilities (cscript, powercfg) and hands back what they print.
    /// </summary>
    public class CommandTool
    {
        /// <summary>
        /// Runs the command line (the program, quoted or up to the first space, then its arguments)
        /// and returns its standard output; "" when the program can't be started or isn't waited for.
        /// </summary>
        public static string ExecuteCmdOut(string commandLine, bool waitForExit, bool noWindow)
        {
            string line = commandLine.Trim();
            int split = line.StartsWith("\"") ? line.IndexOf('"', 1) + 1 : line.IndexOf(' ');
            if (split <= 0)
                split = line.Length;
            ProcessStartInfo info = new ProcessStartInfo(line.Substring(0, split).Trim('"'), line.Substring(split).Trim());
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = noWindow;
            try
            {
                using (Process process = Process.Start(info))
                {
                    if (!waitForExit)
                        return "";
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output;
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
