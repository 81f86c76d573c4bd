/*
 * Reads hardware and OS facts through WMI and the environment: total installed memory, logical
 * processor count, host and user names, and an OS version reduced to its digits. IsValidOS checks
 * that digit string against a fixed list of Windows Server releases. GetOSVersionStr turns the two
 * digit-only R2 codes back into readable names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Common
{
    /// <summary>
    /// Manage system operations.
    /// </summary>
    public class SystemManager
    {
        /// <summary>
        /// Get physical capacity(byte).
        /// </summary>
        public static ulong GetMemory()
        {
            // Adds the Capacity of each memory module, so two 8 GiB modules give 17179869184
            // bytes; no modules gives 0.
            ulong installedMemory = 0;
            using (var ms = new ManagementClass("Win32_PhysicalMemory"))
            {
                ManagementObjectCollection moc = ms.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    installedMemory += (ulong)mo.Properties["Capacity"].Value;
                }
            }
            return installedMemory;
        }

        /// <summary>
        /// Get CPU core number.
        /// </summary>
        /// <returns>Core number.</returns>
        public static uint GetCpu()
        {
            // Sums logical processors over each processor instance, so two sockets with 8 each
            // give 16; hyperthreads are counted.
            uint totalCores = 0;
            using (var c = new ManagementClass("Win32_Processor"))
            {
                ManagementObjectCollection moc = c.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    uint cores = (uint)mo.Properties["NumberOfLogicalProcessors"].Value;
                    totalCores += cores;
                }
            }
            return totalCores;
        }

        /// <summary>
        /// Get OS verion.
        /// </summary>
        public static string GetOSVersion()
        {
            string osVersionStr = string.Empty;
            using (var c = new ManagementClass("Win32_OperatingSystem"))
            {
                ManagementObjectCollection moc = c.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // Only the first instance is read before the break. The caption is cut to its
                    // digits, so "Microsoft Windows Server 2012 R2 Standard" becomes "20122".
                    osVersionStr = mo.Properties["Caption"].Value as string;
                    // Microsoft Windows Server 2016 Technical Preview 4
                    osVersionStr = ParseOSVersion(osVersionStr);
                    break;
                }
            }
            return osVersionStr;
        }

        public static string GetOSVersionStr(string version)
        {
            string versionStr = version;
            // Maps the digit-only R2 codes from GetOSVersion back to readable names; any other
            // value, such as "2016", comes back unchanged.
            if (version == "20082")
            {
                versionStr = "2008 R2";
            }
            else if (version == "20122")
            {
                versionStr = "2012 R2";
            }
            return versionStr;
        }

        /// <summary>
        /// Get machine name.
        /// </summary>
        public static string GetHostName()
        {
            return System.Environment.MachineName;
        }

        /// <summary>
        /// Get current user name.
        /// </summary>
        public static string GetCurrentUserName()
        {
            return System.Environment.UserName;
        }

        /// <summary>
        /// Keeps every ASCII digit in order, wherever it stands. "Windows Server 2019 Datacenter"
        /// gives "2019", but the preview caption above gives "20164". A caption with no digits
        /// gives an empty string.
        /// </summary>
        private static string ParseOSVersion(string osCaption)
        {
            string osVersion = string.Empty;
            foreach (char c in osCaption)
            {
                if (c >= '0' && c <= '9')
                {
                    osVersion += c;
                }
            }
            return osVersion;
        }

        /// <summary>
        /// Check if the os is one of  2008 R2, 2012 R2, 2016, 2019, 2022.
        /// </summary>
        /// <returns>OS is OK or not.</returns>
        public static bool IsValidOS()
        {
            // Entries are digit strings in the form ParseOSVersion produces, with R2 releases
            // carrying a trailing "2".
            List<string> validOSList = new List<string>() { "20082", "20122", "2016", "2019", "2022" };

            string version = GetOSVersion();
            // Needs an exact match, so "20164" fails, and an empty version returns false.
            if (!String.IsNullOrEmpty(version) && validOSList.Contains(version))
            {
                return true;
            }
            return false;
        }
    }
}
