using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Tools;

namespace PowerCfg
{
    public enum PowerSource
    {
        AC,
        Battery
    }

    /// <summary>
    /// Reads and changes the current power scheme's settings through powercfg command lines.
    /// </summary>
    public class PowerCfgEx
    {
        /// <summary>Seconds of inactivity before the display turns off.</summary>
        public static int GetDisplayOffTime(PowerSource source)
        {
            return Get("SUB_VIDEO VIDEOIDLE", source);
        }

        public static void SetDisplayOffTime(int seconds, PowerSource source)
        {
            Set("SUB_VIDEO VIDEOIDLE", seconds, source);
        }

        /// <summary>Seconds of inactivity before the display dims.</summary>
        public static int GetDimDisplayTime(PowerSource source)
        {
            return Get("SUB_VIDEO VIDEODIM", source);
        }

        public static void SetDimDisplayTime(int seconds, PowerSource source)
        {
            Set("SUB_VIDEO VIDEODIM", seconds, source);
        }

        /// <summary>Minimum and maximum processor state, in percent of the top frequency.</summary>
        public static int GetMinProcessorState(PowerSource source)
        {
            return Get("SUB_PROCESSOR PROCTHROTTLEMIN", source);
        }

        public static int GetMaxProcessorState(PowerSource source)
        {
            return Get("SUB_PROCESSOR PROCTHROTTLEMAX", source);
        }

        public static void SetProcessorState(int minPercent, int maxPercent, PowerSource source)
        {
            Set("SUB_PROCESSOR PROCTHROTTLEMIN", minPercent, source);
            Set("SUB_PROCESSOR PROCTHROTTLEMAX", maxPercent, source);
        }

        /// <summary>Makes the changed settings of the current scheme take effect.</summary>
        public static void SetActiveState()
        {
            CommandTool.ExecuteCmdOut("powercfg -setactive SCHEME_CURRENT", true, true);
        }

        /// <summary>The setting's index for the power source; -1 when powercfg doesn't give it.</summary>
        static int Get(string setting, PowerSource source)
        {
            string output = CommandTool.ExecuteCmdOut("powercfg -q SCHEME_CURRENT " + setting, true, true);
            Match index = Regex.Match(output, "Current " + (source == PowerSource.AC ? "AC" : "DC") + @" Power Setting Index: 0x([0-9a-fA-F]+)");
            return index.Success ? (int)uint.Parse(index.Groups[1].Value, NumberStyles.HexNumber) : -1;
        }

        static void Set(string setting, int value, PowerSource source)
        {
            CommandTool.ExecuteCmdOut("powercfg " + (source == PowerSource.AC ? "-setacvalueindex" : "-setdcvalueindex")
                + " SCHEME_CURRENT " + setting + " " + value, true, true);
        }
    }
}
