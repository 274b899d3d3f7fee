/*
 * A modal message window behind INotificationPopup. It shows a system icon, a message given as
 * plain text or as formatted inlines, and one to three localized buttons chosen by a
 * NotificationButtons value. Both public constructors chain to a private one that loads the XAML,
 * stores the model, mirrors right-to-left layout and sets the title. ShowButtons records which
 * result each button stands for. A click copies that result into NotificationResult and closes the
 * window, so callers read NotificationResult once ShowDialog returns rather than relying on its
 * return value.
 */
using UWDBootstrapper_Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BootstrapperUX.Views
{
    public partial class NotificationPopupView : Window, INotificationPopup
    {
        /// <summary>
        /// Result reported by each button, filled in by ShowButtons. A button that ShowButtons
        /// hides cannot be clicked, so its field is not read.
        /// </summary>
        private NotificationResults m_button1Result;
        private NotificationResults m_button2Result;
        private NotificationResults m_button3Result;
        /// <summary>
        /// Supplies localized strings and the flow direction; set once in the private constructor.
        /// </summary>
        private IUWDInstallBundle m_model;

        public NotificationPopupView(IUWDInstallBundle model, string message, NotificationImages notificationImage, NotificationButtons notificationButtons) : this(model)
        {
            // These checks run after the chained constructor has called InitializeComponent, which
            // creates the named elements from the XAML.
            if (NotificationImage == null)
            {
                throw new ArgumentNullException("NotificationImage");
            }

            if (MessageTextBlock == null)
            {
                throw new ArgumentNullException("MessageTextBlock");
            }

            // The system icon's handle is converted into a WPF bitmap at its native size;
            // Int32Rect.Empty takes the whole icon.
            NotificationImage.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(GetIconHandle(notificationImage), Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            MessageTextBlock.Text = message;
            ShowButtons(notificationButtons);
        }

        public NotificationPopupView(IUWDInstallBundle model, List<Inline> message, NotificationImages notificationImage, NotificationButtons notificationButtons) : this(model)
        {
            if (NotificationImage == null)
            {
                throw new ArgumentNullException("NotificationImage");
            }

            if (MessageTextBlock == null)
            {
                throw new ArgumentNullException("MessageTextBlock");
            }

            NotificationImage.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(GetIconHandle(notificationImage), Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // The text is cleared first so the supplied inlines alone make up the message.
            MessageTextBlock.Text = string.Empty;
            MessageTextBlock.Inlines.AddRange(message);
            ShowButtons(notificationButtons);
        }

        private NotificationPopupView(IUWDInstallBundle model)
        {
            InitializeComponent();
            m_model = model;

            // Only the grid is mirrored for right-to-left languages; left-to-right is WPF's
            // default and needs no change.
            if (m_model.GetLocalizationFlowDirection() == System.Windows.Forms.FlowDirection.RightToLeft)
            {
                NotificationGrid.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            }

            Title = m_model.GetLocalizedString("IDS_BootStrapper_Title");
        }

        /// <summary>
        /// Keeps its enum default until a button is clicked; closing the window any other way
        /// leaves it unchanged.
        /// </summary>
        public NotificationResults NotificationResult { get; private set; }

        /// <summary>
        /// Each click handler reports the result assigned to its button and closes the window,
        /// which ends a pending ShowDialog.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            NotificationResult = m_button1Result;
            this.Close();
        }

        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            NotificationResult = m_button2Result;
            this.Close();
        }

        private void Button3_Click(object sender, RoutedEventArgs e)
        {
            NotificationResult = m_button3Result;
            this.Close();
        }

        #region Private Helper methods

        /// <summary>
        /// Maps the requested image to a System.Drawing system icon handle. Any value outside the
        /// listed cases gives IntPtr.Zero.
        /// </summary>
        private IntPtr GetIconHandle(NotificationImages notificationImage)
        {
            switch (notificationImage)
            {
                case NotificationImages.Information:
                    return System.Drawing.SystemIcons.Information.Handle;

                case NotificationImages.Error:
                    return System.Drawing.SystemIcons.Error.Handle;

                case NotificationImages.Warning:
                    return System.Drawing.SystemIcons.Warning.Handle;

                case NotificationImages.Question:
                    return System.Drawing.SystemIcons.Question.Handle;

                case NotificationImages.Asterisk:
                    return System.Drawing.SystemIcons.Asterisk.Handle;

                case NotificationImages.Exclamation:
                    return System.Drawing.SystemIcons.Exclamation.Handle;

                case NotificationImages.Hand:
                    return System.Drawing.SystemIcons.Hand.Handle;

                default:
                    return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Buttons fill from Button1 upward, with the cancelling or negative choice on Button1 and
        /// the affirmative one on the highest used button. For example, YesNo gives Button1 = No
        /// and Button2 = Yes, and hides Button3. Unused buttons are Hidden rather than Collapsed,
        /// so they still take up their layout space.
        /// </summary>
        private void ShowButtons(NotificationButtons notificationButtons)
        {
            if (Button1 == null)
            {
                throw new ArgumentNullException("Button1");
            }

            if (Button2 == null)
            {
                throw new ArgumentNullException("Button2");
            }

            if (Button3 == null)
            {
                throw new ArgumentNullException("Button3");
            }

            switch (notificationButtons)
            {
                case NotificationButtons.OKCancel:
                    Button1.Content = m_model.GetLocalizedString("IDS_BootStrapper_Cancel");
                    m_button1Result = NotificationResults.Cancel;
                    Button2.Content = m_model.GetLocalizedString("IDS_BootStrapper_OK");
                    m_button2Result = NotificationResults.OK;
                    Button3.Visibility = Visibility.Hidden;
                    break;

                case NotificationButtons.YesNoCancel:
                    Button1.Content = m_model.GetLocalizedString("IDS_BootStrapper_Cancel");
                    m_button1Result = NotificationResults.Cancel;
                    Button2.Content = m_model.GetLocalizedString("IDS_BootStrapper_No");
                    m_button2Result = NotificationResults.No;
                    Button3.Content = m_model.GetLocalizedString("IDS_BootStrapper_Yes");
                    m_button3Result = NotificationResults.Yes;
                    break;

                case NotificationButtons.YesNo:
                    Button1.Content = m_model.GetLocalizedString("IDS_BootStrapper_No");
                    m_button1Result = NotificationResults.No;
                    Button2.Content = m_model.GetLocalizedString("IDS_BootStrapper_Yes");
                    m_button2Result = NotificationResults.Yes;
                    Button3.Visibility = Visibility.Hidden;
                    break;

                // Any value not listed above falls back to a single OK button on Button1.
                default:
                    Button1.Content = m_model.GetLocalizedString("IDS_BootStrapper_OK");
                    m_button1Result = NotificationResults.OK;
                    Button2.Visibility = Visibility.Hidden;
                    Button3.Visibility = Visibility.Hidden;
                    break;
            }
        }

        #endregion Private Helper methods

        #region INotificationPopup implementation

        /// <summary>
        /// Explicit interface members forward to Window.Close and Window.ShowDialog, so callers
        /// holding an INotificationPopup can drive the window. ShowDialog blocks until the window
        /// closes.
        /// </summary>
        void INotificationPopup.Close()
        {
            Close();
        }

        bool? INotificationPopup.ShowDialog()
        {
            return ShowDialog();
        }

        #endregion INotificationPopup implementation
    }
}
