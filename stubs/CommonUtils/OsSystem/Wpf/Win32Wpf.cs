// Stand-in for the CommonUtils library's OsSystem.Wpf part: user32 window menu P/Invokes.
using System;
using System.Runtime.InteropServices;

namespace CommonUtils.OsSystem.Wpf
{
    public static class Win32Wpf
    {
        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool bRevert);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyMenu(IntPtr hMenu);
    }
}
