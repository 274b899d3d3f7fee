/*
 * Fills the maintenance page's buttons and texts with localized strings. Cancel, the title, the
 * description and Modify always get plain text. Repair and Uninstall get a shield icon beside
 * their label when the process is not elevated, and plain text otherwise.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using BootstrapperUX.ViewModels;

namespace BootstrapperUX.Views
{
    [Export("ModifyView", typeof(UserControl)), PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class ModifyView : UserControl
    {
        [ImportingConstructor]
        public ModifyView(ModifyViewModel viewModel)
        {
            // DataContext is set before InitializeComponent so XAML bindings resolve against the
            // view model. It is also set before SetUACIcon, which reads the view model back from
            // DataContext.
            DataContext = viewModel;
            InitializeComponent();

            CancelButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_Cancel");
            ModifyTitleLabel.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_Modify_Title");
            ModifyMessageTextBlock.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_Modify_CustomizeDesc");

            if (!viewModel.InstallerUIWindowViewModel.Model.IsElevated)
            {
                SetUACIcon(RepairButton, "IDS_Modify_Repair");
                SetUACIcon(UninstallButton, "IDS_Modify_Uninstall");
            }
            else
            {
                RepairButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_Modify_Repair");
                UninstallButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_Modify_Uninstall");
            }

            ModifyButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_Modify_Modify");
        }

		/// <summary>
		/// Replaces the button's content with a horizontal panel: a 15x15 icon whose 4-unit right
		/// margin separates it from a 20-high label. localizedString is a resource key, not display
		/// text.
		/// </summary>
		private void SetUACIcon(Button button, string localizedString)
		{
			StackPanel contentPanel = new StackPanel();
			contentPanel.Orientation = Orientation.Horizontal;

			// If DataContext is not a ModifyViewModel, the null-conditional yields null, so the
			// image and label are left empty instead of throwing.
			BitmapSource uacIcon = (DataContext as ModifyViewModel)?.InstallerUIWindowViewModel.WpfWrapper.CreateUACIcon();
			Image image = new Image();
			image.Source = uacIcon;
			image.Width = 15;
			image.Height = 15;
			image.Margin = new Thickness(0, 0, 4, 0);

			Label label = new Label();
			label.Content = (DataContext as ModifyViewModel)?.InstallerUIWindowViewModel.Model.GetLocalizedString(localizedString);
			label.Height = 20;

			contentPanel.Children.Add(image);
			contentPanel.Children.Add(label);

			button.Content = contentPanel;
		}
	}
}
