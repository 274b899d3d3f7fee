/*
 * Progress page whose code-behind only sets its view model as DataContext, loads the XAML and
 * gives the Cancel button its localized text; the rest comes from XAML bindings.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BootstrapperUX.ViewModels;
using ModernWpf.Controls;


namespace BootstrapperUX.Views
{
    [Export("ProgressView", typeof(UserControl)), PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class ProgressView : UserControl
    {
        [ImportingConstructor]
        public ProgressView(ProgressViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
            CancelButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_Cancel");
        }
    }
}
