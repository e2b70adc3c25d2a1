using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using PowerTracer;
using Xunit;
using CalibrationForm = Calibration.Calibration;

namespace Tests
{
    /// <summary>The calibration window under Xvfb, with the stand-ins and a short profile of its own.</summary>
    public class FormTests
    {
        static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        /// <summary>Starts the one thread all windows live on, as in the program: Mono keeps each thread's window messages apart.</summary>
        static FormTests()
        {
            Thread ui = new Thread(() =>
            {
                foreach (Action action in uiWork.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        static void OnUi(Action action)
        {
            ExceptionDispatchInfo error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            uiWork.Add(() =>
            {
                try { action(); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                done.Set();
            });
            Assert.True(done.Wait(TimeSpan.FromMinutes(5)));
            if (error != null)
                error.Throw();
        }

        /// <summary>A working folder with a 20 s profile, and the machine file edited from the named one.</summary>
        static string Setup(string machine, Func<string, string> edit)
        {
            string dir = Stubs.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "profiles"));
            File.WriteAllText(Path.Combine(dir, "profiles", "short.txt"), "10,100,0\n10,0,0\n");
            string file = Path.Combine(dir, "machine.txt");
            File.WriteAllText(file, edit(File.ReadAllText(Path.Combine(Stubs.Root, "stubs", "machines", machine + ".txt"))));
            Stubs.Machine(file);
            Environment.CurrentDirectory = dir;
            CalibrationForm.defaultPath = Path.Combine(dir, "data");
            Directory.CreateDirectory(CalibrationForm.defaultPath);
            return dir;
        }

        /// <summary>The machine file's monitor instance: from its header to the root\WMI classes.</summary>
        static string MonitorSection(string machine)
        {
            int monitor = machine.IndexOf("[Win32_DesktopMonitor]");
            return machine.Substring(monitor, machine.IndexOf("[root") - monitor);
        }

        /// <summary>
        /// Answers every message box the window shows with the named button (Yes by default) or OK, until disposed:
        /// the flag is read after each wait and Dispose waits for the thread, so no later window's box gets this answer.
        /// </summary>
        sealed class Answer : IDisposable
        {
            volatile bool stopped;
            readonly Thread thread;

            public Answer(string answer = "Yes")
            {
                thread = new Thread(() =>
                {
                    while (!stopped)
                    {
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                            box.BeginInvoke((MethodInvoker)(() => Find<Button>(box, b => b.Text == answer || b.Text == "OK").PerformClick()));
                        Thread.Sleep(300);
                    }
                }) { IsBackground = true };
                thread.Start();
            }

            public void Dispose()
            {
                stopped = true;
                thread.Join();
            }
        }

        static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                T found = child as T;
                if ((found != null && match(found)) || (found = Find(child, match)) != null)
                    return found;
            }
            return null;
        }

        static T Named<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        static PowerModel Model(string file)
        {
            using (StreamReader reader = new StreamReader(file))
                return (PowerModel)new XmlSerializer(typeof(PowerModel)).Deserialize(reader);
        }

        static string Console(Form form)
        {
            return Named<TextBox>(form, "CalibrationConsole").Text;
        }

        [Fact]
        public void StartWithTheMeterShowsTheTimesAndTheMonitorChoiceLocksBySystemType()
        {
            Setup("desktop", m => m + string.Concat(Enumerable.Repeat(MonitorSection(m), 3)));
            using (Stubs.Meter("/dev/ttyUSB7"))
            OnUi(() =>
            {
                using (CalibrationForm form = new CalibrationForm())
                {
                    Assert.Contains("Number of PStates found:3", Console(form));
                    Assert.True(Named<Button>(form, "RunCalibration").Enabled);
                    TableLayoutPanel times = Named<TableLayoutPanel>(form, "ResultTable");
                    Assert.Equal(new[] { "0 minutes", "1 minutes", "2 minutes", "3 minutes" },
                        Enumerable.Range(0, 4).Select(row => times.GetControlFromPosition(1, row).Text));
                    Assert.True(Named<RadioButton>(form, "MonitorBut3").Checked);

                    Named<RadioButton>(form, "SystemRadioBut3").Checked = true;
                    Assert.True(Named<RadioButton>(form, "MonitorBut0").Checked);
                    Assert.False(Named<GroupBox>(form, "MonitorGroup").Enabled);
                    Named<RadioButton>(form, "SystemRadioBut2").Checked = true;
                    Assert.True(Named<RadioButton>(form, "MonitorBut1").Checked);
                    Assert.False(Named<GroupBox>(form, "MonitorGroup").Enabled);
                    Named<RadioButton>(form, "SystemRadioBut1").Checked = true;
                    Assert.True(Named<GroupBox>(form, "MonitorGroup").Enabled);
                }
            });
        }

        /// <summary>
        /// The program itself in command mode: it calibrates at once (Start runs the same learning), keeps
        /// its data in PowerLab\Joulemeter\machine, copies the model to the destination given as its
        /// argument, and uploads it before its closing message.
        /// </summary>
        [Fact]
        public void CommandModeCalibrationWithTheMeterWritesCopiesAndUploadsTheModel()
        {
            string dir = Setup("desktop", m => m);
            string program = Path.Combine(Stubs.Root, "Calibration", "bin", "Debug", "net48");
            foreach (string file in Directory.GetFiles(program).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string config = Path.Combine(dir, "Calibration.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"CmdMode\" value=\"false\"", "\"CmdMode\" value=\"true\"").Replace(":8733/", ":8734/"));
            string data = Path.Combine(dir, "PowerLab", "Joulemeter", Environment.MachineName);
            string destination = Path.Combine(dir, "share"), uploads = Path.Combine(dir, "uploads");
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(destination);
            Directory.CreateDirectory(uploads);
            using (Stubs.Meter("/dev/ttyUSB7"))
            using (Stubs.CloudService(uploads))
            using (new Stubs.Running("mono", Path.Combine(dir, "Calibration.exe") + " " + destination, () => true))
                for (int i = 0; i < 300 && !File.Exists(Path.Combine(data, "machineGUID.txt")); i++)
                    Thread.Sleep(1000);
            string model = Path.Combine(data, "PowerModel" + Environment.MachineName + ".xml");
            PowerModel fitted = Model(model);
            Assert.Equal(3, fitted.numberOfPStates);
            Assert.InRange(fitted.cpuCoeffByFreq[1200], 0.12, 0.18);
            // Command mode keeps no monitor placeholder in monitorBase: its fitted value, the meter's 20 W give or take
            // the noise of a busy machine's load, is taken off the system base.
            Assert.InRange(fitted.monitorBase[0], 15, 25);
            Assert.InRange(fitted.systemBase + fitted.monitorBase[0], 35, 50);
            Assert.Equal(File.ReadAllText(model), File.ReadAllText(Path.Combine(destination, Path.GetFileName(model))));
            string upload = File.ReadAllText(Directory.GetFiles(uploads)[0]);
            Assert.Contains("&lt;cpuCoeffByFreq&gt;", upload);
            Assert.Contains("<HostName>" + File.ReadAllLines(Path.Combine(data, "machineGUID.txt"))[0] + "</HostName>", upload);
        }

        /// <summary>
        /// Start and Yes in the window calibrates the desktop through its meter. The one monitor WMI
        /// reports gets the one fitted base, taken off the system base, as in command mode; with the
        /// cloud service down the model is kept, and no machine ID is saved for later runs.
        /// </summary>
        [Fact]
        public void CalibrationInTheWindowFitsTheMonitorAndSavesNoIDWithoutTheService()
        {
            Setup("desktop", m => m);
            using (Stubs.Meter("/dev/ttyUSB7"))
            using (new Answer())
            OnUi(() =>
            {
                using (CalibrationForm form = new CalibrationForm())
                {
                    form.Show();
                    Named<Button>(form, "RunCalibration").PerformClick();
                    Application.Run(form);
                }
            });
            PowerModel fitted = Model(Path.Combine(CalibrationForm.defaultPath, "PowerModel" + Environment.MachineName + ".xml"));
            Assert.Single(fitted.monitorBase);
            Assert.InRange(fitted.systemBase, 15, 25); // the meter's 40 W base less the monitor's 20 W
            Assert.False(File.Exists(Path.Combine(CalibrationForm.defaultPath, "machineGUID.txt")));
        }

        /// <summary>Clicks Start in the window with the meter once `before` has run, answers the warning and gives the worker 15 s; returns the status box.</summary>
        static string Start(Action before, string answer)
        {
            Setup("desktop", m => m);
            string status = null;
            using (Stubs.Meter("/dev/ttyUSB7"))
            using (new Answer(answer))
            OnUi(() =>
            {
                using (CalibrationForm form = new CalibrationForm())
                {
                    TextBox console = Named<TextBox>(form, "CalibrationConsole");
                    form.Show();
                    before();
                    Named<Button>(form, "RunCalibration").PerformClick();
                    for (int i = 0; i < 150; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(100);
                    }
                    status = console.Text;
                }
            });
            return status;
        }

        /// <summary>A Start that cannot calibrate uploads nothing and shows no closing message: the worker fails, the meter is gone, or the user says No.</summary>
        [Fact]
        public void StartThatCannotCalibrateUploadsNothing()
        {
            string failed = Start(() => Directory.Delete(CalibrationForm.defaultPath, true), "Yes");
            Assert.Contains("Calibration failed", failed);
            Assert.DoesNotContain("Uploading", failed);
            string noMeter = Start(() => File.Delete("/dev/ttyUSB7"), "Yes");
            Assert.Contains("Battery information could not be accessed", noMeter);
            Assert.DoesNotContain("Uploading", noMeter);
            // The refusal goes last: its Application.Exit on the worker closes the window from that thread, which
            // under Mono can break the UI thread's painting and leave a later window's calibration stuck.
            string refused = Start(() => { }, "No");
            Assert.DoesNotContain("Wattsup trace starting", refused);
            Assert.DoesNotContain("Uploading", refused);
        }

        [Fact]
        public void StartOnBatteryEnablesStartAndCountsTheBatteryMinutesInTheTotal()
        {
            Setup("laptop", m => m);
            OnUi(() =>
            {
                using (CalibrationForm form = new CalibrationForm())
                {
                    Assert.True(Named<Button>(form, "RunCalibration").Enabled);
                    TableLayoutPanel times = Named<TableLayoutPanel>(form, "ResultTable");
                    Assert.Equal(new[] { "7 minutes", "2 minutes", "2 minutes", "11 minutes" },
                        Enumerable.Range(0, 4).Select(row => times.GetControlFromPosition(1, row).Text));
                }
            });
        }

        /// <summary>The refusal exits: the window's message loop, as Main runs it, ends at once.</summary>
        [Fact]
        public void StartRefusesABatteryOnMains()
        {
            Setup("laptop", m => m.Replace("PowerOnline boolean false", "PowerOnline boolean true"));
            using (new Answer())
            OnUi(() =>
            {
                using (CalibrationForm form = new CalibrationForm())
                {
                    Assert.Contains("Battery found", Console(form));
                    Assert.Contains("Not running on battery", Console(form));
                    Assert.False(Named<Button>(form, "RunCalibration").Enabled);
                    Application.Run(form);
                }
            });
        }
    }
}
