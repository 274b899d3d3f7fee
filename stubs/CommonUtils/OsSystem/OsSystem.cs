// Stand-in for the CommonUtils library's OsSystem part: sleep, OS version and power status.
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CommonUtils.OsSystem
{
    public interface IOsSystem
    {
        void Sleep(int milliseconds);

        Version GetOsVersion();

        bool IsRunningOnBattery();

        int GetBatteryLevel();
    }

    public class OsSystem : IOsSystem
    {
        private const string PowerSupplyRoot = "/sys/class/power_supply";

        public void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        public Version GetOsVersion()
        {
            return Environment.OSVersion.Version;
        }

        public bool IsRunningOnBattery()
        {
            if (IsWindows())
            {
                return SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline;
            }
            string battery = FindUnixBattery();
            if (battery == null)
            {
                return false;
            }
            string status = ReadSysFile(Path.Combine(battery, "status"));
            return string.Equals(status, "Discharging", StringComparison.OrdinalIgnoreCase);
        }

        public int GetBatteryLevel()
        {
            if (IsWindows())
            {
                int percent = (int)Math.Round(SystemInformation.PowerStatus.BatteryLifePercent * 100.0f);
                return Math.Max(0, Math.Min(100, percent));
            }
            string battery = FindUnixBattery();
            if (battery == null)
            {
                return 100;
            }
            string capacity = ReadSysFile(Path.Combine(battery, "capacity"));
            int level;
            if (capacity == null || !int.TryParse(capacity, out level))
            {
                throw new IOException("Battery capacity cannot be read from " + battery);
            }
            return Math.Max(0, Math.Min(100, level));
        }

        private static bool IsWindows()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        private static string FindUnixBattery()
        {
            if (!Directory.Exists(PowerSupplyRoot))
            {
                return null;
            }
            string[] supplies = Directory.GetDirectories(PowerSupplyRoot);
            Array.Sort(supplies, StringComparer.Ordinal);
            foreach (string supply in supplies)
            {
                string type = ReadSysFile(Path.Combine(supply, "type"));
                if (string.Equals(type, "Battery", StringComparison.OrdinalIgnoreCase))
                {
                    return supply;
                }
            }
            return null;
        }

        private static string ReadSysFile(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
