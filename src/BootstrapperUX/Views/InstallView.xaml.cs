/*
 * Shows the license agreement page. The constructor sets localized captions and loads the EULA
 * file as RTF into a rich text box. It then gives the install button either a plain caption or,
 * when the process is not elevated, a shield icon beside the caption. Both helpers read the view
 * model back from DataContext, so they rely on the constructor having set it first.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using BootstrapperUX.ViewModels;

namespace BootstrapperUX.Views
{
    [System.ComponentModel.Composition.Export("InstallView", typeof(UserControl))]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public partial class InstallView : UserControl
    {
        [System.ComponentModel.Composition.ImportingConstructor]
        public InstallView(InstallViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();

            // FlowDirection is inherited in WPF, so this keeps the license text left-to-right even
            // when the window grid is switched to right-to-left.
            LicenseAgreementTextBox.FlowDirection = FlowDirection.LeftToRight;
            CancelButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_Cancel");
            BackButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_Back");
            AgreeCheckBox.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_EulaLink");

            SetRtf(LicenseAgreementTextBox, viewModel.InstallerUIWindowViewModel.Model.BundlePaths.EulaPath);

            if (viewModel.InstallerUIWindowViewModel.Model.IsElevated)
            {
                InstallButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_Install");
            }
            else
            {
                SetUACIcon(InstallButton);
            }
        }

        /// <summary>
        /// Replaces the whole content of rtb with the RTF document at documentPath. An empty file
        /// leaves the box unchanged, and a null read throws, which includes the case where
        /// DataContext is not an InstallViewModel.
        /// </summary>
        private void SetRtf(RichTextBox rtb, string documentPath)
        {
            var viewmodel = (this.DataContext as InstallViewModel);
            string rtfText = viewmodel?.InstallerUIWindowViewModel.Model.FileSystem.FileReadAllText(documentPath);
            if (rtfText == null)
            {
                throw new ArgumentNullException(nameof (rtfText));
            }

            // The text is turned back into bytes with the default system encoding because the RTF
            // loader reads from a stream, not a string.
            var stringBuffer = Encoding.Default.GetBytes(rtfText);
            if (stringBuffer.Length == 0)
                return;

            using (var stream = new MemoryStream(stringBuffer))
            {
                stream.Position = 0;
                // Selecting everything first makes Load replace the existing content instead of
                // inserting at the caret.
                rtb.SelectAll();
                if (rtb.Selection.CanLoad(System.Windows.DataFormats.Rtf))
                {
                    rtb.Selection.Load(stream, System.Windows.DataFormats.Rtf);
                }
            }
        }

        /// <summary>
        /// Builds a horizontal panel holding a 15 by 15 shield icon and the localized Install
        /// label, with a 4 unit gap between them, and makes it the button's content.
        /// </summary>
        private void SetUACIcon(Button button)
        {
            StackPanel sp_content;
            Label lb_content;
            Image imageUAC;

            sp_content = new StackPanel();
            sp_content.Orientation = Orientation.Horizontal;
            sp_content.Height = 20;

            var src = (this.DataContext as InstallViewModel)?.InstallerUIWindowViewModel.WpfWrapper.CreateUACIcon();
            imageUAC = new Image();
            imageUAC.Source = src;
            imageUAC.Width = 15;
            imageUAC.Height = 15;
            imageUAC.Margin = new Thickness(0, 0, 4, 0);
            lb_content = new Label();
            lb_content.Content = (this.DataContext as InstallViewModel)?.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_Install");
            lb_content.Height = 26;
            sp_content.Children.Add(imageUAC);
            sp_content.Children.Add(lb_content);

            button.Content = sp_content;
        }
    }
}
