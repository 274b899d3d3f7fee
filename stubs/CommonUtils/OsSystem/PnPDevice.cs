// Stand-in for the CommonUtils library's OsSystem part: hardware ids of the devices present on this machine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;

namespace CommonUtils.OsSystem
{
    public interface IPnPDevice
    {
        List<string> GetPresentHardwareIds();
    }

    public class PnPDevice : IPnPDevice
    {
        private const string PciDevicesRoot = "/sys/bus/pci/devices";

        public List<string> GetPresentHardwareIds()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return GetWindowsHardwareIds();
            }
            return GetPciHardwareIds();
        }

        private static List<string> GetWindowsHardwareIds()
        {
            var ids = new List<string>();
            using (var searcher = new ManagementObjectSearcher("SELECT HardwareID FROM Win32_PnPEntity"))
            using (ManagementObjectCollection devices = searcher.Get())
            {
                foreach (ManagementBaseObject device in devices)
                {
                    using (device)
                    {
                        var hardwareIds = device["HardwareID"] as string[];
                        if (hardwareIds != null)
                        {
                            ids.AddRange(hardwareIds);
                        }
                    }
                }
            }
            return ids;
        }

        private static List<string> GetPciHardwareIds()
        {
            var ids = new List<string>();
            if (!Directory.Exists(PciDevicesRoot))
            {
                return ids;
            }
            string[] devices = Directory.GetDirectories(PciDevicesRoot);
            Array.Sort(devices, StringComparer.Ordinal);
            foreach (string device in devices)
            {
                int vendor;
                int deviceId;
                if (TryReadHexId(Path.Combine(device, "vendor"), out vendor)
                    && TryReadHexId(Path.Combine(device, "device"), out deviceId))
                {
                    ids.Add(string.Format(CultureInfo.InvariantCulture, @"PCI\VEN_{0:X4}&DEV_{1:X4}", vendor, deviceId));
                }
            }
            return ids;
        }

        private static bool TryReadHexId(string path, out int value)
        {
            value = 0;
            string text;
            try
            {
                text = File.ReadAllText(path).Trim();
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }
            return int.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
        }
    }
}
