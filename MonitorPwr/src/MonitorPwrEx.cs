/*
 * Controls the monitor and records its state. Brightness is read and set through the WMI classes
 * WmiMonitorBrightness and WmiMonitorBrightnessMethods, and power is switched by sending a
 * WM_SYSCOMMAND/SC_MONITORPOWER message to a window. Two volatile statics hold the current on flag
 * and brightness. The setters here write them, and so does ProcessMessage, which the host's window
 * procedure calls with each power-setting notification after RegisterForMonitorEvents or
 * RegisterForBrigthnessEvents. StoreStatusTrace then samples both statics once a second, so
 * SetProfileDuration and SetOutPath must be called before it starts, because it reads them only
 * when it begins.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Tools;

namespace MonitorPwr
{
    /// <summary>
    /// The monitor: its brightness through WMI, its power through window messages, and a trace of
    /// its state (on 1/0, brightness 0-100) kept from what it sets and the power-setting notifications.
    /// A monitor without brightness control is traced at brightness 0.
    /// </summary>
    public class MonitorPwrEx
    {
        /// <summary>
        /// The power-setting GUIDs handed to RegisterPowerSettingNotification and matched again in
        /// ProcessMessage; both places must use the same values or notifications are ignored.
        /// </summary>
        static readonly Guid GUID_MONITOR_POWER_ON = new Guid("02731015-4510-4526-99e6-e5a17ebd1aea");
        static readonly Guid GUID_VIDEO_CURRENT_MONITOR_BRIGHTNESS = new Guid("8ffee2c6-2d01-46be-adb9-398addc5b4ff");
        /// <summary>
        /// Tells RegisterPowerSettingNotification that the recipient is a window handle, so the
        /// notifications arrive as window messages to that window.
        /// </summary>
        const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        const uint WM_SYSCOMMAND = 0x0112;
        const int SC_MONITORPOWER = 0xF170;

        [DllImport("user32.dll")]
        static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Volatile because the setters and the notification path write these while the trace
        /// thread's sampling lambda reads them; the monitor counts as on until told otherwise.
        /// </summary>
        static volatile bool monitorOn = true;
        static volatile int brightness;
        static int profileDuration;
        static string outPath = "";

        public static byte[] GetBrightnessLevels()
        {
            // Level holds the monitor's supported brightness levels as a byte array; a machine
            // without brightness control gets an empty array instead of null.
            byte[] levels = (byte[])Brightness("Level");
            if (levels == null)
                levels = new byte[0];
            return levels;
        }

        public static int GetBrightness()
        {
            object current = Brightness("CurrentBrightness");
            // Without a WmiMonitorBrightness instance, brightness is reported as full (100) rather
            // than failing.
            if (current == null)
                return 100;
            return Convert.ToInt32(current);
        }

        public static void SetBrightness(byte level)
        {
            // Every instance of WmiMonitorBrightnessMethods gets the same level, and the traced
            // brightness changes only when at least one instance exists.
            foreach (ManagementObject methods in new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM WmiMonitorBrightnessMethods").Get())
            {
                // The first argument is WmiSetBrightness's timeout, passed as uint.MaxValue; the
                // level is handed over as a byte.
                methods.InvokeMethod("WmiSetBrightness", new object[] { uint.MaxValue, level });
                brightness = level;
            }
        }

        public static void RegisterForMonitorEvents(IntPtr handle)
        {
            Guid setting = GUID_MONITOR_POWER_ON;
            RegisterPowerSettingNotification(handle, ref setting, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        public static void RegisterForBrigthnessEvents(IntPtr handle)
        {
            Guid setting = GUID_VIDEO_CURRENT_MONITOR_BRIGHTNESS;
            RegisterPowerSettingNotification(handle, ref setting, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        /// <summary>Keeps the monitor's state from a power-setting notification's value.</summary>
        public static void ProcessMessage(Guid setting, IntPtr data)
        {
            // The caller passes a pointer to the setting's value, and only its first 4 bytes are
            // read as an int: any nonzero value means on. GUIDs other than the two registered are
            // ignored.
            if (setting == GUID_MONITOR_POWER_ON)
                monitorOn = Marshal.ReadInt32(data) != 0;
            else if (setting == GUID_VIDEO_CURRENT_MONITOR_BRIGHTNESS)
                brightness = Marshal.ReadInt32(data);
        }

        public static void SetMonitorToOn(IntPtr handle)
        {
            // An lParam of -1 turns the monitor on and 2 turns it off; the traced state is set
            // whatever SendMessage returns.
            SendMessage(handle, WM_SYSCOMMAND, (IntPtr)SC_MONITORPOWER, (IntPtr)(-1));
            monitorOn = true;
        }

        public static void SetMonitorToOff(IntPtr handle)
        {
            SendMessage(handle, WM_SYSCOMMAND, (IntPtr)SC_MONITORPOWER, (IntPtr)2);
            monitorOn = false;
        }

        public static void SetProfileDuration(int seconds)
        {
            profileDuration = seconds;
        }

        public static void SetOutPath(string folder)
        {
            outPath = folder;
        }

        /// <summary>Thread body: writes monitor.csv once a second for the profile duration.</summary>
        public static void StoreStatusTrace()
        {
            // Re-reads the real brightness at the start of each trace, and falls back to 0 when
            // the monitor has no brightness control, unlike GetBrightness, which reports 100.
            object current = Brightness("CurrentBrightness");
            if (current == null)
                brightness = 0;
            else
                brightness = Convert.ToInt32(current);
            // Writes one row per second for profileDuration seconds, each row built from the
            // volatiles at that moment; for example, a monitor on at 70 gives the values 1 and 70.
            TraceFile.Log(Path.Combine(outPath, "monitor.csv"), profileDuration, 1,
                () => new double[] { monitorOn ? 1 : 0, brightness });
        }

        /// <summary>The property of the first WmiMonitorBrightness instance; null without one.</summary>
        static object Brightness(string property)
        {
            // A failing WMI query is swallowed, so callers only ever see a value or null.
            try
            {
                foreach (ManagementObject monitor in new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM WmiMonitorBrightness").Get())
                    return monitor[property];
            }
            catch (ManagementException)
            {
            }
            // Reached when no instance exists or the query threw; only the first instance's
            // property is ever returned.
            return null;
        }
    }
}
