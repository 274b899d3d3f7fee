// Stand-in for the CommonUtils library's Win32Api part: kernel32 SetDefaultDllDirectories wrapper.
using System.Runtime.InteropServices;

namespace CommonUtils.Win32Api
{
    public interface IWin32ApiWrapper
    {
        bool SetDefaultDllDirectories(uint directoryFlags);
    }

    public class Win32ApiWrapper : IWin32ApiWrapper
    {
        public bool SetDefaultDllDirectories(uint directoryFlags)
        {
            return NativeMethods.SetDefaultDllDirectories(directoryFlags);
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool SetDefaultDllDirectories(uint directoryFlags);
        }
    }
}
