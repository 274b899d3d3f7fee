// Stand-in for the CommonUtils library's OsRegistry part: opens HKEY_LOCAL_MACHINE keys as wrappers.
using Microsoft.Win32;

namespace CommonUtils.OsRegistry
{
    public interface IRegistryKeyWrapperProvider
    {
        IRegistryKeyWrapper OpenLocalMachineSubKey(string path);
    }

    public class RegistryKeyWrapperProvider : IRegistryKeyWrapperProvider
    {
        public IRegistryKeyWrapper OpenLocalMachineSubKey(string path)
        {
            return new RegistryKeyWrapper(Registry.LocalMachine.OpenSubKey(path));
        }
    }
}
