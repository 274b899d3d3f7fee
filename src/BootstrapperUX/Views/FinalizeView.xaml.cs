/*
 * Shows the installer's final page. The constructor fills in localized captions and points a
 * hyperlink at the bundle log file. ShowFinalSummary later replaces the generic error text with
 * one colored line per selectable feature, saying what happened to that feature's package. The
 * wording of each line comes from the package's planned action and its result, both read from the
 * shared installer model reached through the view model in DataContext. Clicking the log link
 * opens Explorer with the log file selected. ShowFinalSummary and the link handler both get the
 * view model back from DataContext, so they depend on the constructor having set it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BootstrapperUX.ViewModels;
using CommonUtils.OsDebugLog;
using UWDBootstrapper_Common;

namespace BootstrapperUX.Views
{
    [System.ComponentModel.Composition.Export("FinalizeView", typeof(UserControl))]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public partial class FinalizeView : UserControl
    {
        /// <summary>
        /// Created through MEF composition, which supplies the view model; the NonShared policy
        /// gives each import its own view instance.
        /// </summary>
        [System.ComponentModel.Composition.ImportingConstructor]
        public FinalizeView(FinalizeViewModel viewModel)
        {
            // DataContext is set before InitializeComponent so XAML bindings resolve against the
            // view model from the start, and the other methods recover the view model by casting
            // DataContext back.
            DataContext = viewModel;
            InitializeComponent();

            FinishButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_Finish");
            // This is only a placeholder context message; ShowFinalSummary overwrites the same
            // text block when the summary is shown.
            InstallResultMessageTextBlock.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_FinalizeErrorContext");

            MoreInformation.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_More_Information");
            LogFolderLocale.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_LogFolder");

            // The link target is the log file itself, converted to a URI, and the click handler
            // turns it back into a path; the tooltip shows only the containing folder.
            LogFolderLink.NavigateUri = viewModel.InstallerUIWindowViewModel.Model.FileSystem.GetUri(viewModel.InstallerUIWindowViewModel.Model.BundlePaths.BundleLogFile);
            LogFolderLink.ToolTip = viewModel.InstallerUIWindowViewModel.Model.BundlePaths.BundleLogFolder;
        }

        /// <summary>
        /// Rebuilds the result paragraph from the current package states and makes both message
        /// areas visible, so call it after the bundle packages carry their final plan actions and
        /// results.
        /// </summary>
        public void ShowFinalSummary()
        {
            var viewModel = (FinalizeViewModel)DataContext;
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            InstallResultMessageTextBlock.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_FollowingComponents");

            // Runs are collected first and swapped into the paragraph in one step, so calling this
            // again replaces the old summary instead of appending to it.
            List<Inline> inlineList = new List<Inline>();
            foreach (var pair in viewModel.InstallerUIWindowViewModel.Model.BundleDefinition.SelectableFeatures)
            {
                ISelectableFeature selectableFeature = pair.Value;

                inlineList.Add(new Run(selectableFeature.LocalizedName + ": "));

                Run resultMessage = new Run();
                // The feature's Id is the key into the bundle's package states, so each selectable
                // feature is expected to have a package with the same Id.
                var packageState = viewModel.InstallerUIWindowViewModel.Model.Bundle.Packages[selectableFeature.Id];
                // Each handled action follows one pattern: Success gives the plain message in
                // green, SuccessRebootRequired gives the reboot variant in orange, and any other
                // result gives the failure message in red. For example, a feature planned for
                // Repair whose package ended with SuccessRebootRequired shows its name, a colon,
                // then the IDS_FinalSummary_Repaired_Reboot_Required text in orange.
                switch (packageState.PlanAction)
                {
                    case PackagePlanAction.Install:
                        if (packageState.Result == PackageInstallResult.Success)
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Installed");
                            resultMessage.Foreground = Brushes.Green;
                        }
                        else if (packageState.Result == PackageInstallResult.SuccessRebootRequired)
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Installed_Reboot_Required");
                            resultMessage.Foreground = Brushes.Orange;
                        }
                        else
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Install_Failed");
                            resultMessage.Foreground = Brushes.Red;
                        }
                        break;
                    case PackagePlanAction.Uninstall:
                        if (packageState.Result == PackageInstallResult.Success)
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Uninstalled");
                            resultMessage.Foreground = Brushes.Green;
                        }
                        else if (packageState.Result == PackageInstallResult.SuccessRebootRequired)
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Uninstalled_Reboot_Required");
                            resultMessage.Foreground = Brushes.Orange;
                        }
                        else
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Uninstall_Failed");
                            resultMessage.Foreground = Brushes.Red;
                        }
                        break;
                    case PackagePlanAction.Repair:
                        if (packageState.Result == PackageInstallResult.Success)
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Repaired");
                            resultMessage.Foreground = Brushes.Green;
                        }
                        else if (packageState.Result == PackageInstallResult.SuccessRebootRequired)
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Repaired_Reboot_Required");
                            resultMessage.Foreground = Brushes.Orange;
                        }
                        else
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Repair_Failed");
                            resultMessage.Foreground = Brushes.Red;
                        }
                        break;
                    case PackagePlanAction.Modify:
                        if (packageState.Result == PackageInstallResult.Success)
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Modified");
                            resultMessage.Foreground = Brushes.Green;
                        }
                        else if (packageState.Result == PackageInstallResult.SuccessRebootRequired)
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Modified_Reboot_Required");
                            resultMessage.Foreground = Brushes.Orange;
                        }
                        else
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Modify_Failed");
                            resultMessage.Foreground = Brushes.Red;
                        }
                        break;
                    case PackagePlanAction.Upgrade:
                        if (packageState.Result == PackageInstallResult.Success)
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Upgraded");
                            resultMessage.Foreground = Brushes.Green;
                        }
                        else if (packageState.Result == PackageInstallResult.SuccessRebootRequired)
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Upgraded_Reboot_Required");
                            resultMessage.Foreground = Brushes.Orange;
                        }
                        else
                        {
                            resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_FinalSummary_Upgrade_Failed");
                            resultMessage.Foreground = Brushes.Red;
                        }
                        break;
                    // Any plan action not listed above gets the IDS_Summary_None text with the
                    // default foreground brush, whatever the package result.
                    default:
                        resultMessage.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_Summary_None");
                        break;
                }

                inlineList.Add(resultMessage);

                // A line break follows every entry, including the last, so each feature sits on
                // its own line.
                inlineList.Add(new LineBreak());
            }

            InstallResultMessageParagraph.Inlines.Clear();
            InstallResultMessageParagraph.Inlines.AddRange(inlineList);

            // Visibility is changed on the view model rather than on the controls, so it takes
            // effect through whatever binds to these properties.
            viewModel.ErrorMessageVisibility = Visibility.Visible;
            viewModel.ResultMessageVisibility = Visibility.Visible;
        }

        private void LogFolderLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            var viewModel = (FinalizeViewModel)DataContext;
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            viewModel.InstallerUIWindowViewModel.Model.Logger.Log(LogLevel.Info, $"{nameof(LogFolderLink_RequestNavigate)}()");
            try
            {
                // The path is quoted so that a folder name containing spaces stays a single
                // argument to the /select switch.
                var arg = "/select,\"" + e.Uri.LocalPath + "\"";
                Process.Start("explorer.exe", arg);
            }
            catch (Exception ex)
            {
                // A failure to start Explorer is logged as critical and swallowed, so the finish
                // page keeps running.
                viewModel.InstallerUIWindowViewModel.Model.Logger.Log(LogLevel.Critical, ex);
            }

            return;
        }
    }
}
