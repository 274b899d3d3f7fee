namespace BootstrapperUX.ViewModels
{
    using System.ComponentModel.Composition;
    using Prism.Commands;
    using Prism.Mvvm;

    /// <summary>
    /// ViewModel for the install page of the userinterface
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class InstallViewModel : BindableBase
    {
        #region Fields
        private bool m_isAgreeChecked;
        #endregion

        /// <summary>
        /// The constructor of the InstallViewModel.
        /// </summary>
        /// <param name="installerUIWindowViewModel">The installer window view model.</param>
        [ImportingConstructor]
        public InstallViewModel(InstallerUIWindowViewModel installerUIWindowViewModel)
        {
            this.InstallerUIWindowViewModel = installerUIWindowViewModel;
            this.InstallCommand = new DelegateCommand(this.InstallerUIWindowViewModel.Install, this.CanInstall);
            this.CancelCommand = new DelegateCommand(this.InstallerUIWindowViewModel.Cancel);
            this.BackCommand = new DelegateCommand(() => { this.InstallerUIWindowViewModel.SwitchToPreviousView(); });
        }

        #region Properties

        /// <summary>
        /// Property that will be bound by the command of our UI.
        /// </summary>
        public DelegateCommand BackCommand { get; private set; }

        /// <summary>
        /// Property that will be bound by the command of our UI.
        /// </summary>
        public DelegateCommand CancelCommand { get; private set; }

        /// <summary>
        /// Property that will be bound by the command of our UI.
        /// </summary>
        public DelegateCommand InstallCommand { get; private set; }

        /// <summary>
        /// Property that contains the installerUIWindowViewModel
        /// </summary>
        public InstallerUIWindowViewModel InstallerUIWindowViewModel { get; set; }

        /// <summary>
        /// Property that is used to indicate if the agree check box is checked or not. 
        /// </summary>
        public bool IsAgreeChecked
        {
            get
            {
                return this.m_isAgreeChecked;
            }

            set
            {
                this.SetProperty(ref this.m_isAgreeChecked, value);
                // DelegateCommand does not re-query CanInstall by itself, so without this call the
                // Install button would stay disabled after the box is ticked.
                this.InstallCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Installing is allowed only while the agreement box is checked.
        /// </summary>
        private bool CanInstall()
        {
            return this.IsAgreeChecked;
        }
        #endregion
    }
}
