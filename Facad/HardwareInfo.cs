/*
 * Returns hardware identifiers as strings, with "" when a value cannot be found. On Windows the
 * values come from HKLM registry keys; elsewhere they come from the files in /sys/class/dmi/id.
 * The MAC address comes from the network interface list on every platform.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace Facad
{
    /// <summary>
    /// شناسه‌های سخت افزاری سامانه (ویندوز: رجیستری، لینوکس: /sys/class/dmi)
    /// </summary>
    public static class HardwareInfo
    {
        public static string GetProcessorId()
        {
            // The PROCESSOR_IDENTIFIER environment variable is used first; only when it is unset
            // does the lookup fall back to the registry or to product_uuid on Linux.
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")
                ?? Read("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0", "ProcessorNameString", "product_uuid");
        }

        public static string GetMACAddress()
        {
            // Picks the first non-loopback interface that has a non-empty hardware address, in the
            // order the system lists them.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length > 0);
            // PhysicalAddress.ToString gives uppercase hex without separators.
            return nic == null ? "" : nic.GetPhysicalAddress().ToString();
        }

        public static string GetBoardProductId()
        {
            return Read("HARDWARE\\DESCRIPTION\\System\\BIOS", "BaseBoardProduct", "board_name");
        }

        public static string GetBIOSmaker()
        {
            return Read("HARDWARE\\DESCRIPTION\\System\\BIOS", "BIOSVendor", "bios_vendor");
        }

        static string Read(string key, string value, string dmiFile)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                    return Convert.ToString(k?.GetValue(value)) ?? "";
            }
            string path = Path.Combine("/sys/class/dmi/id", dmiFile);
            // Any read error, such as a file readable only by root, yields "".
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
            catch { return ""; }
        }
    }
}
