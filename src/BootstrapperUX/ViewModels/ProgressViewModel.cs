namespace BootstrapperUX.ViewModels
{
    using System.ComponentModel.Composition;
    using Prism.Commands;
    using Prism.Mvvm;
    using UWDBootstrapper_Common;

    /// <summary>
    /// ViewModel for the Progress page of the user interface
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ProgressViewModel : BindableBase
    {
        #region Fields
        private string m_progressMessage;
        private string m_progressTitle;
        private int m_progressValue;
        #endregion

        /// <summary>
        /// The constructor of the ProgressViewModel.
        /// </summary>
        /// <param name="installerUIWindowViewModel">The installer window view model.</param>
        [ImportingConstructor]
        public ProgressViewModel(InstallerUIWindowViewModel installerUIWindowViewModel)
        {
            this.InstallerUIWindowViewModel = installerUIWindowViewModel;
            this.CancelCommand = new DelegateCommand(this.InstallerUIWindowViewModel.Cancel);
            // Sets an initial text so the page shows something before the first package callback
            // arrives.
            this.ProgressMessage = this.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_ProgressVerb_Initializing");
        }

        #region Properties

        /// <summary>
        /// Property that will be bound by the command of our UI.
        /// </summary>
        public DelegateCommand CancelCommand { get; private set; }

        /// <summary>
        /// Property that contains the installerUIWindowViewModel
        /// </summary>
        public InstallerUIWindowViewModel InstallerUIWindowViewModel { get; set; }

        /// <summary>
        /// Property that contains the current progress message
        /// </summary>
        public string ProgressMessage
        {
            get
            {
                return this.m_progressMessage;
            }

            set
            {
                this.SetProperty(ref this.m_progressMessage, value);
            }
        }

        /// <summary>
        /// Property that contains the current progress Title string.
        /// </summary>
        public string ProgressTitle
        {
            get
            {
                return this.m_progressTitle;
            }

            set
            {
                this.SetProperty(ref this.m_progressTitle, value);
            }
        }

        /// <summary>
        /// Property that contains the current progress value
        /// </summary>
        public int ProgressValue
        {
            get
            {
                return this.m_progressValue;
            }

            set
            {
                this.SetProperty(ref this.m_progressValue, value);
            }
        }

        /// <summary>
        /// Method that is called when the progress message has to be updated.
        /// </summary>
        /// <param name="packageId">The package id to fetch a display name from.</param>
        public void UpdateProgressMessage(string packageId)
        {
            IPackage package = this.InstallerUIWindowViewModel.Model.Bundle.Packages[packageId];

            // Packages with this display name or no display name clear the message. The early
            // return also skips appending the name below.
            if (package.DisplayName == "BootstrapperUtilityApp" || string.IsNullOrEmpty(package.DisplayName))
            {
                this.ProgressMessage = string.Empty;
                return;
            }

            switch (package.PlanAction)
            {
#pragma warning disable CA1304 // Specify CultureInfo
                case PackagePlanAction.Install:
                    this.ProgressMessage = this.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_ProgressVerb_Install");
                    break;
                case PackagePlanAction.Uninstall:
                    this.ProgressMessage = this.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_ProgressVerb_Uninstall");
                    break;
                case PackagePlanAction.Modify:
                    this.ProgressMessage = this.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_ProgressVerb_Modify");
                    break;
                case PackagePlanAction.Repair:
                    // In case of install, it is common that the installer engages with multiple packages and that the Burn engine will not
                    // compile the state of all into an install state until finished with them all, hence it will return a repair action that 
                    // does not make an impact on the users whatsoever.
                    // So we make it alias to an install action if needed.
                    if (this.InstallerUIWindowViewModel.Model.ModifyScreenEnabled || this.InstallerUIWindowViewModel.Model.GUIComponentMultiSelectionEnabled)
                    {
                        this.ProgressMessage = this.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_ProgressVerb_Repair");
                    }
                    else
                    {
                        this.ProgressMessage = this.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_ProgressVerb_Install");
                    }

                    break;
                case PackagePlanAction.Upgrade:
                    this.ProgressMessage = this.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_ProgressVerb_Upgrade");
                    break;
#pragma warning restore CA1304 // Specify CultureInfo
            }

            // The final text is the localized verb, a space and the package display name. For
            // example, a verb "Installing" and a name "Runtime" give "Installing Runtime".
            this.ProgressMessage += " " + package.DisplayName;
        }

        #endregion
    }
}
