using System;
using System.Management;

namespace MachineInfo
{
    /// <summary>
    /// Facts about this machine, read through WMI, for the power model and the calibration plan.
    /// </summary>
    public class MachineInfoEx
    {
        /// <summary>Windows' power platform roles (POWER_PLATFORM_ROLE), as WMI's PCSystemType numbers them.</summary>
        public enum POWER_PLATFORM_ROLE
        {
            PlatformRoleUnspecified = 0,
            PlatformRoleDesktop = 1,
            PlatformRoleMobile = 2,
            PlatformRoleWorkstation = 3,
            PlatformRoleEnterpriseServer = 4,
            PlatformRoleSOHOServer = 5,
            PlatformRoleAppliancePC = 6,
            PlatformRolePerformanceServer = 7
        }

        public static POWER_PLATFORM_ROLE GetPowerPlatformRole()
        {
            object role = Query("Win32_ComputerSystem", "PCSystemType");
            return role == null ? POWER_PLATFORM_ROLE.PlatformRoleUnspecified : (POWER_PLATFORM_ROLE)Convert.ToInt32(role);
        }

        /// <summary>Highest clock speed of the processor, in MHz.</summary>
        public static uint cpuMaxClockSpeed()
        {
            object speed = Query("Win32_Processor", "MaxClockSpeed");
            if (speed == null)
                return 0;
            return Convert.ToUInt32(speed);
        }

        public static string MachineType()
        {
            return (string)Query("Win32_ComputerSystem", "SystemType");
        }

        public static string MachineManuf()
        {
            return (string)Query("Win32_ComputerSystem", "Manufacturer");
        }

        public static string MachineModel()
        {
            return (string)Query("Win32_ComputerSystem", "Model");
        }

        public static string biosSMVersion()
        {
            return (string)Query("Win32_BIOS", "SMBIOSBIOSVersion");
        }

        public static string cpuName()
        {
            return (string)Query("Win32_Processor", "Name");
        }

        /// <summary>Physical memory, in bytes.</summary>
        public static ulong memorySize()
        {
            object memory = Query("Win32_ComputerSystem", "TotalPhysicalMemory");
            if (memory == null)
                return 0;
            return Convert.ToUInt64(memory);
        }

        public static int GetNumberOfDisk()
        {
            return new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive").Get().Count;
        }

        /// <summary>The property of the class's first instance; null when there is none.</summary>
        static object Query(string className, string property)
        {
            foreach (ManagementObject o in new ManagementObjectSearcher("SELECT * FROM " + className).Get())
                return o[property];
            return null;
        }
    }
}
