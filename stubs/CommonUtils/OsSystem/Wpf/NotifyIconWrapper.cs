// Stand-in for the CommonUtils library's OsSystem.Wpf part: wrapper over the Windows Forms tray icon.
using System;
using System.Windows.Forms;

namespace CommonUtils.OsSystem.Wpf
{
    public interface INotifyIconWrapper : IDisposable
    {
        bool Visible { get; set; }
    }

    public class NotifyIconWrapper : INotifyIconWrapper
    {
        private readonly NotifyIcon m_notifyIcon;

        public NotifyIconWrapper(NotifyIcon notifyIcon)
        {
            m_notifyIcon = notifyIcon;
        }

        public bool Visible
        {
            get { return m_notifyIcon.Visible; }
            set { m_notifyIcon.Visible = value; }
        }

        public void Dispose()
        {
            m_notifyIcon.Dispose();
        }
    }
}
