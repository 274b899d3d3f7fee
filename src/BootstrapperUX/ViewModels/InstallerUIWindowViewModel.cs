/*
 * Runs the installer window's page flow as a view model. The constructor builds a short-lived MEF
 * container over the executing assembly, adds this instance to it, takes six named page views from
 * it and subscribes to the model's PropertyChanged. Page commands call Install, Modify, Repair,
 * Uninstall or Cancel; the first four set the progress title, show the progress view, adjust the
 * model's install action and feature selection, and call Plan. The model's later property changes
 * are marshalled to the UI thread in Model_PropertyChanged, which shows the plan summary, updates
 * progress and picks the final page and its title. A stack of shown views supports Back
 * navigation.
 */
namespace BootstrapperUX.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using CommonUtils.OsDebugLog;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Prism.Mvvm;
    using UWDBootstrapper_Common;
    using Views;
    using LogLevel = CommonUtils.OsDebugLog.LogLevel;

    /// <summary>
    /// NonShared means MEF creates a separate instance for each request of this export.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class InstallerUIWindowViewModel : BindableBase
    {
        #region Fields
        /// <summary>
        /// Backing field for CurrentView; it changes only through SwitchCurrentView and
        /// SwitchToPreviousView.
        /// </summary>
        private UserControl m_currentView;
        /// <summary>
        /// MEF fills field imports only after the importing constructor returns, so this is still
        /// null while the constructor runs; it is used in Model_PropertyChanged.
        /// </summary>
        [Import]
        private IInteractionService m_interactionService;
        /// <summary>
        /// Backing field for TitleLabel, which ChangeViewTitle, the constructor and the finalize
        /// logic all overwrite.
        /// </summary>
        private string m_titleLabel;
        /// <summary>
        /// Navigation history whose top is the view currently shown: SwitchCurrentView pushes and
        /// SwitchToPreviousView pops.
        /// </summary>
        private Stack<UserControl> m_viewStack;
        #endregion

        #region Constructor
        /// <summary>
        /// The constructor of the InstallerUIWindowViewModel.
        /// </summary>
        /// <param name="bootstrapper">The bootstrapper instance.</param>
        /// <param name="wpfWrapper">The WPF wrapper.</param>
        [ImportingConstructor]
        public InstallerUIWindowViewModel(IUWDBootstrapper bootstrapper, CommonUtils.OsSystem.Wpf.IWpfWrapper wpfWrapper)
        {
            // The model and window come from the bootstrapper and are kept for the lifetime of
            // this view model.
            this.Model = bootstrapper.Model;
            this.InstallerUIWindow = bootstrapper.InstallerUIWindow;
            this.WpfWrapper = wpfWrapper;
            this.m_viewStack = new Stack<UserControl>();

            // The container exists only inside the constructor; the views taken from it are kept
            // in properties after it is disposed.
            using (var container = this.SetupCompositionContainer())
            {
                // Views are looked up by contract name; GetExportedValue throws if the catalog
                // does not hold exactly one export for a name.
                this.WelcomeView = container.GetExportedValue<UserControl>("WelcomeView");
                this.InstallView = container.GetExportedValue<UserControl>("InstallView");
                this.ProgressView = container.GetExportedValue<UserControl>("ProgressView");
                this.ModifyView = container.GetExportedValue<UserControl>("ModifyView");
                this.ModifyComponentsView = container.GetExportedValue<UserControl>("ModifyComponentsView");
                this.FinalizeView = container.GetExportedValue<UserControl>("FinalizeView");

                // Need to register for property change queries to see when we need to switch views.
                BindableBase modelBindable = this.Model as BindableBase;
                // PropertyChanged is only reachable through BindableBase, so a model of another
                // type stops construction with an exception.
                if (modelBindable == null)
                {
                    throw new ArgumentNullException(nameof(modelBindable));
                }

                // This subscription drives every later automatic page change, such as switching to
                // the finalize view once the model reaches Applied.
                modelBindable.PropertyChanged += this.Model_PropertyChanged;
#pragma warning disable CA1304 // Specify CultureInfo
                // Starting title; it matches the title ChangeViewTitle gives a view backed by a
                // WelcomeViewModel.
                this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_WelcomeTitle");
#pragma warning restore CA1304 // Specify CultureInfo
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Returns the current view
        /// </summary>
        public UserControl CurrentView
        {
            get
            {
                return this.m_currentView;
            }

            // Private, so bound views only read it; SetProperty raises PropertyChanged only when
            // the view actually changes.
            private set
            {
                this.SetProperty(ref this.m_currentView, value);
            }
        }

        /// <summary>
        /// Returns the view for the finalize page.
        /// </summary>
        public UserControl FinalizeView { get; private set; }

        /// <summary>
        /// Returns the FlowDirection based on the language the bootstrapper is running in.
        /// </summary>
        public System.Windows.Forms.FlowDirection FlowDirection
        {
            // Read from the model on every get; this class never raises a change notification for
            // it.
            get { return this.Model.GetLocalizationFlowDirection(); }
        }

        /// <summary>
        /// Returns the Window
        /// </summary>
        public Window InstallerUIWindow { get; private set; }

        /// <summary>
        /// Returns the view for the install page.
        /// </summary>
        public UserControl InstallView { get; private set; }

        /// <summary>
        /// Returns the model
        /// </summary>
        public IUWDInstallBundle Model { get; private set; }

        /// <summary>
        /// Returns the view for the modify components page.
        /// </summary>
        public UserControl ModifyComponentsView { get; private set; }

        /// <summary>
        /// Returns the view for the modify page.
        /// </summary>
        public UserControl ModifyView { get; private set; }

        /// <summary>
        /// Returns the view for the modify progress page.
        /// </summary>
        public UserControl ProgressView { get; private set; }

        /// <summary>
        /// The Title label
        /// </summary>
        public string TitleLabel
        {
            get
            {
                return this.m_titleLabel;
            }

            set
            {
                // SetProperty notifies bindings only when the new string differs from the current
                // one.
                this.SetProperty(ref this.m_titleLabel, value);
            }
        }

        /// <summary>
        /// Returns the view for the welcome page.
        /// </summary>
        public UserControl WelcomeView { get; private set; }

        /// <summary>
        ///  Gets the WPF wrapper
        /// </summary>
        public CommonUtils.OsSystem.Wpf.IWpfWrapper WpfWrapper
        {
            get; private set;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Method that is called when Cancel is to be done. Will ask for confirmation if the
        /// installer is running taking the environment into account.
        /// </summary>
        public void Cancel()
        {
            // While the engine is installing, cancelling needs the user's confirmation; in any
            // other state it happens at once.
            if (this.Model.State == InstallBundleState.Installing)
            {
                string cancelConfirm = this.Model.GetLocalizedString("IDS_Progress_CancelConfirm");
                // The localized text is only passed through ResolveBurnVariables when it was
                // found; a null string goes to the popup as is.
                cancelConfirm = cancelConfirm != null ? this.Model.ResolveBurnVariables(cancelConfirm) : cancelConfirm;
                INotificationPopup cancelDialog = this.Model.NotificationPopupProvider.GetNotificationPopup(Model, cancelConfirm, NotificationImages.Warning, NotificationButtons.YesNo);
                cancelDialog.ShowDialog();
                // Only Yes cancels; with No the installation continues. The dialog is closed in
                // both cases.
                if (cancelDialog.NotificationResult == NotificationResults.Yes)
                {
                    // Result, return code and message are all written before CloseUI so they are
                    // in place when the UI shuts down.
                    this.Model.Result = InstallBundleResult.Cancel;
                    this.Model.ReturnCode = ReturnCode.ERROR_INSTALL_USEREXIT;
                    this.Model.ResultMessage = this.Model.GetLocalizedString("Error_1602");
                    this.Model.InteractionService.CloseUI();
                }

                cancelDialog.Close();
            }
            else
            {
                // Same outcome as a confirmed cancel, without the dialog.
                this.Model.Result = InstallBundleResult.Cancel;
                this.Model.ReturnCode = ReturnCode.ERROR_INSTALL_USEREXIT;
                this.Model.ResultMessage = this.Model.GetLocalizedString("Error_1602");
                this.Model.InteractionService.CloseUI();
            }
        }

        /// <summary>
        /// Method that is called when the planning for installation is to be done.
        /// </summary>
        public void Install()
        {
            // A direct cast, unlike the as-casts in Modify, Repair and Uninstall: a DataContext of
            // another type throws InvalidCastException, and only null reaches the check below.
            ProgressViewModel viewModel = (ProgressViewModel)this.ProgressView.DataContext;
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            string installTitle = this.Model.GetLocalizedString("IDS_Progress_Title_Install");
            // The progress title is set before the view is shown, so the progress page opens with
            // the install wording.
            viewModel.ProgressTitle = installTitle != null ? this.Model.ResolveBurnVariables(installTitle) : installTitle;

            // Switching also sets the window title via ChangeViewTitle and pushes the progress
            // view onto the history stack.
            this.SwitchCurrentView(this.ProgressView);

            // Install leaves InstallAction and the feature selection as the model already holds
            // them. When the model reports the Planned state, Model_PropertyChanged shows the
            // summary popup.
            this.Model.Plan();
        }

        /// <summary>
        /// Method that is called when the planning for modify is to be done.
        /// </summary>
        public void Modify()
        {
            ProgressViewModel viewModel = this.ProgressView.DataContext as ProgressViewModel;
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            string modifyTitle = this.Model.GetLocalizedString("IDS_Progress_Title_Modify");
            viewModel.ProgressTitle = modifyTitle != null ? this.Model.ResolveBurnVariables(modifyTitle) : modifyTitle;

            this.SwitchCurrentView(this.ProgressView);

            // Modify user feature selection to match install action.
            if (this.Model.BundleSettings.Features.Count() == 0)
            {
                // An empty selection turns the modify into a full uninstall: if the user unchecked
                // every component, Features has no entries and the action becomes Uninstall.
                this.Model.InstallAction = LaunchAction.Uninstall;
            }
            else
            {
                this.Model.InstallAction = LaunchAction.Modify;
            }

            // UpdatePackages runs after the action and feature set are final and before Plan,
            // which plans against them.
            this.Model.UpdatePackages();

            // Call the Plan method to determine what changes are needed.
            this.Model.Plan();
        }

        /// <summary>
        /// Method that is called when the planning for repair is to be done.
        /// </summary>
        public void Repair()
        {
            ProgressViewModel viewModel = this.ProgressView.DataContext as ProgressViewModel;
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            string repairTitle = this.Model.GetLocalizedString("IDS_Progress_Title_Repair");
            viewModel.ProgressTitle = repairTitle != null ? this.Model.ResolveBurnVariables(repairTitle) : repairTitle;

            this.SwitchCurrentView(this.ProgressView);

            // Set the install action and the feature selection to repair.
            this.Model.InstallAction = LaunchAction.Repair;
            // The selection is rebuilt from scratch so that only what is installed now is
            // repaired.
            this.Model.BundleSettings.Features.Clear();
            // Every package in the bundle is checked, not only the selectable features. Example:
            // packages A (installed) and B (not installed) leave Features holding only A's key.
            foreach (KeyValuePair<string, IPackage> item in this.Model.Bundle.Packages)
            {
                if (item.Value.IsInstalled)
                {
                    this.Model.BundleSettings.Features.Add(item.Key);
                }
            }

            // Pushes the rebuilt selection into the packages before planning.
            this.Model.UpdatePackages();

            // Call the Plan method to determine what changes are needed.
            this.Model.Plan();
        }

        /// <summary>
        /// Method that is called when a switching of the current view shown is needed.
        /// </summary>
        /// <param name="view">The user control to switch to.</param>
        public void SwitchCurrentView(UserControl view)
        {
            // The title is updated before CurrentView changes, so bindings never see the new view
            // under the old title.
            this.ChangeViewTitle(view);
            this.CurrentView = view;
            // The push is unconditional, so switching to the view already shown adds a second
            // entry for it.
            this.m_viewStack.Push(this.CurrentView);
        }

        /// <summary>
        /// Method that is called when this view is to switch to the previous-shown view
        /// </summary>
        public void SwitchToPreviousView()
        {
            // Pop removes the current view and Peek reads the one below without removing it, so it
            // becomes the new top. Example: stack [Welcome, Install] gives Welcome with stack
            // [Welcome]. With a single entry, Peek throws on the then-empty stack.
            this.m_viewStack.Pop();
            UserControl previousView = this.m_viewStack.Peek();
            this.ChangeViewTitle(previousView);
            this.CurrentView = previousView;
        }

        /// <summary>
        /// Method for when the uninstall button is clicked
        /// </summary>
        public void Uninstall()
        {
            ProgressViewModel viewModel = this.ProgressView.DataContext as ProgressViewModel;
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            string uninstallTitle = this.Model.GetLocalizedString("IDS_Progress_Title_Uninstall");
            viewModel.ProgressTitle = uninstallTitle != null ? this.Model.ResolveBurnVariables(uninstallTitle) : uninstallTitle;

            this.SwitchCurrentView(this.ProgressView);

            // Set the install action to uninstall and clear the feature selection.
            this.Model.InstallAction = LaunchAction.Uninstall;
            // Clearing the selection together with the Uninstall action means no features stay
            // selected when UpdatePackages and Plan run.
            this.Model.BundleSettings.Features.Clear();
            this.Model.UpdatePackages();

            // Call the Plan method to determine what changes are needed.
            this.Model.Plan();
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// Every model property change comes through here; all the work runs inside RunOnUIThread
        /// so the views and their view models are updated on the UI thread.
        /// </summary>
        protected void Model_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            m_interactionService.RunOnUIThread(() =>
            {
                // Both page view models are fetched and checked on every notification, even for
                // property names that need neither, so a missing or mismatched DataContext throws
                // for any change.
                FinalizeViewModel finalizeViewModel = this.FinalizeView.DataContext as FinalizeViewModel;
                ProgressViewModel progressViewModel = this.ProgressView.DataContext as ProgressViewModel;

                if (finalizeViewModel == null)
                {
                    throw new ArgumentNullException(nameof(finalizeViewModel));
                }

                if (progressViewModel == null)
                {
                    throw new ArgumentNullException(nameof(progressViewModel));
                }

                // Dispatches on the property name as a string; names not listed here are ignored.
                switch (args.PropertyName)
                {
                    case "State":
                        // Applied is the end of the run: the finalize page is shown, then its
                        // title and texts are chosen from the result and, on success, the install
                        // action.
                        if (this.Model.State == InstallBundleState.Applied)
                        {
                            // ChangeViewTitle sets a title here; the branches below replace it,
                            // except where the install action is unrecognized or the result is
                            // Success with an unknown action.
                            this.SwitchCurrentView(this.FinalizeView);
                            switch (this.Model.Result)
                            {
                                case InstallBundleResult.Success:
                                    {
                                        // On success, the title and the finalize message both
                                        // depend on what was run; for example, a Repair action
                                        // picks the repair title and repair success text.
                                        switch (this.Model.InstallAction)
                                        {
#pragma warning disable CA1304 // Specify CultureInfo
                                            case LaunchAction.Install:
                                                this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeInstallSuccessInstallTitle");
                                                finalizeViewModel.InstallResult = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeInstallSuccess");
                                                break;
                                            case LaunchAction.Uninstall:
                                                this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeInstallSuccessUninstallTitle");
                                                finalizeViewModel.InstallResult = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeUninstallSuccess");
                                                break;
                                            case LaunchAction.Repair:
                                                this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeInstallSuccessRepairTitle");
                                                finalizeViewModel.InstallResult = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeRepairSuccess");
                                                break;
                                            case LaunchAction.Modify:
                                                this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeInstallSuccessModifyTitle");
                                                finalizeViewModel.InstallResult = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeModifySuccess");
                                                break;
                                            default:
                                                Model.Logger.Log(LogLevel.Debug, "Invalid InstallAction");
                                                break;
#pragma warning restore CA1304 // Specify CultureInfo
                                        }

                                        // The extra summary only appears when the model asks for
                                        // it, and it needs the finalize view to be the concrete
                                        // FinalizeView type.
                                        if (this.Model.GUIShowFinalSummary)
                                        {
                                            Views.FinalizeView finalizeView = this.FinalizeView as FinalizeView;
                                            if (finalizeView == null)
                                            {
                                                throw new ArgumentNullException(nameof(finalizeView));
                                            }

                                            finalizeView.ShowFinalSummary();
                                        }

                                        break;
                                    }

                                // A cancelled run changes only the title and leaves the more-info
                                // paragraph as it was.
                                case InstallBundleResult.Cancel:
                                    this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeCancelled");
                                    break;
                                case InstallBundleResult.Failed:
                                    {
                                        switch (this.Model.InstallAction)
                                        {
#pragma warning disable CA1304 // Specify CultureInfo
                                            case LaunchAction.Install:
                                                this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeInstallFailedInstallTitle");
                                                break;
                                            case LaunchAction.Uninstall:
                                                this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeInstallFailedUninstallTitle");
                                                break;
                                            case LaunchAction.Repair:
                                                this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeInstallFailedRepairTitle");
                                                break;
                                            case LaunchAction.Modify:
                                                this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeInstallFailedModifyTitle");
                                                break;
                                            default:
                                                Model.Logger.Log(LogLevel.Debug, "Invalid InstallAction");
                                                break;
#pragma warning restore CA1304 // Specify CultureInfo
                                        }

                                        // Failed and Blocked runs reveal the more-info paragraph,
                                        // which shows further details on the finalize page; other
                                        // results leave it unchanged.
                                        finalizeViewModel.MoreInfoParagraphVisibility = Visibility.Visible;
                                        break;
                                    }

                                case InstallBundleResult.Blocked:
#pragma warning disable CA1304 // Specify CultureInfo
                                    this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeBlocked");
#pragma warning restore CA1304 // Specify CultureInfo
                                    finalizeViewModel.MoreInfoParagraphVisibility = Visibility.Visible;
                                    break;
                                case InstallBundleResult.Help:
#pragma warning disable CA1304 // Specify CultureInfo
                                    this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeHelp");
#pragma warning restore CA1304 // Specify CultureInfo
                                    break;
                                default:
                                    // Unknown result values are logged and shown with the generic
                                    // failure title.
                                    this.Model.Logger.Log(LogLevel.Debug, "Unknown install result: " + this.Model.Result.ToString());
#pragma warning disable CA1304 // Specify CultureInfo
                                    this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_FinalizeFailed");
#pragma warning restore CA1304 // Specify CultureInfo
                                    break;
                            }
                        }
                        else if (this.Model.State == InstallBundleState.Cancelled)
                        {
#pragma warning disable CA1304 // Specify CultureInfo
                            // Cancelled keeps the progress page open and only changes its message
                            // to the cancelling wording.
                            progressViewModel.ProgressMessage = this.Model.GetLocalizedString("IDS_ProgressVerb_Cancelling");
#pragma warning restore CA1304 // Specify CultureInfo
                        }
                        else if (this.Model.State == InstallBundleState.Planned)
                        {
                            // Planned means the engine has planned the packages; the user's
                            // response to the summary popup is written to SummaryAccepted.
                            this.ShowSummaryPopup();
                        }
                        else if(this.Model.State == InstallBundleState.Embedded)
                        {
                            // Embedded skips the welcome page and starts planning at once. No
                            // progress title is set here, unlike in Install.
                            this.SwitchCurrentView(this.ProgressView);
                            // Plan is called after the view switch, so the progress page is
                            // already visible when planning starts.
                            this.Model.Plan();
                        }

                        break;
                    case "CurrentPackage":
                        // CurrentPackage is used as a package id; UpdateProgressMessage looks it
                        // up in the bundle to build the message.
                        progressViewModel.UpdateProgressMessage(this.Model.CurrentPackage);
                        break;
                    case "CurrentProgress":
                        // Progress is copied straight through, without scaling.
                        progressViewModel.ProgressValue = this.Model.CurrentProgress;
                        break;
                    case "ResultMessage":
                        finalizeViewModel.InstallResultMessage = this.Model.ResultMessage;
                        break;
                    case "UpgradeAction":
                        // Only major upgrades and minor updates return the user to the welcome
                        // page; any other related operation leaves the current view.
                        if (this.Model.UpgradeAction == RelatedOperation.MajorUpgrade ||
                            this.Model.UpgradeAction == RelatedOperation.MinorUpdate)
                        {
                            this.SwitchCurrentView(this.WelcomeView);
                        }

                        break;
                    default:
                        break;
                }
            });
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Builder method for the summary message. Needed as we have to loop over all features and set the message accordingly.
        /// </summary>
        private List<Inline> BuildSummaryMessage()
        {
            // The summary starts with a bold header, then one line per selectable feature giving
            // its name and planned action.
            List<Inline> content = new List<Inline>()
            {
                new Bold(new Run(this.Model.GetLocalizedString("IDS_Summary_Message")))
            };

            // Each feature's Id is used to look up its package, so every selectable feature needs
            // a matching package.
            foreach (ISelectableFeature selectableFeature in this.Model.BundleDefinition.SelectableFeatures.Values)
            {
                content.Add(new LineBreak());
                content.Add(new Run(selectableFeature.LocalizedName + ": "));

                // The Run carries both the action text and its color; it stays in the default
                // color when no case below sets one.
                Run packageAction = new Run();

                // Install and Upgrade show green, Uninstall red, and Repair and Modify orange. Any
                // other plan action shows the None text. Example: a feature planned for Uninstall
                // renders as "Name: " followed by the uninstall text in red.
                switch (this.Model.Bundle.Packages[selectableFeature.Id].PlanAction)
                {
#pragma warning disable CA1304 // Specify CultureInfo
                    case PackagePlanAction.Install:
                        packageAction.Text = this.Model.GetLocalizedString("IDS_Summary_Install");
                        packageAction.Foreground = System.Windows.Media.Brushes.Green;
                        break;
                    case PackagePlanAction.Uninstall:
                        packageAction.Text = this.Model.GetLocalizedString("IDS_Summary_Uninstall");
                        packageAction.Foreground = System.Windows.Media.Brushes.Red;
                        break;
                    case PackagePlanAction.Repair:
                        packageAction.Text = this.Model.GetLocalizedString("IDS_Summary_Repair");
                        packageAction.Foreground = System.Windows.Media.Brushes.Orange;
                        break;
                    case PackagePlanAction.Modify:
                        packageAction.Text = this.Model.GetLocalizedString("IDS_Summary_Modify");
                        packageAction.Foreground = System.Windows.Media.Brushes.Orange;
                        break;
                    case PackagePlanAction.Upgrade:
                        packageAction.Text = this.Model.GetLocalizedString("IDS_Summary_Upgrade");
                        packageAction.Foreground = System.Windows.Media.Brushes.Green;
                        break;
                    default:
                        packageAction.Text = this.Model.GetLocalizedString("IDS_Summary_None");
                        break;
#pragma warning restore CA1304 // Specify CultureInfo
                }

                // Added once per feature, after its name and line break, so each line reads name
                // then action.
                content.Add(packageAction);
            }

            return content;
        }

        /// <summary>
        /// Changes the title in accordance to the displayed view
        /// </summary>
        /// <param name="view">The UserControl that is displayed</param>
        private void ChangeViewTitle(UserControl view)
        {
            // The title is chosen from the view's DataContext type, not from the view itself; any
            // view whose DataContext is none of the three types checked here gets the product
            // name.
            if (view.DataContext is WelcomeViewModel)
            {
#pragma warning disable CA1304 // Specify CultureInfo
                this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_WelcomeTitle");
#pragma warning restore CA1304 // Specify CultureInfo
            }
            else if (view.DataContext is InstallViewModel)
            {
#pragma warning disable CA1304 // Specify CultureInfo
                this.TitleLabel = this.Model.GetLocalizedString("IDS_BootStrapper_EulaDocLink");
#pragma warning restore CA1304 // Specify CultureInfo
            }
            else if (view.DataContext is ProgressViewModel)
            {
#pragma warning disable CA1304 // Specify CultureInfo
                this.TitleLabel = this.Model.GetLocalizedString("IDS_Progress_Title");
#pragma warning restore CA1304 // Specify CultureInfo
            }
            else
            {
                this.TitleLabel = this.Model.ProductName;
            }
        }

        /// <summary>
        /// Sets up the CompositionContainer and defines how the satisfied
        /// import will be fetched by the application.
        /// </summary>
        /// <returns>Returns an instance of the composition container.</returns>
        private CompositionContainer SetupCompositionContainer()
        {
            // The catalog covers the [Export] parts of this assembly, which include the named
            // views and the page view models.
            var catalog = new AssemblyCatalog(Assembly.GetExecutingAssembly());
            var container = new CompositionContainer(catalog);

            // Adds this instance to the container as an export of its own type.
            AttributedModelServices.ComposeExportedValue(container, this);
            // The caller owns the container and disposes it through the using block in the
            // constructor.
            return container;
        }

        /// <summary>
        /// Method that shows the summary popup.
        /// </summary>
        private void ShowSummaryPopup()
        {
            // The content is rebuilt on every call, so it reflects the package plan actions set at
            // that time.
            List<Inline> content = this.BuildSummaryMessage();
            INotificationPopup summaryDialog = this.Model.NotificationPopupProvider.GetNotificationPopup(Model, content, NotificationImages.Information, NotificationButtons.OKCancel);
            summaryDialog.ShowDialog();
            // Only OK counts as acceptance; any other result sets SummaryAccepted to false.
            if (summaryDialog.NotificationResult == NotificationResults.OK)
            {
                this.Model.SummaryAccepted = true;
            }
            else
            {
                this.Model.SummaryAccepted = false;
            }

            // The dialog is closed whichever way it was answered.
            summaryDialog.Close();
        }
        #endregion
    }
}
