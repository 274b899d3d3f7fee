/*
 * Holds the bundle display name, per-machine flag and package dictionary set by the data parser,
 * and checks the registry for a pending-reboot marker for a given bundle id.
 */
using CommonUtils.OsRegistry;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Collections.Generic;
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class Bundle : IBundle
    {
        public string DisplayName { get; set; }
        public Dictionary<string, IPackage> Packages { get; set; }
        public bool PerMachine { get; set; }

        public Bundle()
        {
        }

        /// <summary>
        /// Opens the first Uninstall key under HKLM that exists, trying the plain path, then
        /// Wow6432Node, then Wow3264Node. The result is true only when a subkey
        /// "&lt;bundleId&gt;.RebootRequired" exists under that key. For id "{X}" it looks for
        /// "{X}.RebootRequired". Once one view opens, the remaining views are not searched, even if
        /// the marker is absent there.
        /// </summary>
        public bool IsRebootPendingForBundle(string bundleId, IRegistryKeyWrapperProvider registryKeyWrapperProvider)
        {
            var registryPath = bundleId + @".RebootRequired";
            var registryKey = registryKeyWrapperProvider.OpenLocalMachineSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (registryKey.IsNull())
            {
                registryKey = registryKeyWrapperProvider.OpenLocalMachineSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
                if (registryKey.IsNull())
                {
                    registryKey = registryKeyWrapperProvider.OpenLocalMachineSubKey(@"SOFTWARE\Wow3264Node\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (registryKey.IsNull())
                    {
                        return false;
                    }
                }
            }
            var result = registryKey.OpenSubKey(registryPath);

            return !result.IsNull();
        }
    }
}
