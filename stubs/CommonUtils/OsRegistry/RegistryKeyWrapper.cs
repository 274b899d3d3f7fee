// Stand-in for the CommonUtils library's OsRegistry part: wrapper over Microsoft.Win32.RegistryKey.
using Microsoft.Win32;

namespace CommonUtils.OsRegistry
{
    public interface IRegistryKeyWrapper
    {
        bool IsNull();

        IRegistryKeyWrapper OpenSubKey(string path);
    }

    public class RegistryKeyWrapper : IRegistryKeyWrapper
    {
        private readonly RegistryKey m_key;

        public RegistryKeyWrapper(RegistryKey key)
        {
            m_key = key;
        }

        public bool IsNull()
        {
            return m_key == null;
        }

        public IRegistryKeyWrapper OpenSubKey(string path)
        {
            if (m_key == null)
            {
                return new RegistryKeyWrapper(null);
            }
            return new RegistryKeyWrapper(m_key.OpenSubKey(path));
        }
    }
}
