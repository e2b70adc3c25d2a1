using System;
using System.Windows.Forms;

namespace Calibration
{
    static class Program
    {
        /// <summary>Runs the calibration window; an optional first argument is the destination folder.</summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
                Calibration.destinationPath = args[0];
            Application.Run(new Calibration());
        }
    }
}
