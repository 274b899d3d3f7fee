/*
 * Drives the installer's final page. It decides which result and error text the view shows, based
 * on the install result message and the launch action. When the user finishes, it may ask whether
 * to reboot, then closes the installer UI. Every decision reads state from
 * InstallerUIWindowViewModel.Model, so that property must be set before InstallResultMessage is
 * assigned or Finish runs; the importing constructor sets it. The view binds to the visibility
 * properties, which raise change notifications through SetProperty.
 */
using System.ComponentModel.Composition;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Prism.Commands;
using Prism.Mvvm;
using UWDBootstrapper_Common;

namespace BootstrapperUX.ViewModels
{
    /// <summary>
    /// ViewModel for the FinalizeView view.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FinalizeViewModel : BindableBase
    {
        /// <summary>
        /// Backing fields for the bound properties; each one is written through SetProperty so the
        /// view is notified when it changes.
        /// </summary>
        private Visibility m_errorMessageVisibility;
        private string m_installResult;
        private string m_installResultMessage;
        private Visibility m_moreInfoParagraphVisibility;
        private Visibility m_resultMessageVisibility;

        /// <summary>
        /// Instantiate a new FinalizeViewModel.
        /// </summary>
        /// <param name="installerUIWindowViewModel">
        /// The view model of the installer window.
        /// </param>
        [ImportingConstructor]
        public FinalizeViewModel(InstallerUIWindowViewModel installerUIWindowViewModel)
        {
            // MEF passes in the window view model here, and the NonShared policy gives every
            // import a new FinalizeViewModel.
            InstallerUIWindowViewModel = installerUIWindowViewModel;
            // Both messages start hidden and the more-info paragraph starts collapsed, taking no
            // layout space, so nothing shows until InstallResultMessage is set.
            m_resultMessageVisibility = Visibility.Hidden;
            m_errorMessageVisibility = Visibility.Hidden;
            m_moreInfoParagraphVisibility = Visibility.Collapsed;
            FinishCommand = new DelegateCommand(Finish);
        }

        public Visibility ErrorMessageVisibility
        {
            get => m_errorMessageVisibility;
            set => SetProperty(ref m_errorMessageVisibility, value);
        }

        /// <summary>
        /// Gets the FinishCommand which is invoked when the user presses the finish button.
        /// </summary>
        public DelegateCommand FinishCommand { get; private set; }

        public InstallerUIWindowViewModel InstallerUIWindowViewModel { get; set; }

        public string InstallResult
        {
            get => m_installResult;
            set => SetProperty(ref m_installResult, value);
        }
       
        public string InstallResultMessage
        {
            get => m_installResultMessage;
            set
            {
                SetProperty(ref m_installResultMessage, value);
                // The visibility checks run after every assignment, even when SetProperty saw no
                // change. Null and empty both hide both messages.
                if (string.IsNullOrEmpty(InstallResultMessage))
                {
                    ErrorMessageVisibility = Visibility.Hidden;
                    ResultMessageVisibility = Visibility.Hidden;
                }
                else
                {
                    // The Help action shows only the result text and keeps the error hidden. Any
                    // other action with a non-empty message shows both; for example, Install with
                    // message "x" makes both Visible.
                    if (InstallerUIWindowViewModel.Model.InstallAction == LaunchAction.Help)
                    {
                        ErrorMessageVisibility = Visibility.Hidden;
                        ResultMessageVisibility = Visibility.Visible;
                    }
                    else
                    {
                        ErrorMessageVisibility = Visibility.Visible;
                        ResultMessageVisibility = Visibility.Visible;
                    }
                }
            }
        }

        public Visibility MoreInfoParagraphVisibility
        {
            get => m_moreInfoParagraphVisibility;
            set => SetProperty(ref m_moreInfoParagraphVisibility, value);
        }

        public Visibility ResultMessageVisibility
        {
            get => m_resultMessageVisibility;
            set => SetProperty(ref m_resultMessageVisibility, value);
        }

        public void Finish()
        {
            // When the ReturnCode is 3010 ("A reboot is required for the install to complete."),
            // ask the user whether to reboot now.
            if (InstallerUIWindowViewModel.Model.ReturnCode == ReturnCode.REBOOT_NEEDED)
            {
                var notificationPopup = InstallerUIWindowViewModel.Model.NotificationPopupProvider.GetNotificationPopup(InstallerUIWindowViewModel.Model, InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_ConfirmReboot"), NotificationImages.Question, NotificationButtons.YesNo);
                notificationPopup.ShowDialog();
                // Only an explicit Yes accepts the reboot; any other NotificationResult records
                // false.
                if (notificationPopup.NotificationResult == NotificationResults.Yes)
                {
                    InstallerUIWindowViewModel.Model.RebootAccepted = true;
                }
                else
                {
                    InstallerUIWindowViewModel.Model.RebootAccepted = false;
                }
                notificationPopup.Close();
            }

            // The UI closes in every case, whether or not the reboot prompt was shown.
            // RebootAccepted is already set by the time CloseUI runs.
            InstallerUIWindowViewModel.Model.InteractionService.CloseUI();
        }
    }
}
