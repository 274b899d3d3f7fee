// Stand-in for the CommonUtils library's OsSystem.Wpf part: WPF helpers (UAC shield image, tray icon).
using System.Drawing;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CommonUtils.OsSystem.Wpf
{
    public interface IWpfWrapper
    {
        BitmapSource CreateUACIcon();

        INotifyIconWrapper CreateNotifyIconWrapper(bool visible, Icon icon, string text);
    }

    public class WpfWrapper : IWpfWrapper
    {
        public BitmapSource CreateUACIcon()
        {
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                SystemIcons.Shield.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }

        public INotifyIconWrapper CreateNotifyIconWrapper(bool visible, Icon icon, string text)
        {
            var notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Visible = visible,
                Icon = icon,
                Text = text
            };
            return new NotifyIconWrapper(notifyIcon);
        }
    }
}
