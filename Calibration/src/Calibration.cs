using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Management;
using System.Windows.Forms;
using System.Security.Principal;
using System.Configuration;

using PowerCfg;
using PowerTracer;
using Tools;
using PwrTest;
using MachineInfo;
using CounterReaders;
using ResourceLoader;
using MonitorPwr;
using SqlAzureClient;
using SqlAzureClient.GreenUpCloudSvc;

namespace Calibration
{
    /// <summary>
    /// Main calibration form. It detects the meter or battery, estimates run times, drives the
    /// monitor and CPU/disk loads on a background worker, fits the regression coefficients, writes
    /// the XML power model and uploads it.
    /// </summary>
    public class Calibration : Form
    {
        /// <summary>path for the profies, if using command-line</summary>
        public static string profilesFolder = "profiles";

        /// <summary>default data collection path</summary>
        public static string defaultPath = "";

        /// <summary>target path</summary>
        public static string destinationPath = "";

        /// <summary>model file name</summary>
        public static string powercoeffFilename = "coeffi" + Environment.MachineName + ".txt";
        /// <summary>calibration duration</summary>
        static int traceDuration = 0;
        /// <summary>
        /// Per-machine file inside defaultPath that the worker hands to loader.CreateLoaders before
        /// any load is generated; the machine name keeps separate machines apart when they share a
        /// folder.
        /// </summary>
        public static string syscharFilename = "syschar" + Environment.MachineName + ".txt";
        /// <summary>
        /// Kept inside defaultPath; the completion handler reads its first line as the machine ID
        /// and writes the ID back after an upload attempt, so one ID persists across runs.
        /// </summary>
        public static string machineIDFilename = "machineGUID.txt";

        //devicie notifiction handle, need to be declared here
        internal struct POWERBROADCAST_SETTING
        {
            /// <summary>
            /// Fixed header that WndProc marshals out of LParam; its marshalled size decides where
            /// the variable-length setting data starts, so adding or reordering fields here moves
            /// that offset.
            /// </summary>
            public Guid PowerSetting;
            public Int32 DataLength;
        }
        /// <summary>
        /// Passed as the request type to PowerSetRequest and PowerClearRequest; the members take
        /// the values 0 to 3 in declaration order, so reordering them changes what the system
        /// receives.
        /// </summary>
        private enum PowerRequestType
        {
            PowerRequestDisplayRequired,
            PowerRequestSystemRequired,
            PowerRequestAwayModeRequired,
            PowerRequestMaximum
        }

        // Structure representing the information used to create a Power Request
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct POWER_REQUEST_CONTEXT
        {
            /// <summary>
            /// Set to POWER_REQUEST_CONTEXT_VERSION in the worker; with Flags set to the
            /// simple-string value, SimpleReasonString is the reason attached to the request.
            /// </summary>
            public UInt32 Version;
            public UInt32 Flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string SimpleReasonString;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct POWER_REQUEST_CONTEXT_DETAILED
        {
            public UInt32 Version;
            public UInt32 Flags;
            public PowerRequestContextDetailedInformation DetailedInformation;
        }

        public struct PowerRequestContextDetailedInformation
        {
            public IntPtr LocalizedReasonModule;
            public UInt32 LocalizedReasonId;
            public UInt32 ReasonStringCount;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string[] ReasonStrings;
        }

        /// <summary>
        /// Version 0 with the simple-string flag (1) tells PowerCreateRequest to read
        /// SimpleReasonString as the reason shown for the request.
        /// </summary>
        private const int POWER_REQUEST_CONTEXT_VERSION = 0;
        private const int POWER_REQUEST_CONTEXT_SIMPLE_STRING = 1;
        private const int POWER_REQUEST_CONTEXT_DETAILED_STRING = 2;

        //Create a new Power Request
        [DllImport("kernel32.dll")]
        static extern IntPtr PowerCreateRequest(ref POWER_REQUEST_CONTEXT Context);

        /// <summary>
        /// Called once for the system-required type and once for the display-required type; each
        /// set is undone by a PowerClearRequest of the same type at the end of the worker, under
        /// the same version check.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool PowerSetRequest(IntPtr PowerRequestHandle, PowerRequestType RequestType);

        [DllImport("kernel32.dll")]
        static extern bool PowerClearRequest(IntPtr PowerRequestHandle, PowerRequestType RequestType);

        /// <summary>
        /// Releases the handle from PowerCreateRequest once both request types have been cleared.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Shared by several stages: the constructor sets numberOfMonitors, learning fills the OS
        /// and hardware details, the worker adds coefficients and brightness levels, and the
        /// completion handler reads its fields for the upload record.
        /// </summary>
        private PowerModel powerModel = new PowerModel();
        /// <summary>
        /// XML form of powerModel, set by the worker just before it ends; it stays empty if the
        /// worker never reaches serialisation.
        /// </summary>
        private string powermodelstring = "";

        private double[] MonitorBrightnessPower = new double[11];

        /// <summary>
        /// Gates both Yes/No prompts in the completion handler; no code in this class assigns it,
        /// so the prompts are skipped and the restart answer is never asked for.
        /// </summary>
        bool dontAsk = true;
        /// <summary>system state</summary>
        PowerCfg.PowerSource pwrStatus = PowerCfg.PowerSource.AC;
        /// <summary>
        /// Twelve labels that the constructor places in ResultTable as four rows (battery, monitor,
        /// CPU/disk, total), each with a name, an estimate and a status column.
        /// </summary>
        private Label MonitorStatusLabel = new Label();
        private Label MonitorStatusInfo = new Label();
        private Label MonitorRemaining = new Label();
        private Label CPUStatusLabel = new Label();
        private Label CPUStatusInfo = new Label();
        private Label CPURemaining = new Label();
        private Label TotalStatusLabel = new Label();
        private Label TotalStatusInfo = new Label();
        private Label TotalRemaining = new Label();
        private Label BatteryLabel = new Label();
        private Label BatteryInfo = new Label();
        private Label BatteryRemaining = new Label();
        /// <summary>
        /// Assigned only in the constructor when no meter is found; the worker declares a local of
        /// the same name and probes the battery again.
        /// </summary>
        PowerTracer.BatteryRoDReader batteryReader;
        /// <summary>
        /// Built in the constructor to decide whether the run button is enabled, then replaced in
        /// the worker by a new reader built with the same traceDuration.
        /// </summary>
        PowerTracer.WattsUpReader wattsReader;
        /// <summary>
        /// Reads the profiles in the constructor, where ProfileLength feeds traceDuration; the
        /// worker later creates the loaders from the machine's characteristics file and runs them.
        /// </summary>
        ResourceLoader.SystemLoader loader;
        /// <summary>
        /// Read from configuration; used only in command mode, by the constructor for
        /// powerModel.numberOfMonitors and by the desktop handler to choose the monitor button.
        /// </summary>
        int numOfMonitorToCalibrate = 0;
        /// <summary>
        /// Null when the process is not elevated or the file could not be opened;
        /// CalibrationConsoleUpdate checks for null, so logging is simply skipped then.
        /// </summary>
        System.IO.StreamWriter dataLog = null;
        /// <summary>time of battery clibration</summary>
        int BatteryCalibrationTime = 7;
        /// <summary>
        /// Command mode skips the worker's warning prompt, starts learning from the constructor,
        /// takes the monitor count from configuration and allows the copy to destinationPath.
        /// </summary>
        bool cmdMode = false;
        double MonitorPowerOff = 0;
        double MonitorPowerOn = 0;
        /// <summary>
        /// Filled only for the mobile platform role and null otherwise; the worker checks for null
        /// before stepping brightness, and the constructor reads its length only when the laptop
        /// button is checked, which happens only for that role.
        /// </summary>
        byte[] MonitorBrightnessLevels;
        IntPtr MainWindowsHandle;
        // private form objects
        Boolean usingBatteryCalibration = false;
        /// <summary>
        /// Set in the constructor for the mobile role, then overwritten in learning from the
        /// 0-monitor button; it decides whether the monitor phase runs and whether two monitor
        /// columns enter the regression.
        /// </summary>
        Boolean usingMonitorCalibration = false;
        /// <summary>
        /// True only for the mobile role; the worker then reads the user's brightness, holds it low
        /// during the loads, restores it at the end and records the levels in the model.
        /// </summary>
        Boolean usingMonitorBrightnessLevel = false;
        /// <summary>
        /// Both in seconds: CPUCalibrationTime is the profile part of traceDuration and
        /// MonitorCalibrationTime the monitor part; UpdateCalibrationTimes shows them in minutes.
        /// </summary>
        int CPUCalibrationTime = 0;
        int MonitorCalibrationTime = 0;

        /// <summary>
        /// Container that Dispose releases; of the designer controls only the tooltip is added to
        /// it, while the other controls belong to the form's control tree.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button RunCalibration;
        private System.Windows.Forms.TextBox CalibrationConsole;
        private System.Windows.Forms.TableLayoutPanel ResultTable;
        private System.Windows.Forms.ProgressBar TraceDurationProgress;
        private System.ComponentModel.BackgroundWorker MonitorCalibration;
        /// <summary>
        /// Progress-bar worker started from cpuCalibration_DoWork; it counts wall-clock seconds on
        /// its own and is not told when calibration ends.
        /// </summary>
        private System.ComponentModel.BackgroundWorker TimeTracker;
        private System.ComponentModel.BackgroundWorker cpuCalibration;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Desktop, laptop and server choices; the constructor checks one from the platform role,
        /// and their CheckedChanged handlers then set and lock the monitor buttons.
        /// </summary>
        private System.Windows.Forms.RadioButton SystemRadioBut1;
        private System.Windows.Forms.Label SystemLabel;
        private System.Windows.Forms.RadioButton SystemRadioBut2;
        private System.Windows.Forms.RadioButton SystemRadioBut3;
        private System.Windows.Forms.Label MonitorLabel;
        private System.Windows.Forms.ToolTip MonitorToolTip;
        private System.Windows.Forms.GroupBox SystemGroup;
        /// <summary>
        /// Choices of 0 to 3 monitors; learning reads only MonitorBut0, which turns monitor
        /// calibration off, and the model's monitor count is set in the constructor instead.
        /// </summary>
        private System.Windows.Forms.RadioButton MonitorBut0;
        private System.Windows.Forms.RadioButton MonitorBut1;
        private System.Windows.Forms.RadioButton MonitorBut2;
        private System.Windows.Forms.RadioButton MonitorBut3;
        private System.Windows.Forms.GroupBox MonitorGroup;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.RichTextBox richTextBoxLicense;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBox27;
        private System.Windows.Forms.TextBox textBox26;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.RichTextBox richTextBoxPrivacy;
        private System.Windows.Forms.Label LabelStatusBox;
        private System.Windows.Forms.Label LabelEstimatedTimes;
        private System.Windows.Forms.LinkLabel linkLabelTOU;
        private System.Windows.Forms.LinkLabel linkLabelJoulemeterWebsite;

        /// <summary>
        /// constructor and initializer
        /// </summary>
        public Calibration()
        {
            // Designer controls must exist before anything below sets their text, enables them or
            // adds them to the table.
            InitializeComponent();

            // Stays false if the identity check throws, in which case only the privilege message
            // below is shown and the run button stays disabled as the designer left it.
            bool IsAdmin = false;



            try
            {
                // IsInRole reflects the token the process runs with, so a process started without
                // elevation reports false even for an administrator account.
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(user);
                IsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                

               try
                {
                    // Relative paths resolve against the working directory; if either file is
                    // missing, the exception is swallowed and that box stays empty.
                    richTextBoxPrivacy.LoadFile("Joulemeter Privacy Statement.rtf");
                    richTextBoxLicense.LoadFile("Joulemeter EULA.rtf");
                }
                catch (System.Exception exc)
                {

                }

            }
            catch
            {
               
            }

            
            // All of the setup for calibration requires administrator rights; without them the
            // window only shows a message in the console.
            if (IsAdmin)
            {

                /// open data log
                try
                {
                    // Opened once for the life of the form in the working directory; this
                    // StreamWriter constructor replaces any previous log of the same name.
                    dataLog = new StreamWriter("calibration-" + Environment.MachineName + ".log");
                }
                catch
                {
                    //do nothing
                }

                try
                {
                    // A missing or malformed CmdMode setting throws and is caught, leaving cmdMode
                    // false. The same applies to numOfMonitorToCalibrate, which then stays 0.
                    cmdMode = Boolean.Parse(ConfigurationManager.AppSettings["CmdMode"]);
                }
                catch
                { }
                // In command mode the trace folder is under Program Files. Otherwise it is under
                // the working directory. Both are per machine and are created on demand.
                if (defaultPath == "")
                {
                    if (cmdMode)
                    {
                        defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                            @"PowerLab\Joulemeter\" + Environment.MachineName);
                    }
                    else
                    {
                        defaultPath = Environment.CurrentDirectory + "\\" + Environment.MachineName;
                    }
                    if (!System.IO.Directory.Exists(defaultPath))
                    {
                        System.IO.Directory.CreateDirectory(defaultPath);
                    }
                }
                //num of monitors to calibrate, if in -m mode
                try
                {
                    numOfMonitorToCalibrate = int.Parse(System.Configuration.ConfigurationManager.AppSettings["numOfMonitorToCalibrate"]);
                }
                catch
                { }
                if (cmdMode)
                {
                    CalibrationConsoleUpdate("Running in auto mode");
                }

                // Stays disabled until a meter or a battery running on DC is confirmed.
                RunCalibration.Enabled = false;
                //intialize the pwrtest component
                PwrTestEx.Init();

                /// select the system type from the power platform role
                switch (MachineInfoEx.GetPowerPlatformRole())
                {
                    // Desktop, small-office server, workstation and unrecognised roles check the
                    // desktop button, the mobile role checks laptop, and the three remaining
                    // server roles check server; checking a button fires its handler, which also
                    // sets the monitor buttons.
                    case MachineInfoEx.POWER_PLATFORM_ROLE.PlatformRoleDesktop:
                    case MachineInfoEx.POWER_PLATFORM_ROLE.PlatformRoleSOHOServer:
                        SystemRadioBut1.Checked = true;
                        break;
                    case MachineInfoEx.POWER_PLATFORM_ROLE.PlatformRoleMobile:
                        SystemRadioBut2.Checked = true;
                        break;
                    case MachineInfoEx.POWER_PLATFORM_ROLE.PlatformRoleWorkstation:
                        SystemRadioBut1.Checked = true;
                        break;
                    case MachineInfoEx.POWER_PLATFORM_ROLE.PlatformRoleEnterpriseServer:
                    case MachineInfoEx.POWER_PLATFORM_ROLE.PlatformRoleAppliancePC:
                    case MachineInfoEx.POWER_PLATFORM_ROLE.PlatformRolePerformanceServer:
                        SystemRadioBut3.Checked = true;
                        break;
                    default:
                        SystemRadioBut1.Checked = true;
                        break;
                }

                /// get number of monitor

                if (cmdMode)
                {
                    // In command mode the monitor count comes from configuration, except on
                    // laptops, which always model one monitor.
                    powerModel.numberOfMonitors = numOfMonitorToCalibrate;
                    if (SystemRadioBut2.Checked)
                        powerModel.numberOfMonitors = 1;
                }
                else
                {
                    // Counts WMI desktop monitors that carry a PNP device ID; the result is 0 if
                    // the query object cannot be created.
                    powerModel.numberOfMonitors = MonitorCount();
                }
                // The switch overrides whatever monitor button the system-type handler chose; any
                // count above 3 also lands on the button for 3.
                switch (powerModel.numberOfMonitors)
                {
                    case 0:
                        MonitorBut0.Checked = true;
                        break;
                    case 1:
                        MonitorBut1.Checked = true;
                        break;
                    case 2:
                        MonitorBut2.Checked = true;
                        break;
                    case 3://for 3 monitors and more, we dont really calibrate all of them, we only, do 0, 1, 3
                        MonitorBut3.Checked = true;
                        break;
                    default:
                        MonitorBut3.Checked = true;
                        break;
                }
                /// see if the monitor brightness is usable, need to take care on "compatable display", where the monitor brightness cannot be set
                if (MachineInfoEx.GetPowerPlatformRole() == MachineInfoEx.POWER_PLATFORM_ROLE.PlatformRoleMobile)
                {
                    // The level count drives the monitor time estimate below, and the array itself
                    // is stepped through by the worker's brightness loop.
                    MonitorBrightnessLevels = MonitorPwrEx.GetBrightnessLevels();
                    usingMonitorBrightnessLevel = true;
                    usingMonitorCalibration = true;
                }

                /// read profiles
                loader = new SystemLoader();
                // Profiles are read from a folder under the working directory; a ProfileLength of
                // 0 means none were loaded, which keeps the run button disabled below.
                loader.ReadProfiles(Path.Combine(Environment.CurrentDirectory, profilesFolder));


                CalibrationConsoleUpdate("Profile: " + MachineInfoEx.GetPowerPlatformRole() + "\r\n");
                /// calculate the trace time.
                /// depending on number of PStates
                if (PwrTestEx.cpuInfo[0].number_of_pState > 0)
                {
                    // With P-states, each state gets one run of the profile plus 10 s, and 20 s is
                    // added overall. For example, a 60 s profile and 4 states give (60 + 10) * 4 +
                    // 20 = 300 s.
                    traceDuration = (loader.ProfileLength + 10) * PwrTestEx.cpuInfo[0].number_of_pState + 20;
                }
                else
                {
                    // Without P-states the trace is one pass of the profile plus 5 s, so a 60 s
                    // profile gives 65 s.
                    traceDuration = loader.ProfileLength + 5;
                }
                // Laptops budget 20 s per brightness level, one more 20 s slot and 20 s besides;
                // for 8 levels that is 20 * 9 + 20 = 200 s. Other systems get a flat 60 s, and
                // choosing 0 monitors sets it to 0.
                if (SystemRadioBut2.Checked)
                    MonitorCalibrationTime = 20 * (MonitorBrightnessLevels.Length + 1) + 20;
                else
                    MonitorCalibrationTime = 60;
                if (MonitorBut0.Checked)
                {
                    MonitorCalibrationTime = 0;
                }
                CPUCalibrationTime = traceDuration;
                // CPUCalibrationTime is captured before the monitor time and 30 s of margin are
                // added. The total is what the counters, meter and loaders are asked to run for.
                traceDuration += MonitorCalibrationTime + 30;

                CalibrationConsoleUpdate("Number of PStates found:" + PwrTestEx.cpuInfo[0].number_of_pState + "\r\n");

                //let's find power meter 
                wattsReader = new WattsUpReader(defaultPath, traceDuration);
                // With no profiles the trace would be empty, so the run button is left disabled.
                if (loader.ProfileLength == 0)
                {
                    CalibrationConsoleUpdate("No profile files found\r\n");
                }
                else
                {

                    // The meter is probed first; when it is found the battery is never probed, so
                    // usingBatteryCalibration and BatteryCalibrationTime stay at their no-battery
                    // values.
                    if (!wattsReader.WattsUpFound)
                    {
                        CalibrationConsoleUpdate("Watts Up not found.\r\n");
                    }
                    else
                        RunCalibration.Enabled = true;

                    if (!wattsReader.WattsUpFound)
                    {
                        // Fallback to the battery: it must be present and the system must be
                        // running on it, otherwise a message box is shown and the application is
                        // asked to exit.
                        batteryReader = new BatteryRoDReader(defaultPath, traceDuration);
                        if (!batteryReader.BatteryFound)
                        {
                            if (!wattsReader.WattsUpFound)
                            {
                                CalibrationConsoleUpdate("No battery or meter found. Calibration cannot proceed\r\n");
                                MessageBox.Show("No meter or battery found. The calibration cannot proceed", "Exit", MessageBoxButtons.OK);
                                Application.Exit();
                            }
                        }
                        else
                        {
                            CalibrationConsoleUpdate("Battery found\r\n");
                            if (batteryReader.OnBattery())
                            {
                                RunCalibration.Enabled = true;
                                usingBatteryCalibration = true;
                            }
                            else
                            {
                                CalibrationConsoleUpdate("Not running on battery. Calibration cannot proceed\r\n");
                                MessageBox.Show("Battery found but your are not running from battery. The calibration cannot proceed", "Exit", MessageBoxButtons.OK);
                                Application.Exit();
                            }
                        }
                    }
                }
                MonitorStatusLabel.Text = "Monitor";
                CPUStatusLabel.Text = "CPU/Disk";
                // Integer division truncates here, e.g. 300 s gives 5; UpdateCalibrationTimes
                // right below replaces this text with a rounded value.
                CPUStatusInfo.Text = (CPUCalibrationTime / 60).ToString() + " minutes";
                TotalStatusLabel.Text = "Total";
                BatteryLabel.Text = "Battery";
                /// time of battery clibration
                if (usingBatteryCalibration)
                    BatteryCalibrationTime = 7;
                else
                    BatteryCalibrationTime = 0;

                // Runs only after traceDuration and BatteryCalibrationTime are final, so the
                // estimates include the monitor time, the 30 s margin and the battery minutes.
                UpdateCalibrationTimes();

                // Column 0 holds names, column 1 estimates and column 2 status; the worker later
                // writes Done or N/A into the battery, monitor and CPU status labels.
                ResultTable.Controls.Add(BatteryLabel, 0, 0);
                ResultTable.Controls.Add(BatteryInfo, 1, 0);
                ResultTable.Controls.Add(BatteryRemaining, 2, 0);
                ResultTable.Controls.Add(MonitorStatusLabel, 0, 1);
                ResultTable.Controls.Add(MonitorStatusInfo, 1, 1);
                ResultTable.Controls.Add(MonitorRemaining, 2, 1);
                ResultTable.Controls.Add(CPUStatusLabel, 0, 2);
                ResultTable.Controls.Add(CPUStatusInfo, 1, 2);
                ResultTable.Controls.Add(CPURemaining, 2, 2);
                ResultTable.Controls.Add(TotalStatusLabel, 0, 3);
                ResultTable.Controls.Add(TotalStatusInfo, 1, 3);
                ResultTable.Controls.Add(TotalRemaining, 2, 3);

                // Command mode starts learning straight from the constructor when a meter or
                // battery is usable.
                if (cmdMode && RunCalibration.Enabled)
                {
                    learning();
                }
                else if (cmdMode)
                {
                    // Command mode without a usable meter or battery returns here and leaves the
                    // console messages as the only output.
                    return;
                }
            }
            else
            {
                CalibrationConsoleUpdate("Cannot proceed with calibration as you are not running with Administrator privilege\r\n");
            }
        }
        //The learning process, the learning will start from here.
        public void learning()
        {
            // This window handle is the one the monitor on/off messages are sent through.
            MainWindowsHandle = this.Handle; //this is used as a reference for the monitor, which handle will toggel the monitor on/off

            /// disable menu
            SystemGroup.Enabled = false;
            MonitorGroup.Enabled = false;
            // The group boxes and the run button stay disabled for the rest of the run, so no
            // second worker can be started while this one is busy.
            RunCalibration.Enabled = false;

            // The handler is attached on every call to learning. Each call adds another
            // subscription.
            cpuCalibration.RunWorkerCompleted += new RunWorkerCompletedEventHandler(CpuCalibration_RunWorkerCompleted);

            ////collecting system information to be save in the model file
            powerModel.OSVersion = Environment.OSVersion.Version.Major+"."+Environment.OSVersion.Version.Minor;
            powerModel.ServicePack = Environment.OSVersion.ServicePack;
            powerModel.Arch = MachineInfoEx.MachineType();
            powerModel.MachineManuf = MachineInfoEx.MachineManuf();
            powerModel.MachineModel = MachineInfoEx.MachineModel();
            powerModel.BiosVersion = MachineInfoEx.biosSMVersion();
            powerModel.CPUName = MachineInfoEx.cpuName();
            powerModel.cpuMaxClockSpeed = Convert.ToInt32(MachineInfoEx.cpuMaxClockSpeed());
            powerModel.numOfProcessors = Environment.ProcessorCount;
            powerModel.memSize = MachineInfoEx.memorySize();
            powerModel.numOfDisk = MachineInfoEx.GetNumberOfDisk();
            // Recomputed at the start of every run from the 0-monitor button, overriding the
            // constructor's mobile-only value; the monitor phase and the regression column count
            // both read it.
            if (MonitorBut0.Checked)
            {
                usingMonitorCalibration = false;

            }
            else
            {
                usingMonitorCalibration = true;

            }
            CalibrationConsoleUpdate("Starting monitor and cpu calibration\r\n");

            // cpuCalibration_DoWork runs on a pool thread; when it returns, throws or cancels, the
            // completion handler added above runs for the upload and exit.
            cpuCalibration.RunWorkerAsync();

        }

        /// <summary>
        /// writes a message to the status box and to the data log
        /// </summary>
        /// <param name="output"></param>
        private void CalibrationConsoleUpdate(string output)
        {
            // The console is updated from worker threads as well, so it marshals to the UI thread
            // when needed, through the form: command mode starts the worker before the controls'
            // own handles exist. Log write failures are ignored.
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)(() =>
                {
                    CalibrationConsole.AppendText(output);
                }));
            }
            else
            {
                CalibrationConsole.AppendText(output);
            }
            try
            {
                if (dataLog != null)
                {
                    dataLog.WriteLine(output);
                    dataLog.Flush();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Entry point from the button; command mode calls learning directly from the constructor
        /// instead.
        /// </summary>
        private void RunCalibration_Click(object sender, EventArgs e)
        {
            learning();
        }

        /// <summary>
        /// uploads the power model to the cloud once the calibration is done
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CpuCalibration_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A worker that failed, or stopped before calibrating, leaves no model to upload.
            if (e.Error != null)
                CalibrationConsoleUpdate("Calibration failed: " + e.Error.Message + "\r\n");
            if (e.Error != null || e.Cancelled)
                return;
            DialogResult uploadResult = DialogResult.No;
            if (!dontAsk)
                uploadResult = MessageBox.Show("Would to like to upload your data to the joulemeter website?", "Question", MessageBoxButtons.YesNo);

            // With dontAsk set, the upload always happens without a prompt.
            if (uploadResult == DialogResult.Yes || cmdMode || dontAsk)
            {
                // The outer catch covers failures not handled by the inner blocks, such as reading
                // the ID file or creating the client, and skips everything after the failing step.
                try
                {
                    CalibrationConsoleUpdate("Uploading the powermodel to cloud\r\n");
                    AzureDB azureDB = new AzureDB();
                    string machineID = null;
                    string machineIDPath = Path.Combine(defaultPath, machineIDFilename);
                    // The machine ID is reused from the local file when present. Otherwise one is
                    // requested from the service. It is written back afterwards so later runs keep
                    // the same ID. If the request fails, the upload goes without an ID and none is
                    // saved, so a later run asks again.
                    if (File.Exists(machineIDPath))
                    {
                        // Only the first line is read; an empty file or an empty first line leaves
                        // machineID null or empty, which triggers a new request below.
                        StreamReader idReader = new StreamReader(machineIDPath);
                        CalibrationConsoleUpdate("Openfile " + machineIDFilename + "\r\n");
                        machineID = idReader.ReadLine();
                        idReader.Close();
                    }
                    if (String.IsNullOrEmpty(machineID))
                    {
                        try
                        {
                            // If the request throws, the failure is logged, machineID stays null
                            // and the upload below still goes ahead with a null host name.
                            machineID = azureDB.AssignMachineID();
                        }
                        catch
                        {
                            CalibrationConsoleUpdate("Unable to get ID from could\r\n");
                        }
                    }
                    CalibrationConsoleUpdate("MachineID = " + machineID + "\r\n");

                    try
                    {
                        SqlAzureClient.GreenUpCloudSvc.MachineInfo machineInfo = new SqlAzureClient.GreenUpCloudSvc.MachineInfo();
                        machineInfo.DBTimeStamp = DateTimeOffset.Now;
                        machineInfo.TimeStamp = DateTimeOffset.Now;
                        // HostName carries the machine ID rather than the computer name, so
                        // records from one machine match across runs that reuse the stored ID.
                        machineInfo.HostName = machineID;
                        machineInfo.Arch = powerModel.Arch;
                        machineInfo.SP = Environment.OSVersion.ServicePack;
                        machineInfo.BiosVer = powerModel.BiosVersion;
                        machineInfo.MemSize = powerModel.memSize;
                        machineInfo.WinVer = Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor;
                        // PrimaryUser carries the machine model string.
                        machineInfo.PrimaryUser = powerModel.MachineModel;
                        // Holds the XML the worker saved; the early return above already skips
                        // runs that failed or were cancelled.
                        machineInfo.CaliberatedModel = powermodelstring;
                        // Whatever string the client returns is appended to the console as is, so
                        // its wording appears in the log.
                        CalibrationConsoleUpdate(azureDB.Upload<SqlAzureClient.GreenUpCloudSvc.MachineInfo>(machineInfo));
                    }
                    catch
                    {
                        CalibrationConsoleUpdate("Upload to cloud failed\r\n");
                    }

                    if (!String.IsNullOrEmpty(machineID))
                        try
                        {
                            // Rewrites the file with just the ID line, replacing any earlier
                            // contents.
                            StreamWriter idWriter = new StreamWriter(machineIDPath);
                            idWriter.WriteLine(machineID);
                            idWriter.Close();
                        }
                        catch
                        {
                            CalibrationConsoleUpdate("Unable to save machineID to local directory: " + machineIDPath + "\r\n");
                        }
                }
                catch
                {
                    CalibrationConsoleUpdate("Unable to upload to cloud\r\n");
                }
            }

            DialogResult restartResult = DialogResult.No;
            if (!dontAsk)
                restartResult = MessageBox.Show("Would to like to restart the joulemeter service to use the new power model?", "Question", MessageBoxButtons.YesNo);

            // The restart answer is not acted on. The form always tells the user to reboot or
            // restart the service, then exits.
            MessageBox.Show("Calibration Done! Please reboot or restart the joulemeter service.", "Exit", MessageBoxButtons.OK);
            // Every completed run ends the application here, so the form is never reused for a
            // second calibration.
            Application.Exit();
        }

        /// <summary>
        /// updates the progress bar during the calibration
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimeTracker_DoWork(object sender, DoWorkEventArgs e)
        {
            // 420 s equals the 7 minutes shown for battery characterization in
            // BatteryCalibrationTime.
            int batteryTime = 0;
            if (usingBatteryCalibration)
                batteryTime = 420;
            // traceDuration already includes the monitor time and the 30 s margin, and battery
            // characterisation is added on top; with a 400 s trace on battery the bar runs for 820
            // s.
            int totalTime = traceDuration + batteryTime;
            for (int remaining = totalTime; remaining > 0; remaining--)
            {
                // Elapsed percentage. For example, totalTime 400 with 100 s remaining gives 75.
                // The final Invoke forces 100 after the loop. It marshals through the form, as
                // CalibrationConsoleUpdate does.
                float current = (float)(totalTime - remaining) / totalTime * 100f;
                if (InvokeRequired)
                {
                    Invoke((MethodInvoker)(() =>
                    {
                        TraceDurationProgress.Value = (int)current;
                    }));
                }
                else
                {
                    TraceDurationProgress.Value = (int)current;
                }
                // One tick per second, so the bar follows the estimate rather than the worker's
                // actual steps and can finish before or after the calibration does.
                Thread.Sleep(1000);
            }
            // No InvokeRequired check is needed here, because DoWork always runs on a pool thread
            // and never on the UI thread.
            Invoke((MethodInvoker)(() =>
            {
                TraceDurationProgress.Value = 100;
            }));
        }

        /// <summary>
        /// performs the calibration of monitor, cpu, and disk
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cpuCalibration_DoWork(object sender, DoWorkEventArgs e)
        {
            // Sized by the P-state count. With zero states it is empty, and the CPU coefficient
            // loop adds nothing.
            double[] psFreq = new double[PwrTestEx.cpuInfo[0].number_of_pState];
            // Stays null without a battery; only the battery branches create it, fix its averaging
            // period and read it.
            PowerMeterFilter filter = null;
            // Reused as a scratch name for each output file written below, so its value at any
            // point is whichever file was written last.
            string filteredOutputFilename = "Pwrf.csv";
            StreamWriter wFile = null;
            // The monitor thread stays null when monitor calibration is off, which is why its Join
            // below is guarded; the trace thread is started on both the meter and the battery
            // path.
            Thread traceCollectionThread = null, monitorPowerCalibrationThread = null;

            // Command mode skips the prompt and always continues.
            DialogResult result = DialogResult.No;
            if (!cmdMode)
            {
                string text = "";
                if (usingBatteryCalibration)
                    text = "- Please keep the machine running on battery for the entire calibration process\r\n";
                if (usingMonitorCalibration)
                    text += "- The screen will shutdown and change brightness during calibration\r\n";
                text += "- The calibration process may need up to 30 minutes to run\r\nDo you want to continue?";
                result = MessageBox.Show("Please note: \r\n"+text, "Warning", MessageBoxButtons.YesNo);
            }
            // Declining asks the application to exit and marks the worker cancelled, so if the
            // completion handler still runs it returns before uploading.
            if (result == DialogResult.No && !cmdMode)
            {
                Application.Exit();
                e.Cancel = true;
                return;
            }
            //create loaders based on system information
            loader.CreateLoaders((Path.Combine(defaultPath,syscharFilename)));

            // Local that shadows the field; it is assigned only when this worker finds no meter,
            // and it is the reader the battery trace thread uses.
            BatteryRoDReader batteryReader = null;

            /// get user brightness
            /// we need to change it back at the end.
            int userBrightness = 100;
            if (usingMonitorBrightnessLevel)
            {
                userBrightness = MonitorPwrEx.GetBrightness();
            }

            //start progress estimation thread
            TimeTracker.RunWorkerAsync();

            //find the power meter DLL
            wattsReader = new WattsUpReader(defaultPath, traceDuration);
         
            if (!wattsReader.WattsUpFound)
            {
                CalibrationConsoleUpdate("WattsUp PRO hardware could not be accessed.\r\n");

                {
                    // The meter is preferred. The battery is only probed when no meter is found.
                    // Without one of them, or when on AC with only a battery, the worker returns
                    // before any trace starts.
                    batteryReader = new BatteryRoDReader(defaultPath, traceDuration);
                    if (!batteryReader.BatteryFound)
                    {
                        CalibrationConsoleUpdate("Battery information could not be accessed or found.\r\n");
                        // Cancel plus return makes the completion handler skip the upload; the
                        // progress worker started above keeps counting on its own.
                        e.Cancel = true;
                        return;
                    }
                    else
                    {
                        CalibrationConsoleUpdate("Battery information found, using for calibration.\r\n");
                        if (!batteryReader.OnBattery())
                        {
                            CalibrationConsoleUpdate("The system need to be running on the battery.\r\n");
                            e.Cancel = true;
                            return;
                        }
                    }
                }
            }

            /// init processor performance information
            /// check api for that.
            string performanceCounterInstanceBase = "";
            // Category that opened successfully; the frequency readers are later built against
            // this category with the counter name in performanceCounterInstanceBase.
            string performanceCounterCatFound = "";
            // The search does not depend on i: once the base name is set, later passes do nothing,
            // and if no counter is ever found the warning is printed once per processor.
            for (int i = 0; i < Environment.ProcessorCount; i++)
            {

                string[] performanceCounterCats = new string[3];
                performanceCounterCats[0] = "Processor Performance";
                performanceCounterCats[1] = "ProcessorPerformance";
                performanceCounterCats[2] = "Processor Information";
                for (int j = 0; j < performanceCounterCats.Length; j++){
                        // The first category that exposes a frequency counter wins. Once the base
                        // name is set, later categories are not opened. "Processor Frequency"
                        // overrides "frequency" if a category has both.
                        if (performanceCounterInstanceBase == "")
                        {
                            try
                            {
                                PerformanceCounterCategory performanceCounterCategory
                                    = new PerformanceCounterCategory(performanceCounterCats[j]);
                                // Set as soon as a category opens, even one without either
                                // counter; it matters only once the base name is set, and then it
                                // names that same category because the guard stops later updates.
                                performanceCounterCatFound = performanceCounterCats[j];
                                if (performanceCounterCategory.CounterExists("frequency"))
                                    performanceCounterInstanceBase = "frequency";

                                if (performanceCounterCategory.CounterExists("Processor Frequency"))
                                    performanceCounterInstanceBase = "Processor Frequency";
                            }
                            catch (System.Exception exc)
                            {
                            }
                        }

                }
                
                if (performanceCounterInstanceBase == "")
                    CalibrationConsoleUpdate("Processor Performance counter category not found\r\n");
            }

            // Stays zero on versions below 6.1, where no request is created, and the clearing
            // block at the end uses the same version test.
            IntPtr PowerRequest = IntPtr.Zero;

            //for the Performance counter instance names, 
            //for Win7 its <0,ProcessorNumber>
            //for win8 its PPM_Processor_<ProcessorNumber>
                // Preventing sleep.
                if (Environment.OSVersion.Version >= new Version(6, 1))
                {
                    // The request keeps both the system and the display awake for the whole run,
                    // so idle sleep or screen blanking cannot cut off the traces or the monitor
                    // phase.
                    var context = new POWER_REQUEST_CONTEXT();
                    context.Version = POWER_REQUEST_CONTEXT_VERSION;
                    context.Flags = POWER_REQUEST_CONTEXT_SIMPLE_STRING;
                    context.SimpleReasonString = "Power calibration in progress";

                    PowerRequest = PowerCreateRequest(ref context);
                    PowerSetRequest(PowerRequest, PowerRequestType.PowerRequestSystemRequired);
                    PowerSetRequest(PowerRequest, PowerRequestType.PowerRequestDisplayRequired);
                }
            // The battery path first runs its own characterisation load, producing a pre-collected
            // trace from which the filter parameters are learned; the counters and the battery
            // trace have not started yet at this point.
            if (usingBatteryCalibration)
            {
                /// create learner for the specified machine
                // obtain filter parameters
                CalibrationConsoleUpdate("Finding battery characteristics\r\n");
                PowerMeterCharacterizer learner = new PowerMeterCharacterizer(
                        MachineType.BatteryAVGMachine, 20, 10);
                CalibrationConsoleUpdate("Battery characteristics loading\r\n");
                string preCollectedPath = learner.PerformCharacterizationLoading(
                       "pmcrTrace", false);
                CalibrationConsoleUpdate("Filtering data based on battery characteristics\r\n");

                filter = learner.ObtainFilterParameters(preCollectedPath,
                        FilterLearnMethod.LocalMinima);

                // The learned filter parameters are kept in Pwrf.csv beside the traces. The same
                // variable is reused later for the output matrix names.
                filteredOutputFilename = "Pwrf.csv";
                // Overwrites any earlier file of the same name in defaultPath; the parameters are
                // written one per line as name,value pairs.
                wFile = new StreamWriter(Path.Combine(defaultPath, filteredOutputFilename));
                wFile.WriteLine("AveragingPeriods," + filter.AveragingPeriods);
                wFile.WriteLine("BuiltInErrorAbsolute," + filter.BuiltInErrorAbsolute);
                wFile.WriteLine("BuiltInErrorAverage," + filter.BuiltInErrorAverage);
                wFile.WriteLine("DownSamplingPeriod," + filter.DownSamplingPeriod);
                wFile.WriteLine("OffsetStart," + filter.OffsetStart);
                wFile.WriteLine("OffsetStartTimestamp," + filter.OffsetStartTimestamp);
                wFile.Close();



                // Status labels belong to the UI thread, so every label update from this worker
                // goes through Invoke.
                Invoke((MethodInvoker)(() =>
                {
                    BatteryRemaining.Text = "Done";
                }));

            }
            else
            {
                Invoke((MethodInvoker)(() =>
                {
                    BatteryRemaining.Text = "N/A";
                }));
            }

            // One utilisation reader and one frequency reader per logical processor; a frequency
            // slot stays null where creating the reader threw, and its file name stays null when
            // no instance resolved.
            CounterReaders.CounterReader[] cpuPerModeReader = new CounterReaders.CounterReader[Environment.ProcessorCount];
            CounterReaders.CounterReader[] cpuFreqReader = new CounterReaders.CounterReader[Environment.ProcessorCount];
            string[] cpuPerFilename = new string[Environment.ProcessorCount];
            string[] cpuFreqFilename = new string[Environment.ProcessorCount];
            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                // The instance name is the processor index as text, e.g. "0" or "1", matching the
                // loop index.
                cpuPerModeReader[i] = new CounterReaders.CounterReader("Processor", "% Processor Time", i.ToString());
                cpuPerFilename[i] = Path.Combine(defaultPath, "cpuPerPeriod" + i.ToString() + ".csv");
                // Frequency readers are tried only on version 6 or later and only when a frequency
                // counter name was found above.
                if ((Environment.OSVersion.Version.Major >= 6) && (performanceCounterInstanceBase != ""))
                {
                    try
                    {
                        // A null category name marks an instance form that did not resolve; that
                        // reader is cleaned up and the second instance form is tried before giving
                        // up.
                        cpuFreqReader[i] = new CounterReaders.CounterReader(
                            performanceCounterCatFound, performanceCounterInstanceBase, "0," + i);
                        if (cpuFreqReader[i].GetCategoryName() == null)
                        {
                            cpuFreqReader[i].CleanUp();
                            cpuFreqReader[i] = new CounterReaders.CounterReader(
                                performanceCounterCatFound, performanceCounterInstanceBase, "PPM_Processor_" + i);
                            CalibrationConsoleUpdate("Performance counter instance: PPM_Processor_" + i.ToString() + "\r\n");
                        }
                        // A frequency file name is only assigned when a reader resolved, and
                        // logging checks the same condition.
                        if (cpuFreqReader[i].GetCategoryName() != null)
                            cpuFreqFilename[i] = Path.Combine(defaultPath, "cpuFreq" + i.ToString() + ".csv");
                    }
                    catch (System.Exception exc)
                    {
                        CalibrationConsoleUpdate("WARNING: Can't read processor performance counter, Joulemeter will not use");
                        CalibrationConsoleUpdate("performance states to estimate the energy unless you run as Administrator.\r\n");
                    }
                }
            }

            /// disk reader
            CounterReaders.CounterReader diskBWReader = new CounterReaders.CounterReader("PhysicalDisk", "Disk Bytes/sec", "_Total");
            string diskBWFilename = Path.Combine(defaultPath, "diskBW.csv");

            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                // All counters log asynchronously for traceDuration at 1-second intervals. They
                // must start before the meter trace and the loads so that the timelines line up.
                cpuPerModeReader[i].LogCounterAsynch(cpuPerFilename[i], traceDuration, 1);
                // Frequency logging is also skipped when there are no P-states; the null check
                // sits inside the try, so a null slot raises an exception that is caught and
                // reported as a missing counter.
                if ((Environment.OSVersion.Version.Major >=6) && (PwrTestEx.cpuInfo[0].number_of_pState > 0))
                {
                    try
                    {
                        if (cpuFreqReader[i].GetCategoryName() != null)
                            cpuFreqReader[i].LogCounterAsynch(cpuFreqFilename[i], traceDuration, 1);
                    }
                    catch (System.Exception exc)
                    {
                        CalibrationConsoleUpdate("Performance Frequency counter not present\r\n");
                    }
                }
            }

            diskBWReader.LogCounterAsynch(diskBWFilename, traceDuration, 1);




            // start power meter trace
            if (wattsReader.WattsUpFound)
            {
                // The meter trace runs on its own thread and is joined only after the loads
                // finish, so it covers the monitor phase and the loads together.
                traceCollectionThread =
                        new Thread(new ThreadStart(wattsReader.WattsUpInit));
                CalibrationConsoleUpdate("Wattsup trace starting.\r\n");
                traceCollectionThread.Start();
            }
            else
                if (batteryReader.BatteryFound)
            {
                    // Reached only when no meter was found, which is also the only case in which
                    // the local batteryReader was assigned above.
                    traceCollectionThread 
                        = new Thread(new ThreadStart(batteryReader.StoreRoDTrace));
                    CalibrationConsoleUpdate("Battery trace starting.\r\n");
                    traceCollectionThread.Start();
            }


            /// start monitor calibration, it will run for about 20 second.
            if (usingMonitorCalibration)
            {
                // pwrStatus starts as AC; on battery the DC timeouts are the ones read, lengthened
                // and later restored.
                if (usingBatteryCalibration)
                    pwrStatus = PowerCfg.PowerSource.Battery;
                // The original timeouts are captured before any change so that they can be put
                // back after the monitor phase.
                int displayOffTime = PowerCfg.PowerCfgEx.GetDisplayOffTime(pwrStatus);
                int monitorDimTime = PowerCfg.PowerCfgEx.GetDimDisplayTime(pwrStatus);
                if (traceDuration > 0)
                {
                    // The display-off and dim timeouts are lengthened past the trace so the OS
                    // does not blank the screen mid-measurement. The originals are kept and
                    // restored after the monitor phase.
                    if (traceDuration + 60 > PowerCfg.PowerCfgEx.GetDisplayOffTime(pwrStatus)) //in case the trace time is longer than monitor turned off trace.
                    {
                        // For example, with traceDuration 400 and a display-off value of 300, 460
                        // is written; a dim value of 200 would become 400, while a dim value above
                        // 400 is left alone.
                        PowerCfg.PowerCfgEx.SetDisplayOffTime(traceDuration + 60, pwrStatus);
                        if (traceDuration > PowerCfg.PowerCfgEx.GetDimDisplayTime(pwrStatus))
                        {
                            PowerCfg.PowerCfgEx.SetDimDisplayTime(traceDuration, pwrStatus);
                        }
                        PowerCfg.PowerCfgEx.SetActiveState();

                    }
                }

                /// start monitor proccess thread and monitor brightness thread

                MonitorPwrEx.SetProfileDuration(traceDuration);
                MonitorPwrEx.SetOutPath(defaultPath);
                // The status tracer writes into defaultPath for traceDuration seconds; it is
                // started before the on/off toggling so that the switches fall inside its
                // recording.
                monitorPowerCalibrationThread =
                        new Thread(new ThreadStart(MonitorPwrEx.StoreStatusTrace));
                monitorPowerCalibrationThread.Start();
                /// toggle on off and then turn it on again.
                /// we need that since the win7 monitor on off counter
                /// works only when monitor is togged onn.
                MonitorPwrEx.SetMonitorToOn(MainWindowsHandle);
                CalibrationConsoleUpdate("Starting monitor calibration\r\n");
                MonitorPwrEx.SetMonitorToOff(MainWindowsHandle);
                // Holds the monitor off for twenty one-second sleeps before it is switched back
                // on.
                for (int i = 0; i < 20; i++)
                {
                    Thread.Sleep(1000);
                }

                // The monitor is turned on twice after the 20 s off period, then 10 s pass before
                // the brightness steps begin.
                MonitorPwrEx.SetMonitorToOn(MainWindowsHandle);
                MonitorPwrEx.SetMonitorToOn(MainWindowsHandle);
                Thread.Sleep(10000);

                /// change brightness level if applicable
                if (!SystemRadioBut1.Checked && MonitorBrightnessLevels != null)
                {
                    // Each brightness level is held for 20 s, which is what MonitorCalibrationTime
                    // budgets per level.
                    for (int i = 0; i < MonitorBrightnessLevels.Length; i++)
                    {
                        // Levels are applied in array order, each for 20 seconds, while the meter
                        // or battery trace keeps recording.
                        MonitorPwrEx.SetBrightness(MonitorBrightnessLevels[i]);
                        for (int j = 0; j < 20; j++)
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }
                else
                {
                    // Without brightness levels the monitor simply stays on for another 20 s.
                    for (int i = 0; i < 20; i++)
                    {
                        Thread.Sleep(1000);
                    }

                }
                /// turn the display isply off time back to what it was
                /// so that monitor calibration thread can finish
                PowerCfg.PowerCfgEx.SetDisplayOffTime(displayOffTime, pwrStatus);
                PowerCfg.PowerCfgEx.SetDimDisplayTime(monitorDimTime, pwrStatus);


                CalibrationConsoleUpdate("Monitor calibration done\r\n");

                Invoke((MethodInvoker)(() =>
                {
                    MonitorRemaining.Text = "Done";
                }));
            }
            else
                Invoke((MethodInvoker)(() =>
                {
                    MonitorRemaining.Text = "N/A";
                }));
            if (usingMonitorBrightnessLevel)
            {
                // Brightness is held at a fixed low level during the CPU/disk loads so the display
                // draw stays constant. The user's level is restored after the model is saved.
                MonitorPwrEx.SetBrightness(10);
            }

            //do cpu/disk calibration in this thread
            CalibrationConsoleUpdate("Starting CPU/Disk calibration\r\n");
            //run loader (based wheter its battery or wattsup)
            if (usingBatteryCalibration)
                loader.RunLoadersWithPStates(false, traceDuration, PowerCfg.PowerSource.Battery);
            else
                loader.RunLoadersWithPStates(false, traceDuration, PowerCfg.PowerSource.AC);

            Invoke((MethodInvoker)(() =>
            {
                CPURemaining.Text = "Done";
            }));
            CalibrationConsoleUpdate("Learning Completed. Traces stored to " + defaultPath + ".\r\n");
            // Waits for the trace and monitor threads to finish before the counter readers are
            // cleaned up and the files are read for regression.
            traceCollectionThread.Join();
            if (monitorPowerCalibrationThread != null)
                monitorPowerCalibrationThread.Join();
            CalibrationConsoleUpdate("Waiting for data collection to end.\r\n");
            // An extra 10 s lets the asynchronous counter logs finish writing.
            Thread.Sleep(10000);

            // Cleanup runs only after the joins and the extra wait; frequency cleanup is tried on
            // every version-6 system, and the exception from a null slot is swallowed.
            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                cpuPerModeReader[i].CleanUp();
                if ((Environment.OSVersion.Version.Major >= 6) )
                {
                    try
                    {
                        cpuFreqReader[i].CleanUp();
                    }
                    catch (System.Exception exc)
                    {
                    }
                }                
            }

            diskBWReader.CleanUp();

            // Copies the P-state frequencies in order; they become the keys of the per-state CPU
            // and base coefficients in the model.
            for (int i = 0; i < PwrTestEx.cpuInfo[0].number_of_pState; i++)
                psFreq[i] = PwrTestEx.cpuInfo[0].pState[i].freq;

            RegressionMatrics matrix = null;

            // Used both in the matrix column count and in the Regression2 and Rebalance calls;
            // like the monitor traces it follows usingMonitorCalibration, so the two stay
            // consistent.
            int nMetric = 0;
            if (usingMonitorCalibration)
                nMetric += 2;
            // The battery matrix is built from the trace files in defaultPath, after which the
            // power samples are trimmed at the learned offset and downsampled before fitting.
            if (usingBatteryCalibration)
            {
                /// find power
                filter.AveragingPeriods = 2;
                CalibrationConsoleUpdate("Obtaining power coefficients\r\n");
                matrix = RegressionSolver.RegressionCreateMatrix(defaultPath, PwrTestEx.cpuInfo[0].number_of_pState, psFreq, defaultPath);
                int numberOfPowerData = 0;
                // FindOffset gives the number of usable power samples. Both the downsampling and
                // the component-matrix filter are bounded by this count so that the two stay
                // aligned.
                numberOfPowerData = PowerMeterCharacterizer.FindOffset(matrix.PowerData, filter);
                matrix.PowerData = PowerMeterCharacterizer.ApplyDownSampling(
                        matrix.PowerData, numberOfPowerData, filter.DownSamplingPeriod);
                // Column count = 2p + 1 + nMetric. It holds p per-state CPU coefficients, p - 1
                // per-state bases, the system base, the disk column, and 2 monitor columns when
                // the monitor is calibrated. For example, p = 3 with monitor gives 9 columns.
                matrix.ComponentData = PowerMeterCharacterizer.FilterRegressionMatrix(matrix.ComponentData,
                PwrTestEx.cpuInfo[0].number_of_pState * 2 + 1 + nMetric, numberOfPowerData,
                        PwrTestEx.cpuInfo[0].number_of_pState * 2 - 1, filter);

                // The learned filter values are echoed to the console and log, with the averaging
                // period already set to 2 above.
                CalibrationConsoleUpdate("AveragingPeriods" + filter.AveragingPeriods + "\r\n");
                CalibrationConsoleUpdate("BuiltInErrorAbsolute" + filter.BuiltInErrorAbsolute + "\r\n");
                CalibrationConsoleUpdate("BuiltInErrorAverage" + filter.BuiltInErrorAverage + "\r\n");
                CalibrationConsoleUpdate("DownSamplingPeriod" + filter.DownSamplingPeriod + "\r\n");
                CalibrationConsoleUpdate("OffsetStart" + filter.OffsetStart + "\r\n");
                CalibrationConsoleUpdate("OffsetStartTimestamp" + filter.OffsetStartTimestamp + "\r\n");
                // The name is passed without defaultPath, unlike ComponentMatrix.csv in the meter
                // branch, which is combined with defaultPath.
                Matrix.WriteToCSV(matrix.ComponentData,
                        PwrTestEx.cpuInfo[0].number_of_pState * 2 + 1 + nMetric, "FilteredMatrix.csv");
                // Each power sample is written on its own line with 12 decimal places.
                filteredOutputFilename = "FilteredPowerMatrix.csv";
                wFile = new StreamWriter(Path.Combine(defaultPath, filteredOutputFilename));
                for (int i = 0; i < matrix.PowerData.Length; i++)
                    wFile.WriteLine(matrix.PowerData[i].ToString("F12"));

                wFile.Close();

            }
            else
            {
                // The meter path uses the matrix as built, with no offset or downsampling, and
                // writes both the power and component matrices into defaultPath.
                CalibrationConsoleUpdate("Obtaining power coefficients\r\n");
                matrix = RegressionSolver.RegressionCreateMatrix(defaultPath, PwrTestEx.cpuInfo[0].number_of_pState,
                    psFreq, defaultPath);
                filteredOutputFilename = "PowerMatrix.csv";
                wFile = new StreamWriter(Path.Combine(defaultPath, filteredOutputFilename));
                for (int i = 0; i < matrix.PowerData.Length; i++)
                    wFile.WriteLine(matrix.PowerData[i].ToString("F12"));

                wFile.Close();

                filteredOutputFilename = Path.Combine(defaultPath, "ComponentMatrix.csv");
                Matrix.WriteToCSV(matrix.ComponentData,
                    PwrTestEx.cpuInfo[0].number_of_pState * 2 + 1 + nMetric,
                    filteredOutputFilename);

            }
            // Regression2 fits the coefficients from the matrix, and Rebalance adjusts the result;
            // both take the same P-state and monitor counts, so the layout below holds for the
            // final array.
            matrix.Coefficients = RegressionSolver.Regression2(matrix,
                PwrTestEx.cpuInfo[0].number_of_pState, nMetric);
            matrix.Coefficients = RegressionSolver.Rebalance(matrix.Coefficients, 
                PwrTestEx.cpuInfo[0].number_of_pState, nMetric);
            CalibrationConsoleUpdate("Done with coefficients\r\n");

            // Each coefficient is written on its own line followed by a space, in the same order
            // as the layout used below.
            StreamWriter wFile2 = new StreamWriter(Path.Combine(defaultPath, "CoefficentsMatrix.csv"));
            for (int i = 0; i < matrix.Coefficients.Length; i++)
                wFile2.WriteLine(matrix.Coefficients[i] + " ");
            wFile2.Close();

            // With an empty coefficient array the model is still saved, but with no CPU, disk or
            // monitor values.
            if (matrix.Coefficients.Length > 0)
            {
                // Coefficient layout for p states: [0..p-1] CPU per state, [p..2p-2] base per
                // state, [2p-1] system base, [2p] disk, [2p+1] monitor coefficient, [2p+2] monitor
                // base. For example, with p = 3 the system base is at 5, disk at 6, and the
                // monitor at 7 and 8.
                for (int i = 0; i < PwrTestEx.cpuInfo[0].number_of_pState; i++)
                {
                    powerModel.cpuCoeffByFreq.Add(psFreq[i], matrix.Coefficients[i]);
                    // The last P-state has no base column of its own, so it is stored as 0.
                    if (i < PwrTestEx.cpuInfo[0].number_of_pState-1)
                        powerModel.cpuBaseByFreq.Add(psFreq[i], matrix.Coefficients[(i+ PwrTestEx.cpuInfo[0].number_of_pState)]);
                    else
                        powerModel.cpuBaseByFreq.Add(psFreq[i], 0);
                }
                powerModel.systemBase = matrix.Coefficients[((PwrTestEx.cpuInfo[0].number_of_pState*2)-1)];

                // An array too short for the monitor columns throws inside the try; the exception
                // is swallowed and the model is saved without the missing monitor entries.
                if (usingMonitorCalibration)
                {
                    try
                    {
                        powerModel.monitorCoefficient.Add(matrix.Coefficients[((PwrTestEx.cpuInfo[0].number_of_pState * 2) + 1)]);
                        // The monitor base sits at index 2p + 2. For example, a monitor base of
                        // 3.5 W and a system base of 20 W leave a system base of 16.5 W, while a
                        // 0.8 W monitor base leaves it unchanged.
                        powerModel.monitorBase.Add(matrix.Coefficients[((PwrTestEx.cpuInfo[0].number_of_pState * 2) + 2)]);
                        // The monitor's idle draw is also absorbed by the system base. Above 1 W
                        // it is subtracted so that it is not counted twice.
                        if (powerModel.monitorBase[0] > 1)
                            powerModel.systemBase = powerModel.systemBase - powerModel.monitorBase[0];
                    }
                    catch { }

                }
                powerModel.diskCoeff = matrix.Coefficients[((PwrTestEx.cpuInfo[0].number_of_pState * 2) )];
            }

            // Recorded even when the coefficient array is empty, so the saved model always states
            // the P-state count it was built for.
            powerModel.numberOfPStates = PwrTestEx.cpuInfo[0].number_of_pState;
            if (usingMonitorBrightnessLevel)
            {
                try
                {
                    // Levels are keyed by their position, 0 to n - 1, with the raw level byte as
                    // the value; an empty level array records a count of 0 and no entries.
                    powerModel.numOfMonitorBrightnessLevel = MonitorBrightnessLevels.Length;
                    if (MonitorBrightnessLevels.Length > 0)
                    {
                        for (int i = 0; i < MonitorBrightnessLevels.Length; i++)
                        {
                            powerModel.monitorBrightness.Add(i, MonitorBrightnessLevels[i]);
                        }
                    }
                }
                catch { }
            }
            CalibrationConsoleUpdate("Saving power model\r\n");
            // The XML is kept in a field so that the completion handler uploads exactly what was
            // saved to disk.
            Serializer serializer = new Serializer();
             powermodelstring = serializer.SerializeToXmlString<PowerModel>(powerModel);

            // The local copy replaces any earlier model for this machine in defaultPath; if it
            // cannot be written, the XML is still kept for the share copy and the upload.
            string fn = Path.Combine(defaultPath, "PowerModel" + Environment.MachineName + ".xml");
            StreamWriter wfn = null;
            try
            {
                wfn = new StreamWriter(fn);
                wfn.WriteLine(powermodelstring);
                wfn.Close();
            }
            catch
            {
                CalibrationConsoleUpdate("Unable to save model to local directory: " + fn + "\r\n");
            }
            // The share copy is only written in command mode with a destination set. A failure
            // there does not affect the local file.
            if ((destinationPath != "") && (cmdMode))
                try
                {
                    fn = Path.Combine(destinationPath, "PowerModel" + Environment.MachineName + ".xml");
                    wfn = new StreamWriter(fn);
                     wfn.WriteLine(powermodelstring);
                    wfn.Close();
                }
                catch
                {
                    CalibrationConsoleUpdate("Unable to save on share: " + fn + "\r\n");
                }
            //revert back to the user setting of monitor brightness.

            
            if (usingMonitorBrightnessLevel)
            {
                // Restores the level read at the start, after the CPU/disk loads that ran at the
                // fixed low level.
                MonitorPwrEx.SetBrightness((byte)userBrightness);
             }

            CalibrationConsoleUpdate("Calibration is now done\r\n");

            /// win7 wait for client
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // Same version test as at creation, so the requests are cleared and the handle
                // closed only when they were created.
                if (Environment.OSVersion.Version >= new Version(6, 1))
                {
                    PowerClearRequest(PowerRequest, PowerRequestType.PowerRequestSystemRequired);
                    PowerClearRequest(PowerRequest, PowerRequestType.PowerRequestDisplayRequired);
                    CloseHandle(PowerRequest);
                }


            }



        }

        /// <summary>
        /// Counts monitors reported by WMI that have a PNP device ID.
        /// </summary>
        int MonitorCount()
        {
            /// log monitor information
            bool debug = false;
            int count = 0;
            ManagementObjectSearcher searcher = null;
            // If the searcher cannot be created, the loop is skipped and 0 is returned.
            try
            {
                searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DesktopMonitor");
            }
            catch (Exception e)
            {
                //do nothing
            }

            if (searcher != null)
            {
                
                // Get runs the WMI query; each desktop-monitor entry is read for its device ID,
                // logical DPI and resolution.
                foreach (ManagementObject monitor in searcher.Get())
                {
                    // -1 marks a missing property, and only positive values are used to compute
                    // the diagonal.
                    string DeviceID = "";
                    int HorizontalPixelsPerInch = -1;
                    int VerticalPixelsPerInch = -1;
                    int HorizontalPixelsResolution = -1;
                    int VerticalPixelsResolution = -1;
                    double DisplayDiagonalInInches = -1;
                    object o = null;
                    o = monitor.GetPropertyValue("PNPDeviceID");
                    // The device ID is the second backslash-separated segment of PNPDeviceID. A
                    // value with no backslash would throw here.
                    if (o != null)
                        DeviceID = o.ToString().Split(new char[] { '\\' })[1];
                    else if (debug)
                        CalibrationConsoleUpdate("failed to get PNPDeviceID");
                    // Each property is converted through its string form; a null value leaves the
                    // -1 marker in place.
                    o = monitor.GetPropertyValue("PixelsPerXLogicalInch");
                    if (o != null)
                        HorizontalPixelsPerInch = Convert.ToInt32(o.ToString());
                    else if (debug)
                        CalibrationConsoleUpdate("failed to get PixelsPerXLogicalInch");
                    o = monitor.GetPropertyValue("PixelsPerYLogicalInch");
                    if (o != null)
                        VerticalPixelsPerInch = Convert.ToInt32(o.ToString());
                    else if (debug)
                        CalibrationConsoleUpdate("failed to get PixelsPerYLogicalInch");
                    o = monitor.GetPropertyValue("ScreenHeight");
                    if (o != null)
                        VerticalPixelsResolution = Convert.ToInt32(o.ToString());
                    else if (debug)
                        CalibrationConsoleUpdate("failed to get ScreenHeight");
                    o = monitor.GetPropertyValue("ScreenWidth");
                    if (o != null)
                        HorizontalPixelsResolution = Convert.ToInt32(o.ToString());
                    else if (debug)
                        CalibrationConsoleUpdate("failed to get ScreenWidth");

                    if (HorizontalPixelsPerInch > 0 && VerticalPixelsPerInch > 0 &&
                        VerticalPixelsResolution > 0 && HorizontalPixelsResolution > 0)
                    {
                        // Diagonal from resolution and logical DPI. For example, 1920/96 = 20 in
                        // and 1080/96 = 11.25 in give about 22.9 in. It stays -1 when any value is
                        // missing.
                        double widthInInches = (double)HorizontalPixelsResolution / HorizontalPixelsPerInch;
                        double heightInInches = (double)VerticalPixelsResolution / VerticalPixelsPerInch;
                        DisplayDiagonalInInches = Math.Sqrt(widthInInches * widthInInches + heightInInches * heightInInches);
                    }

                    // Only monitors with a device ID are counted; the diagonal is worked out but
                    // only shown in debug output.
                    if (!DeviceID.Equals(""))
                    {
                        if(debug)
                            CalibrationConsoleUpdate("Detected monitor " + DeviceID + " w/ diagonal " + DisplayDiagonalInInches + "\r\n");
                        count++;

                    }
                }
            }
            if (debug)
                CalibrationConsoleUpdate(count + " monitors found");
            return count;
        }

        /// <summary>
        /// updates the calibratin times in the form. This is called when we update the checkbox
        /// </summary>
        void UpdateCalibrationTimes()
        {
            // Minutes are rounded to the nearest whole number. For example, 150 s shows as 2 (2.5
            // rounds to even).
            CPUStatusInfo.Text = (Math.Round((double)CPUCalibrationTime / 60)).ToString() + " minutes";
            MonitorStatusInfo.Text = (Math.Round((double)MonitorCalibrationTime / 60)).ToString() + " minutes";
            BatteryInfo.Text = BatteryCalibrationTime.ToString() + " minutes";
            // The total adds the battery minutes in seconds before rounding; for example, a 400 s
            // trace plus 7 minutes is 820 s, about 13.7, shown as 14.
            TotalStatusInfo.Text = (Math.Round((double)(traceDuration + BatteryCalibrationTime * 60) / 60)).ToString() + " minutes";
        }

        /// <summary>
        /// plus minus button for system state (for monitor)
        /// result in not allowing to calibrate monitor
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SystemRadioBut2_CheckedChanged(object sender, EventArgs e)
        {
            /// we create a model that assumes 1 monitor
            MonitorBut1.Checked = true;
            // The body does not test Checked, so it also runs when the laptop button is unchecked;
            // the desktop handler then sets the monitor button again and re-enables the group.
            MonitorGroup.Enabled = false;
            UpdateCalibrationTimes();

        }
        /// <summary>
        /// for portable, update one monitor, but this is enable (to allow 2 or mopre monitors)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SystemRadioBut1_CheckedChanged(object sender, EventArgs e)
        {
            // In command mode the configured count chooses the monitor button, as in the
            // constructor; otherwise one monitor is assumed.
            if (cmdMode)
            {
                switch (numOfMonitorToCalibrate)
                {
                    case 0:
                        MonitorBut0.Checked = true;
                        break;
                    case 1:
                        MonitorBut1.Checked = true;
                        break;
                    case 2:
                        MonitorBut2.Checked = true;
                        break;
                    case 3:
                        MonitorBut3.Checked = true;
                        break;
                    default:
                        MonitorBut3.Checked = true;
                        break;
                }
            }
            else
                MonitorBut1.Checked = true;
            // Re-enables the group that the laptop and server handlers lock.
            MonitorGroup.Enabled = true;
            UpdateCalibrationTimes();
        }
        /// <summary>
        /// Servers are modelled with no monitor, and the choice is locked.
        /// </summary>
        private void SystemRadioBut3_CheckedChanged(object sender, EventArgs e)
        {
            /// this is a server, so we assume no monitor
            MonitorBut0.Checked = true;
            MonitorGroup.Enabled = false;
            UpdateCalibrationTimes();
        }

        /// <summary>
        /// The monitor buttons only refresh the estimates; MonitorCalibrationTime is not recomputed
        /// from the new selection.
        /// </summary>
        private void MonitorBut0_CheckedChanged(object sender, EventArgs e)
        {
            UpdateCalibrationTimes();
        }
        private void MonitorBut1_CheckedChanged(object sender, EventArgs e)
        {
            UpdateCalibrationTimes();
        }
        private void MonitorBut2_CheckedChanged(object sender, EventArgs e)
        {
            UpdateCalibrationTimes();
        }
        private void MonitorBut3_CheckedChanged(object sender, EventArgs e)
        {
            UpdateCalibrationTimes();
        }
        /// <summary>
        /// Registration needs a window handle, so it is done once the handle exists. Notifications
        /// then arrive in WndProc.
        /// </summary>
        protected override void OnHandleCreated( EventArgs e)
        {
            // Call the OnHandleCreated method in the base class.
            base.OnHandleCreated(e);

            MonitorPwrEx.RegisterForMonitorEvents(this.Handle);
            MonitorPwrEx.RegisterForBrigthnessEvents(this.Handle);
        }
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            base.WndProc(ref m); // let the base class handle all window messages. 

            // 536 is WM_POWERBROADCAST. Only power-setting notifications with a non-null payload
            // are handed on to MonitorPwrEx.
            if (m.Msg == 536)
            {
                // variable length message here, must treat accordingly, it is annoying 
                // 32 and 64 bit are different, its generally a pain
                // 32 bit message length has 32 bytes header + n arbitrary bytes of data. 
                //The 32 byte header just happens to match the first 32 bytes of data in the 
                //message you will receive in your wndproc for a 32 bit client 
                if (m.LParam != IntPtr.Zero) // 32 bit part
                {
                    // Only the fixed header is marshalled; the variable-length data stays in place
                    // and is passed on by pointer.
                    POWERBROADCAST_SETTING pbs =
                       (POWERBROADCAST_SETTING)Marshal.PtrToStructure(m.LParam, typeof(POWERBROADCAST_SETTING));
                    // The setting data starts immediately after the header. For example, with a
                    // 20-byte header and LParam at 0x1000, the data pointer is 0x1014.
                    IntPtr data = new IntPtr(m.LParam.ToInt64() + Marshal.SizeOf(pbs));
                    MonitorPwrEx.ProcessMessage(pbs.PowerSetting, data);
                }
            }
        }
        /// <summary>
        /// not used
        /// </summary>
        /// <param name="timeoutMilliseconds"></param>
        public static void RestartJoulemeterService(int timeoutMilliseconds)
        {
            // The name may be either the service name or the display name. If the service is not
            // running, Stop throws and Start is never tried; timeouts and other failures are also
            // swallowed.
            ServiceController service = new ServiceController("Joulemeter Service");
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch
            {
            }
        }




        private void linkLabelJoulemeterWebsite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("IExplore", "http://powerlab.example/joulemeter");
        }

        private void linkLabelTOU_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("IExplore", "http://powerlab.example/joulemeter/TOU.aspx");
        }

        /// <summary>
        /// Only components in the container, here the tooltip, are disposed explicitly; the base
        /// class handles the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds and lays out the designer controls and wires the click, DoWork, CheckedChanged
        /// and link handlers. MonitorCalibration gets no handler here, and cpuCalibration's
        /// completion handler is attached in learning instead.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.RunCalibration = new System.Windows.Forms.Button();
            this.CalibrationConsole = new System.Windows.Forms.TextBox();
            this.ResultTable = new System.Windows.Forms.TableLayoutPanel();
            this.TraceDurationProgress = new System.Windows.Forms.ProgressBar();
            this.MonitorCalibration = new System.ComponentModel.BackgroundWorker();
            this.TimeTracker = new System.ComponentModel.BackgroundWorker();
            this.cpuCalibration = new System.ComponentModel.BackgroundWorker();
            this.label1 = new System.Windows.Forms.Label();
            this.SystemRadioBut1 = new System.Windows.Forms.RadioButton();
            this.SystemLabel = new System.Windows.Forms.Label();
            this.SystemRadioBut2 = new System.Windows.Forms.RadioButton();
            this.SystemRadioBut3 = new System.Windows.Forms.RadioButton();
            this.MonitorLabel = new System.Windows.Forms.Label();
            this.MonitorToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SystemGroup = new System.Windows.Forms.GroupBox();
            this.MonitorBut0 = new System.Windows.Forms.RadioButton();
            this.MonitorBut1 = new System.Windows.Forms.RadioButton();
            this.MonitorBut2 = new System.Windows.Forms.RadioButton();
            this.MonitorBut3 = new System.Windows.Forms.RadioButton();
            this.MonitorGroup = new System.Windows.Forms.GroupBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.LabelStatusBox = new System.Windows.Forms.Label();
            this.LabelEstimatedTimes = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.linkLabelJoulemeterWebsite = new System.Windows.Forms.LinkLabel();
            this.linkLabelTOU = new System.Windows.Forms.LinkLabel();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.richTextBoxPrivacy = new System.Windows.Forms.RichTextBox();
            this.textBox27 = new System.Windows.Forms.TextBox();
            this.textBox26 = new System.Windows.Forms.TextBox();
            this.richTextBoxLicense = new System.Windows.Forms.RichTextBox();
            this.SystemGroup.SuspendLayout();
            this.MonitorGroup.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.SuspendLayout();
            // 
            // RunCalibration
            // 
            this.RunCalibration.Enabled = false;
            this.RunCalibration.Location = new System.Drawing.Point(28, 344);
            this.RunCalibration.Name = "RunCalibration";
            this.RunCalibration.Size = new System.Drawing.Size(96, 23);
            this.RunCalibration.TabIndex = 0;
            this.RunCalibration.Text = "Start Calibration";
            this.RunCalibration.UseVisualStyleBackColor = true;
            this.RunCalibration.Click += new System.EventHandler(this.RunCalibration_Click);
            // 
            // CalibrationConsole
            // 
            this.CalibrationConsole.Location = new System.Drawing.Point(31, 243);
            this.CalibrationConsole.Multiline = true;
            this.CalibrationConsole.Name = "CalibrationConsole";
            this.CalibrationConsole.ReadOnly = true;
            this.CalibrationConsole.Size = new System.Drawing.Size(324, 95);
            this.CalibrationConsole.TabIndex = 1;
            // 
            // ResultTable
            // 
            this.ResultTable.AccessibleDescription = "ResultsTable";
            this.ResultTable.AccessibleName = "ResultsTable";
            this.ResultTable.BackColor = System.Drawing.SystemColors.Info;
            this.ResultTable.ColumnCount = 3;
            this.ResultTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 43.94619F));
            this.ResultTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 56.05381F));
            this.ResultTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 58F));
            this.ResultTable.Location = new System.Drawing.Point(55, 121);
            this.ResultTable.Name = "ResultTable";
            this.ResultTable.RowCount = 4;
            this.ResultTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.ResultTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.ResultTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.ResultTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.ResultTable.Size = new System.Drawing.Size(279, 71);
            this.ResultTable.TabIndex = 2;
            // 
            // TraceDurationProgress
            // 
            this.TraceDurationProgress.Location = new System.Drawing.Point(134, 198);
            this.TraceDurationProgress.Name = "TraceDurationProgress";
            this.TraceDurationProgress.Size = new System.Drawing.Size(221, 23);
            this.TraceDurationProgress.TabIndex = 3;
            // 
            // TimeTracker
            // 
            this.TimeTracker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.TimeTracker_DoWork);
            // 
            // cpuCalibration
            // 
            this.cpuCalibration.DoWork += new System.ComponentModel.DoWorkEventHandler(this.cpuCalibration_DoWork);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(29, 198);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Calibration Progress";
            // 
            // SystemRadioBut1
            // 
            this.SystemRadioBut1.AutoSize = true;
            this.SystemRadioBut1.Location = new System.Drawing.Point(6, 11);
            this.SystemRadioBut1.Name = "SystemRadioBut1";
            this.SystemRadioBut1.Size = new System.Drawing.Size(65, 17);
            this.SystemRadioBut1.TabIndex = 5;
            this.SystemRadioBut1.TabStop = true;
            this.SystemRadioBut1.Text = "Desktop";
            this.SystemRadioBut1.UseVisualStyleBackColor = true;
            this.SystemRadioBut1.CheckedChanged += new System.EventHandler(this.SystemRadioBut1_CheckedChanged);
            // 
            // SystemLabel
            // 
            this.SystemLabel.AutoSize = true;
            this.SystemLabel.Location = new System.Drawing.Point(28, 20);
            this.SystemLabel.Name = "SystemLabel";
            this.SystemLabel.Size = new System.Drawing.Size(67, 13);
            this.SystemLabel.TabIndex = 6;
            this.SystemLabel.Text = "System type:";
            // 
            // SystemRadioBut2
            // 
            this.SystemRadioBut2.AutoSize = true;
            this.SystemRadioBut2.Location = new System.Drawing.Point(82, 11);
            this.SystemRadioBut2.Name = "SystemRadioBut2";
            this.SystemRadioBut2.Size = new System.Drawing.Size(58, 17);
            this.SystemRadioBut2.TabIndex = 7;
            this.SystemRadioBut2.TabStop = true;
            this.SystemRadioBut2.Text = "Laptop";
            this.SystemRadioBut2.UseVisualStyleBackColor = true;
            this.SystemRadioBut2.CheckedChanged += new System.EventHandler(this.SystemRadioBut2_CheckedChanged);
            // 
            // SystemRadioBut3
            // 
            this.SystemRadioBut3.AutoSize = true;
            this.SystemRadioBut3.Location = new System.Drawing.Point(146, 12);
            this.SystemRadioBut3.Name = "SystemRadioBut3";
            this.SystemRadioBut3.Size = new System.Drawing.Size(56, 17);
            this.SystemRadioBut3.TabIndex = 8;
            this.SystemRadioBut3.TabStop = true;
            this.SystemRadioBut3.Text = "Server";
            this.SystemRadioBut3.UseVisualStyleBackColor = true;
            this.SystemRadioBut3.CheckedChanged += new System.EventHandler(this.SystemRadioBut3_CheckedChanged);
            // 
            // MonitorLabel
            // 
            this.MonitorLabel.AutoSize = true;
            this.MonitorLabel.Location = new System.Drawing.Point(29, 53);
            this.MonitorLabel.Name = "MonitorLabel";
            this.MonitorLabel.Size = new System.Drawing.Size(56, 13);
            this.MonitorLabel.TabIndex = 9;
            this.MonitorLabel.Text = "Monitor(s):";
            // 
            // MonitorToolTip
            // 
            this.MonitorToolTip.ToolTipTitle = "Numer of Monitors";
            // 
            // SystemGroup
            // 
            this.SystemGroup.Controls.Add(this.SystemRadioBut3);
            this.SystemGroup.Controls.Add(this.SystemRadioBut2);
            this.SystemGroup.Controls.Add(this.SystemRadioBut1);
            this.SystemGroup.Location = new System.Drawing.Point(96, 6);
            this.SystemGroup.Name = "SystemGroup";
            this.SystemGroup.Size = new System.Drawing.Size(213, 34);
            this.SystemGroup.TabIndex = 14;
            this.SystemGroup.TabStop = false;
            // 
            // MonitorBut0
            // 
            this.MonitorBut0.AutoSize = true;
            this.MonitorBut0.Location = new System.Drawing.Point(4, 12);
            this.MonitorBut0.Name = "MonitorBut0";
            this.MonitorBut0.Size = new System.Drawing.Size(31, 17);
            this.MonitorBut0.TabIndex = 10;
            this.MonitorBut0.TabStop = true;
            this.MonitorBut0.Text = "0";
            this.MonitorBut0.UseVisualStyleBackColor = true;
            this.MonitorBut0.CheckedChanged += new System.EventHandler(this.MonitorBut0_CheckedChanged);
            // 
            // MonitorBut1
            // 
            this.MonitorBut1.AutoSize = true;
            this.MonitorBut1.Location = new System.Drawing.Point(41, 12);
            this.MonitorBut1.Name = "MonitorBut1";
            this.MonitorBut1.Size = new System.Drawing.Size(31, 17);
            this.MonitorBut1.TabIndex = 11;
            this.MonitorBut1.TabStop = true;
            this.MonitorBut1.Text = "1";
            this.MonitorBut1.UseVisualStyleBackColor = true;
            this.MonitorBut1.CheckedChanged += new System.EventHandler(this.MonitorBut1_CheckedChanged);
            // 
            // MonitorBut2
            // 
            this.MonitorBut2.AutoSize = true;
            this.MonitorBut2.Location = new System.Drawing.Point(79, 12);
            this.MonitorBut2.Name = "MonitorBut2";
            this.MonitorBut2.Size = new System.Drawing.Size(31, 17);
            this.MonitorBut2.TabIndex = 12;
            this.MonitorBut2.TabStop = true;
            this.MonitorBut2.Text = "2";
            this.MonitorBut2.UseVisualStyleBackColor = true;
            this.MonitorBut2.CheckedChanged += new System.EventHandler(this.MonitorBut2_CheckedChanged);
            // 
            // MonitorBut3
            // 
            this.MonitorBut3.AutoSize = true;
            this.MonitorBut3.Location = new System.Drawing.Point(117, 12);
            this.MonitorBut3.Name = "MonitorBut3";
            this.MonitorBut3.Size = new System.Drawing.Size(31, 17);
            this.MonitorBut3.TabIndex = 13;
            this.MonitorBut3.TabStop = true;
            this.MonitorBut3.Text = "3";
            this.MonitorBut3.UseVisualStyleBackColor = true;
            this.MonitorBut3.CheckedChanged += new System.EventHandler(this.MonitorBut3_CheckedChanged);
            // 
            // MonitorGroup
            // 
            this.MonitorGroup.Controls.Add(this.MonitorBut3);
            this.MonitorGroup.Controls.Add(this.MonitorBut2);
            this.MonitorGroup.Controls.Add(this.MonitorBut1);
            this.MonitorGroup.Controls.Add(this.MonitorBut0);
            this.MonitorGroup.Location = new System.Drawing.Point(97, 40);
            this.MonitorGroup.Name = "MonitorGroup";
            this.MonitorGroup.Size = new System.Drawing.Size(213, 34);
            this.MonitorGroup.TabIndex = 15;
            this.MonitorGroup.TabStop = false;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Location = new System.Drawing.Point(12, 7);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(397, 399);
            this.tabControl1.TabIndex = 16;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.LabelStatusBox);
            this.tabPage1.Controls.Add(this.LabelEstimatedTimes);
            this.tabPage1.Controls.Add(this.TraceDurationProgress);
            this.tabPage1.Controls.Add(this.MonitorGroup);
            this.tabPage1.Controls.Add(this.RunCalibration);
            this.tabPage1.Controls.Add(this.SystemGroup);
            this.tabPage1.Controls.Add(this.CalibrationConsole);
            this.tabPage1.Controls.Add(this.MonitorLabel);
            this.tabPage1.Controls.Add(this.ResultTable);
            this.tabPage1.Controls.Add(this.SystemLabel);
            this.tabPage1.Controls.Add(this.label1);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(389, 373);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Calibration";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // LabelStatusBox
            // 
            this.LabelStatusBox.AutoSize = true;
            this.LabelStatusBox.Location = new System.Drawing.Point(28, 227);
            this.LabelStatusBox.Name = "LabelStatusBox";
            this.LabelStatusBox.Size = new System.Drawing.Size(40, 13);
            this.LabelStatusBox.TabIndex = 17;
            this.LabelStatusBox.Text = "Status:";
            // 
            // LabelEstimatedTimes
            // 
            this.LabelEstimatedTimes.AutoSize = true;
            this.LabelEstimatedTimes.Location = new System.Drawing.Point(28, 94);
            this.LabelEstimatedTimes.Name = "LabelEstimatedTimes";
            this.LabelEstimatedTimes.Size = new System.Drawing.Size(134, 13);
            this.LabelEstimatedTimes.TabIndex = 16;
            this.LabelEstimatedTimes.Text = "Estimated calibration times:";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.linkLabelJoulemeterWebsite);
            this.tabPage2.Controls.Add(this.linkLabelTOU);
            this.tabPage2.Controls.Add(this.label3);
            this.tabPage2.Controls.Add(this.label2);
            this.tabPage2.Controls.Add(this.richTextBoxPrivacy);
            this.tabPage2.Controls.Add(this.textBox27);
            this.tabPage2.Controls.Add(this.textBox26);
            this.tabPage2.Controls.Add(this.richTextBoxLicense);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(389, 373);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "About";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // linkLabelJoulemeterWebsite
            // 
            this.linkLabelJoulemeterWebsite.AutoSize = true;
            this.linkLabelJoulemeterWebsite.Location = new System.Drawing.Point(18, 344);
            this.linkLabelJoulemeterWebsite.Name = "linkLabelJoulemeterWebsite";
            this.linkLabelJoulemeterWebsite.Size = new System.Drawing.Size(100, 13);
            this.linkLabelJoulemeterWebsite.TabIndex = 22;
            this.linkLabelJoulemeterWebsite.TabStop = true;
            this.linkLabelJoulemeterWebsite.Text = "Joulemeter Website";
            this.linkLabelJoulemeterWebsite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelJoulemeterWebsite_LinkClicked);
            // 
            // linkLabelTOU
            // 
            this.linkLabelTOU.AutoSize = true;
            this.linkLabelTOU.Location = new System.Drawing.Point(18, 328);
            this.linkLabelTOU.Name = "linkLabelTOU";
            this.linkLabelTOU.Size = new System.Drawing.Size(65, 13);
            this.linkLabelTOU.TabIndex = 21;
            this.linkLabelTOU.TabStop = true;
            this.linkLabelTOU.Text = "Term of Use";
            this.linkLabelTOU.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelTOU_LinkClicked);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(18, 206);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(94, 13);
            this.label3.TabIndex = 18;
            this.label3.Text = "Privacy statement:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(18, 63);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(47, 13);
            this.label2.TabIndex = 20;
            this.label2.Text = "License:";
            // 
            // richTextBoxPrivacy
            // 
            this.richTextBoxPrivacy.BackColor = System.Drawing.SystemColors.Window;
            this.richTextBoxPrivacy.Location = new System.Drawing.Point(18, 225);
            this.richTextBoxPrivacy.Name = "richTextBoxPrivacy";
            this.richTextBoxPrivacy.ReadOnly = true;
            this.richTextBoxPrivacy.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.richTextBoxPrivacy.Size = new System.Drawing.Size(360, 100);
            this.richTextBoxPrivacy.TabIndex = 17;
            this.richTextBoxPrivacy.Text = "";
            // 
            // textBox27
            // 
            this.textBox27.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox27.Location = new System.Drawing.Point(93, 41);
            this.textBox27.Name = "textBox27";
            this.textBox27.Size = new System.Drawing.Size(206, 13);
            this.textBox27.TabIndex = 19;
            this.textBox27.Text = "Version: 1.0 Alpha";
            this.textBox27.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // textBox26
            // 
            this.textBox26.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox26.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox26.Location = new System.Drawing.Point(18, 6);
            this.textBox26.Name = "textBox26";
            this.textBox26.Size = new System.Drawing.Size(360, 28);
            this.textBox26.TabIndex = 18;
            this.textBox26.Text = "Joulemeter Calibration";
            this.textBox26.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // richTextBoxLicense
            // 
            this.richTextBoxLicense.BackColor = System.Drawing.SystemColors.Window;
            this.richTextBoxLicense.Location = new System.Drawing.Point(18, 79);
            this.richTextBoxLicense.Name = "richTextBoxLicense";
            this.richTextBoxLicense.ReadOnly = true;
            this.richTextBoxLicense.Size = new System.Drawing.Size(360, 123);
            this.richTextBoxLicense.TabIndex = 17;
            this.richTextBoxLicense.Text = "";
            // 
            // Calibration
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(418, 418);
            this.Controls.Add(this.tabControl1);
            this.Name = "Calibration";
            this.Text = "Calibration";
            this.SystemGroup.ResumeLayout(false);
            this.SystemGroup.PerformLayout();
            this.MonitorGroup.ResumeLayout(false);
            this.MonitorGroup.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

    }
}
