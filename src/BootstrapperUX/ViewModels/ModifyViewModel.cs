namespace BootstrapperUX.ViewModels
{
    using System.ComponentModel.Composition;
    using System.Windows;
    using Prism.Commands;
    using Prism.Mvvm;

    /// <summary>
    /// ViewModel for the Modify page of the user interface
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ModifyViewModel : BindableBase
    {
        #region Fields
        private Visibility m_modifyButtonVisibility;
        private Visibility m_repairButtonVisibility;
        private Visibility m_uninstallButtonVisibility;
        #endregion

        /// <summary>
        /// The constructor of the ModifyViewModel.
        /// </summary>
        /// <param name="installerUIWindowViewModel">The installer window view model.</param>
        [ImportingConstructor]
        public ModifyViewModel(InstallerUIWindowViewModel installerUIWindowViewModel)
        {
            this.InstallerUIWindowViewModel = installerUIWindowViewModel;
            // Repair, Uninstall and Cancel go straight to the window view model. Modify only
            // navigates to the component selection page.
            this.RepairCommand = new DelegateCommand(this.InstallerUIWindowViewModel.Repair);
            this.UninstallCommand = new DelegateCommand(this.InstallerUIWindowViewModel.Uninstall);
            this.CancelCommand = new DelegateCommand(this.InstallerUIWindowViewModel.Cancel);
            this.ModifyCommand = new DelegateCommand(this.Modify);

            // Repair is always offered. Uninstall and Modify depend on Model flags that are read
            // once here, so later flag changes do not update the buttons.
            this.RepairButtonVisibility = Visibility.Visible;

            if (installerUIWindowViewModel.Model.GUIUninstallEnabled)
            {
                this.UninstallButtonVisibility = Visibility.Visible;
            }
            else
            {
                // Collapsed, unlike Hidden, takes no layout space, so the remaining buttons close
                // up.
                this.UninstallButtonVisibility = Visibility.Collapsed;
            }

            // The Modify button is shown only when multiple component selection is enabled, since
            // it leads to the page where components are picked.
            if (installerUIWindowViewModel.Model.GUIComponentMultiSelectionEnabled)
            {
                this.ModifyButtonVisibility = Visibility.Visible;
            }
            else
            {
                this.ModifyButtonVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Property that will be bound by the command of our UI.
        /// </summary>
        public DelegateCommand CancelCommand { get; private set; }

        /// <summary>
        /// Property that contains the installerUIWindowViewModel
        /// </summary>
        public InstallerUIWindowViewModel InstallerUIWindowViewModel { get; set; }

        /// <summary>
        /// Property to bind the visibility of the ModifyButton.
        /// </summary>
        public Visibility ModifyButtonVisibility
        {
            get
            {
                return this.m_modifyButtonVisibility;
            }

            set
            {
                this.SetProperty(ref this.m_modifyButtonVisibility, value);
            }
        }

        /// <summary>
        /// Property that will be bound by the commmand of our UI.
        /// </summary>
        public DelegateCommand ModifyCommand { get; private set; }

        /// <summary>
        /// Property to bind the visibility of the RepairButton.
        /// </summary>
        public Visibility RepairButtonVisibility
        {
            get
            {
                return this.m_repairButtonVisibility;
            }

            set
            {
                this.SetProperty(ref this.m_repairButtonVisibility, value);
            }
        }

        /// <summary>
        /// Property that will be bound by the command of our UI.
        /// </summary>
        public DelegateCommand RepairCommand { get; private set; }

        /// <summary>
        /// Property to bind the visibility of the UninstallButton.
        /// </summary>
        public Visibility UninstallButtonVisibility
        {
            get
            {
                return this.m_uninstallButtonVisibility;
            }

            set
            {
                this.SetProperty(ref this.m_uninstallButtonVisibility, value);
            }
        }

        /// <summary>
        /// Property that will be bound by the command of our UI.
        /// </summary>
        public DelegateCommand UninstallCommand { get; private set; }

        #region Private methods
        /// <summary>
        /// Switches pages without running an operation. The actual change is started by
        /// ModifyComponentsViewModel's ModifyCommand.
        /// </summary>
        private void Modify()
        {
            this.InstallerUIWindowViewModel.SwitchCurrentView(this.InstallerUIWindowViewModel.ModifyComponentsView);
        }

        #endregion
    }
}
