/*
 * Hosts the installer's main window. It wires up the view model, applies right-to-left layout, and
 * creates a tray notification icon. It then picks the first page: ModifyView when the product is
 * installed and the modify screen is enabled, otherwise WelcomeView. While ProgressView is the
 * current view, the close command on the system menu is greyed out, and it is re-enabled for every
 * other view. Closing the window destroys the menu handle and disposes the tray icon, and the
 * closed handler then shuts down the UWDBootstrapper dispatcher.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Media;
using BootstrapperUX.ViewModels;
using CommonUtils.OsSystem.Wpf;

namespace BootstrapperUX.Views
{
    [System.ComponentModel.Composition.Export("InstallerUIWindow", typeof(System.Windows.Window))]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public partial class InstallerUIWindow : System.Windows.Window
    {
        private const uint SC_CLOSE = 0xF060; // code for close button
        private const uint MF_BYCOMMAND = 0;
        private const int MAX_ICON_TEXT_LENGTH = 63;
        private const uint MF_GRAYED = 1U;
        private const uint MF_ENABLED = 0U;
        /// <summary>
        /// Zero when no system menu was obtained; each menu call checks for that first.
        /// </summary>
        private IntPtr m_menuHandle;
        private INotifyIconWrapper m_notifyIconWrapper;
        private IntPtr m_windowHandle;

        [ImportingConstructor]
        public InstallerUIWindow(InstallerUIWindowViewModel viewModel, IWpfWrapper wpfWrapper)
        {
            DataContext = viewModel;
            IsOpen = false;

            InitializeComponent();
            // EnsureHandle creates the native window before it is shown, so the system menu handle
            // can be fetched in the constructor.
            m_windowHandle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            m_menuHandle = Win32Wpf.GetSystemMenu(m_windowHandle, false);

            if (viewModel.FlowDirection == System.Windows.Forms.FlowDirection.RightToLeft)
            {
                InstallerWindowGrid.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            }

            Title = viewModel.Model.GetLocalizedString("IDS_BootStrapper_Title");

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            // The tray text is the title cut to at most 63 characters: an 80 character title keeps
            // its first 63, and a shorter one is used whole.
            m_notifyIconWrapper = wpfWrapper.CreateNotifyIconWrapper(true, System.Drawing.Icon.ExtractAssociatedIcon(assembly.Location), Title.Substring(0, Math.Min(Title.Length, MAX_ICON_TEXT_LENGTH)));

            // Subscribed before the first SwitchCurrentView call, so any change notification
            // raised by that switch already updates the close button.
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            if (viewModel.Model.IsInstalled && viewModel.Model.ModifyScreenEnabled)
            {
                viewModel.SwitchCurrentView(viewModel.ModifyView);
            }
            else
            {
                viewModel.SwitchCurrentView(viewModel.WelcomeView);
            }
        }

        /// <summary>
        /// False until the content has first rendered, and false again once the window has closed.
        /// </summary>
        public bool IsOpen { get; set; }

        protected void DisableCloseButton()
        {
            if (m_menuHandle != IntPtr.Zero)
            {
                Win32Wpf.EnableMenuItem(m_menuHandle, SC_CLOSE, MF_GRAYED);
            }
        }

        protected void EnableCloseButton()
        {
            if (m_menuHandle != IntPtr.Zero)
            {
                Win32Wpf.EnableMenuItem(m_menuHandle, SC_CLOSE, MF_ENABLED);
            }
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            IsOpen = true;
        }

        /// <summary>
        /// Runs on every property change, not only CurrentView, and re-derives the close button
        /// state from the current view each time.
        /// </summary>
        protected void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var viewModel = DataContext as InstallerUIWindowViewModel;
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            if (viewModel.CurrentView is ProgressView)
            {
                DisableCloseButton();
            }
            else
            {
                EnableCloseButton();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            IsOpen = false;
            // Shutting down this dispatcher ends its message processing once the window is gone.
            UWDBootstrapper.Dispatcher.InvokeShutdown();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_menuHandle != IntPtr.Zero)
            {
                // The menu handle is destroyed while closing, so the enable and disable helpers,
                // which only check for a zero handle, are not meant to be called after this point.
                Win32Wpf.DestroyMenu(m_menuHandle);
            }

            m_notifyIconWrapper.Visible = false;
            m_notifyIconWrapper.Dispose();
        }
    }
}
