/*
 * Drives a WiX Burn bootstrapper application. It receives the engine's detect, plan, cache,
 * execute and apply callbacks and turns them into state, results and return codes on a shared
 * install-bundle model. Run builds the services, parses the command line, loads configuration and
 * takes a per-product global mutex. It then creates the installer window, starts detection and
 * pumps the WPF dispatcher until a callback calls InvokeShutdown. After detection, control reaches
 * planning either through the window or through Model.Plan for silent runs, and OnPlanComplete
 * starts Apply. Failures go through ExceptionHandler or ShutdownSequence, and ShutdownSequence
 * hands the final return code to the engine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using UWDBootstrapper_Common;
using UWDBootstrapper_Common.InstalledPackages;
using CommonUtils.OsCommandLine;
using CommonUtils.OsDebugLog;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using CommonUtils.OsRegistry;
using CommonUtils.OsSystem;
using CommonUtils.OsSystem.MutexWrapper;
using CommonUtils.OsSystem.Wpf;
using CommonUtils.Win32Api;
using CommonUtils.Testing;
using BootstrapperUX.Models;
using BootstrapperUX.Views;
using LogLevel = CommonUtils.OsDebugLog.LogLevel;


namespace BootstrapperUX
{
        /// <summary>
        /// Exported to MEF as IUWDBootstrapper. The class is both the Burn application and the
        /// IInteractionService the model uses to show, close and marshal work to the installer
        /// window.
        /// </summary>
        [Export(typeof(IUWDBootstrapper))]
        public class UWDBootstrapper : Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication, IUWDBootstrapper, IInteractionService
        {
                /// <summary>
                /// Static so every callback can reach the dispatcher captured at the start of Run.
                /// Every InvokeShutdown, Invoke and ExitAllFrames in this class goes through it, so
                /// those calls need Run to have assigned it first.
                /// </summary>
                public static Dispatcher Dispatcher { get; private set; }
                /// <summary>
                /// Set in OnStartup, or in InitTest when a context is supplied. The model receives
                /// the same instance through InitializeModel, and OnPlanRelatedBundle asks it for
                /// the launch relation.
                /// </summary>
                public ICommandWrapper CommandWrapper { get; private set; }
                /// <summary>
                /// All engine variable reads and writes, Detect, Apply and Quit go through this
                /// wrapper or through the same instance held by the model. The logger built in
                /// OnStartup also writes through it.
                /// </summary>
                public IEngineWrapper EngineWrapper { get; private set; }
                /// <summary>
                /// Created from the MEF container in Run and shown or closed only on the dispatcher
                /// thread. ExceptionHandler checks whether it is still open when deciding whether
                /// to stop the dispatcher.
                /// </summary>
                public Window InstallerUIWindow { get; protected set; }
                /// <summary>
                /// Shared state for the whole run. Callbacks write State, Result, ReturnCode and
                /// ResultMessage, and ShutdownSequence uses ReturnCode as the exit code unless it
                /// is given an explicit one.
                /// </summary>
                public IUWDInstallBundle Model { get; protected set; }
                /// <summary>
                /// The Global\\ prefix places the mutex in the machine-wide kernel object
                /// namespace, so instances in other logon sessions see it too.
                /// GenerateUniqueMutexName appends product, version and bundle ID to this base.
                /// </summary>
                private const string UWDBOOTSTRAPPER_LOCK_NAME = "Global\\UWD_BOOTSTRAPPER_COEX_LOCK";
                /// <summary>
                /// Win32 flag for SetDefaultDllDirectories that limits the default DLL search to
                /// the System32 directory. Run sets it before any other work and quits with install
                /// failure if the call fails.
                /// </summary>
                private const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;
                /// <summary>
                /// Native handle of the installer window, created in Run without showing the window
                /// and returned by GetMainWindowHandle.
                /// </summary>
                private IntPtr m_installerUIWindowHandle = IntPtr.Zero;
                /// <summary>
                /// Non-null only while this process holds the singleton mutex. GetSingletonMutex
                /// sets it on success, and ReleaseSingletonMutex releases and clears it.
                /// </summary>
                private IMutexWrapper m_mutexWrapper = null;
                /// <summary>
                /// The dependencies below are filled either by OnStartup with real implementations
                /// or by InitTest from a supplied context. InitializeModel passes most of them on
                /// to the model, and Run expects all of them to be set.
                /// </summary>
                protected ICommandLineParser m_cmdParser = null;
                protected IFileSystem m_fileSystem = null;
                protected ILogger m_logger = null;
                protected IMutexWrapperProvider m_mutexWrapperProvider = null;
                protected INotificationPopupProvider m_notificationPopupProvider = null;
                protected IOsSystem m_osSystem = null;
                protected IPnPDevice m_pnpDevice = null;
                protected IRegistryKeyWrapperProvider m_registryKeyWrapperProvider = null;
                protected IWin32ApiWrapper m_win32ApiWrapper = null;
                protected IWpfWrapper m_wpfWrapper = null;
                protected IXmlDocumentWrapperProvider m_xmlDocumentWrapperProvider = null;
                /// <summary>
                /// Moves the model into the Installing state before the engine starts caching and
                /// executing packages.
                /// </summary>
                protected override void OnApplyBegin(ApplyBeginEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnApplyBegin: Result={args.Result}");
                        Model.State = InstallBundleState.Installing;
                        base.OnApplyBegin(args);
                }
                /// <summary>
                /// Turns the engine's apply outcome into the model's final result. Reboot handling
                /// runs first, so a later failure replaces REBOOT_NEEDED with
                /// ERROR_INSTALL_FAILURE. Example: with a nonzero status, Restart=RestartRequired
                /// and a result not yet Failed, the run ends Failed with the failure code while
                /// RebootRequired stays true. If the result was already Failed, the earlier message
                /// is kept but the code may already have been changed to REBOOT_NEEDED by the
                /// branch below.
                /// </summary>
                protected override void OnApplyComplete(ApplyCompleteEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnApplyComplete: Restart={args.Restart}, Result={args.Result}, Status={args.Status}");

                        try
                        {
                                // With IgnoreReboot set, neither the engine's restart request nor
                                // an earlier RebootRequired flag changes the return code here.
                                if (!Model.IgnoreReboot)
                                {
                                        // RebootRequired may already be true from
                                        // OnRestartRequired, OnExecutePackageComplete or a
                                        // pending-reboot key found in OnDetectRelatedBundle.
                                        if ((ApplyRestart.RestartRequired == args.Restart) || Model.RebootRequired)
                                        {
                                                m_logger.Log(LogLevel.Verbose, "Forcing ResultCode to 3010 due to reboot needed");
                                                Model.RebootRequired = true;
                                                Model.ReturnCode = ReturnCode.REBOOT_NEEDED;
                                        }
                                }
                                // A zero status leaves ReturnCode as it is, so a REBOOT_NEEDED set
                                // just above is still the exit code of a successful run.
                                if (0 == args.Status)
                                {
                                        Model.Result = InstallBundleResult.Success;
                                }
                                else if (Model.Result != InstallBundleResult.Failed)
                                {
                                        // Only the first failure writes the generic message and
                                        // code. A message already set by OnError, such as the
                                        // elevation message, is not replaced.
                                        Model.Result = InstallBundleResult.Failed;
                                        Model.ResultMessage = Model.GetLocalizedString("Error_1603");
                                        Model.ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;
                                }
                                // Applied is set before the reboot prompt and before any shutdown,
                                // so the state is final whichever branch follows.
                                Model.State = InstallBundleState.Applied;
                                if (Display.Full == Model.Display)
                                {
                                        // In full UI the reboot answer is reset to null and then
                                        // read back. Only an explicit true asks the engine to
                                        // restart through args.Result; null or false leaves the
                                        // engine's result unchanged.
                                        if (Model.RebootRequired == true)
                                        {
                                                Model.RebootAccepted = null;
                                                if (Model.RebootAccepted == true)
                                                {
                                                        args.Result = Result.Restart;
                                                }
                                        }
                                }
                                else
                                {
                                        // close the UI
                                        Dispatcher.InvokeShutdown();
                                }
                        }
                        catch (Exception ex)
                        {
                                // Any exception in the steps above fails the run through
                                // ExceptionHandler. That stops the dispatcher unless the full UI
                                // window is still open.
                                ExceptionHandler(ex, args);
                        }

                        base.OnApplyComplete(args);
                }
                /// <summary>
                /// The cache callbacks only log their arguments and pass the event on to the base
                /// class. Caching itself is left entirely to the engine.
                /// </summary>
                protected override void OnCacheBegin(CacheBeginEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnCacheBegin: Result={args.Result}");
                        base.OnCacheBegin(args);
                }
                protected override void OnCacheComplete(CacheCompleteEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnCacheComplete: Status={args.Status}");
                        base.OnCacheComplete(args);
                }
                protected override void OnCachePackageBegin(CachePackageBeginEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnCachePackageBegin: CachePayloads={args.CachePayloads}, PackageCacheSize={args.PackageCacheSize}, PackageId={args.PackageId}, Result={args.Result}");
                        base.OnCachePackageBegin(args);
                }
                protected override void OnCachePackageComplete(CachePackageCompleteEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnCachePackageComplete: PackageId={args.PackageId}, Result={args.Result}, Status={args.Status}");
                        base.OnCachePackageComplete(args);
                }
                protected override void OnCacheVerifyBegin(CacheVerifyBeginEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnCacheVerifyBegin: PackageId={args.PackageId}, PayloadId={args.PayloadId}, Result={args.Result}");
                        base.OnCacheVerifyBegin(args);
                }
                protected override void OnCacheVerifyComplete(CacheVerifyCompleteEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnCacheVerifyComplete: PackageId={args.PackageId}, PayloadId={args.PayloadId}, Result={args.Result}, Status={args.Status}");
                        base.OnCacheVerifyComplete(args);
                }
                /// <summary>
                /// Publishes a '&lt;id&gt;_Installed' engine variable of 1 or 0 for each detected
                /// package, which OnDetectComplete and PlanPackage read back. For INF and MSI
                /// packages it also sets IsInstalled from the installed-packages settings. Any
                /// failure, including a package the bundle model cannot provide, is routed through
                /// ExceptionHandler and fails the run.
                /// </summary>
                protected virtual void DetectPackage(ref DetectPackageBeginEventArgs args)
                {
                        try
                        {
                                IPackage package = Model.Bundle.Packages[args.PackageId];

                                // An installed INF is published as 1 only when UninstallAll or
                                // GUIUninstallEnabled is set. Otherwise it is published as 0 even
                                // though IsInstalled is true, so later steps see it as not
                                // installed.
                                if (package is InfPackage)
                                {
                                        package.IsInstalled = IsInfPackageInstalled(package.Id);

                                        if (package.IsInstalled)
                                        {
                                                if (Model.UninstallAll || Model.GUIUninstallEnabled)
                                                {
                                                        Model.EngineWrapper.SetNumericVariable(package.Id + "_Installed", 1);
                                                }
                                                else
                                                {
                                                        Model.EngineWrapper.SetNumericVariable(package.Id + "_Installed", 0);
                                                }
                                        }
                                        else
                                        {
                                                Model.EngineWrapper.SetNumericVariable(package.Id + "_Installed", 0);
                                        }
                                }
                                else if (package is MsiPackage)
                                {
                                        package.IsInstalled = IsMsiPackageInstalled(package.Id);

                                        // MSI packages publish exactly what the settings say, with
                                        // no dependency on the uninstall flags.
                                        if (package.IsInstalled)
                                        {
                                                Model.EngineWrapper.SetNumericVariable(package.Id + "_Installed", 1);
                                        }
                                        else
                                        {
                                                Model.EngineWrapper.SetNumericVariable(package.Id + "_Installed", 0);
                                        }
                                }
                                else if (Model.InstallAction == LaunchAction.Repair)
                                {
                                        // Packages that are neither INF nor MSI have no settings
                                        // entry. They count as installed only during a Repair and
                                        // as not installed for every other action.
                                        Model.EngineWrapper.SetNumericVariable(package.Id + "_Installed", 1);
                                }
                                else
                                {
                                        Model.EngineWrapper.SetNumericVariable(package.Id + "_Installed", 0);
                                }
                                // Runs for every package that resolves, after its variable and,
                                // for INF and MSI packages, IsInstalled have been set.
                                Model.ConfigurePackage(package);
                        }
                        catch (Exception ex)
                        {
                                ExceptionHandler(ex, args);
                        }
                }
                /// <summary>
                /// Builds the help text from localized lines, each followed by a newline. The
                /// uninstall line appears only when GUI uninstall is enabled, so the text has three
                /// or four lines.
                /// </summary>
                private string GetHelpMessage()
                {
                        string message = string.Empty;

                        message += Model.GetLocalizedString("IDS_HelpText_Silent") + "\n";
                        message += Model.GetLocalizedString("IDS_HelpText_Log") + "\n";
                        message += Model.GetLocalizedString("IDS_HelpText_Passive") + "\n";

                        if (Model.GUIUninstallEnabled)
                        {
                                message += Model.GetLocalizedString("IDS_HelpText_Uninstall") + "\n";
                        }

                        return message;
                }
                /// <summary>
                /// With no settings object nothing counts as installed. Otherwise the answer is
                /// whether the INF table has the package ID as a key.
                /// </summary>
                private bool IsInfPackageInstalled(string packageId)
                {
                        if (Model.InstalledPackagesSettings == null)
                        {
                                return false;
                        }

                        return Model.InstalledPackagesSettings.InstalledINFPackages.ContainsKey(packageId);
                }
                /// <summary>
                /// Same rule as IsInfPackageInstalled, applied to the MSI table of the same
                /// settings object.
                /// </summary>
                private bool IsMsiPackageInstalled(string packageId)
                {
                        if (Model.InstalledPackagesSettings == null)
                        {
                                return false;
                        }

                        return Model.InstalledPackagesSettings.InstalledMSIPackages.ContainsKey(packageId);
                }
                /// <summary>
                /// Turns a rerun of an installed bundle into a repair. When IsInstalled is true,
                /// any action other than Uninstall or Help, such as Install or Modify, becomes
                /// Repair before packages are detected, which changes how DetectPackage and
                /// PlanPackage treat them.
                /// </summary>
                protected override void OnDetectBegin(DetectBeginEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectBegin: Installed={args.Installed}, PackageCount={args.PackageCount}, Result={args.Result}");

                        if (Model.IsInstalled && (LaunchAction.Uninstall != Model.InstallAction) && (LaunchAction.Help != Model.InstallAction))
                        {
                                Model.InstallAction = LaunchAction.Repair;
                        }
                        base.OnDetectBegin(args);
                }
                /// <summary>
                /// Decides what follows detection. A detect failure ends the run and Help produces
                /// the help text. Full and passive runs hand control to the window, while silent
                /// runs plan at once. A Blocked result collected during detection, from a pending
                /// reboot, a newer installed version or a handled exception, is converted to Failed
                /// at the end.
                /// </summary>
                protected override void OnDetectComplete(DetectCompleteEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectComplete: Status={args.Status}");

                        // A failed detect returns before base.OnDetectComplete and skips every
                        // branch below, including showing the window.
                        if (0 != args.Status)
                        {
                                Model.ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;
                                Model.Result = InstallBundleResult.Failed;

                                // close the UI
                                Dispatcher.InvokeShutdown();
                                return;
                        }

                        try
                        {
                                // A reboot pending before this run blocks it unless reboots are
                                // ignored. The Blocked result keeps Model.Plan from running and
                                // keeps OnPlanComplete from starting Apply.
                                if (!Model.IgnoreReboot)
                                {
                                        if (Model.RebootRequired)
                                        {
                                                Model.ReturnCode = ReturnCode.ERROR_REBOOT_REQUIRED;
                                                Model.ResultMessage = Model.GetLocalizedString("Error_350");
                                                m_logger.Log(LogLevel.Error, $"Forcing ReturnCode to {Model.ReturnCode} due to required reboot");
                                                Model.Result = InstallBundleResult.Blocked;
                                        }
                                }
                                // Help does not return early. It still falls through to the checks
                                // below, and in full UI the dispatcher keeps running so the window
                                // can show the text.
                                if (LaunchAction.Help == Model.InstallAction)
                                {
                                        Model.ResultMessage = GetHelpMessage();
                                        Model.Result = InstallBundleResult.Help;
                                        Model.State = InstallBundleState.Applied;

                                        if (Display.Full != Model.Display)
                                        {
                                                // close the UI
                                                Dispatcher.InvokeShutdown();
                                        }
                                }
                                // With multi-selection in a repair, the selection is rebuilt from
                                // the detected state: each selectable feature whose
                                // '<id>_Installed' variable exists and equals 1 is selected.
                                // Example: features A and B with A_Installed=1 and B_Installed=0
                                // give Features = [A]. This works because feature keys match
                                // package IDs, as PlanPackage also assumes.
                                if ((LaunchAction.Repair == Model.InstallAction) && Model.GUIComponentMultiSelectionEnabled)
                                {
                                        Model.BundleSettings.Features.Clear();
                                        foreach (KeyValuePair<string, ISelectableFeature> item in Model.BundleDefinition.SelectableFeatures)
                                        {
                                                if (Model.EngineWrapper.NumericVariablesContains(item.Key + "_Installed") && 1 == Model.EngineWrapper.GetNumericVariable(item.Key + "_Installed"))
                                                {
                                                        Model.BundleSettings.Features.Add(item.Key);
                                                }
                                        }
                                }

                                // In passive mode the state becomes Embedded, but it is replaced
                                // at once by Prompt unless the action is Help, so only a passive
                                // help run stays Embedded.
                                if ((Display.Full == Model.Display) || (Display.Passive == Model.Display))
                                {
                                        if (Display.Passive == Model.Display)
                                        {
                                                Model.State = InstallBundleState.Embedded;
                                        }

                                        if (LaunchAction.Help != Model.InstallAction)
                                        {
                                                Model.State = InstallBundleState.Prompt;
                                        }

                                        // The window is shown on the dispatcher thread, because
                                        // WPF objects can only be used from the thread that owns
                                        // them.
                                        Model.InteractionService.RunOnUIThread(() =>
                                        {
                                                // open the UI
                                                Model.InteractionService.OpenUI();
                                        });
                                }
                                else
                                {
                                        // Silent runs have no window to start planning, so
                                        // planning starts here unless detection blocked the run.
                                        if (Model.Result != InstallBundleResult.Blocked)
                                        {
                                                Model.Plan();
                                        }
                                }

                                // Blocked becomes Failed here. A specific code set earlier, such
                                // as ERROR_NEWER_VERSION_INSTALLED or ERROR_REBOOT_REQUIRED, is
                                // kept, and only a code still equal to SUCCESS is replaced by
                                // ERROR_INSTALL_FAILURE.
                                if (Model.Result == InstallBundleResult.Blocked)
                                {
                                        Model.State = InstallBundleState.Applied;
                                        Model.Result = InstallBundleResult.Failed;
                                        if (Model.ReturnCode == ReturnCode.SUCCESS)
                                        {
                                                Model.ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;
                                        }

                                        m_logger.Log(LogLevel.Error, "Unable to detect bundle packages");

                                        // With a window the dispatcher keeps running so the
                                        // failure can be shown. In silent runs the run ends here.
                                        if ((Display.Full != Model.Display) && (Display.Passive != Model.Display))
                                        {
                                                // close the UI
                                                Dispatcher.InvokeShutdown();
                                        }
                                }
                        }
                        catch (Exception ex)
                        {
                                ExceptionHandler(ex, args);
                        }
                        base.OnDetectComplete(args);
                }
                /// <summary>
                /// Records each detected MSI feature and its state on the owning MsiPackage, keyed
                /// by feature ID. OnPlanMsiFeature later checks whether any were recorded before
                /// overriding feature states. A package ID that does not resolve to an MsiPackage
                /// raises inside the try and fails the run through ExceptionHandler.
                /// </summary>
                protected override void OnDetectMsiFeature(DetectMsiFeatureEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectMsiFeature: FeatureId={args.FeatureId}, PackageId={args.PackageId}, Result={args.Result}, State={args.State}");

                        try
                        {
                                IPackage package = Model.Bundle.Packages[args.PackageId];

                                if (package == null)
                                {
                                        throw new ArgumentNullException("package");
                                }

                                MsiPackage msiPackage = package as MsiPackage;

                                if (msiPackage == null)
                                {
                                        throw new ArgumentNullException("msiPackage");
                                }

                                MsiFeature feature = new MsiFeature()
                                {
                                        Id = args.FeatureId,
                                        State = args.State
                                };

                                msiPackage.Features.Add(args.FeatureId, feature);
                        }
                        catch (Exception ex)
                        {
                                ExceptionHandler(ex, args);
                        }
                        base.OnDetectMsiFeature(args);
                }
                /// <summary>
                /// DetectPackage publishes the install-state variable before the base class passes
                /// the event on.
                /// </summary>
                protected override void OnDetectPackageBegin(DetectPackageBeginEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectPackageBegin: PackageId={args.PackageId}, Result={args.Result}");
                        DetectPackage(ref args);
                        base.OnDetectPackageBegin(args);
                }
                /// <summary>
                /// Stores the engine's detected state on MSI packages. PlanPackage reads it to
                /// leave obsolete or superseded packages unplanned.
                /// </summary>
                protected override void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectPackageComplete: PackageId={args.PackageId}, State={args.State}, Status={args.Status}");

                        try
                        {
                                IPackage package = Model.Bundle.Packages[args.PackageId];

                                if (package is MsiPackage)
                                {
                                        (package as MsiPackage).State = args.State;
                                }
                        }
                        catch (Exception ex)
                        {
                                ExceptionHandler(ex, args);
                        }
                        base.OnDetectPackageComplete(args);
                }
                protected override void OnDetectPriorBundle(DetectPriorBundleEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectPriorBundle: BundleId={args.BundleId}, Result={args.Result}");

                        base.OnDetectPriorBundle(args);
                }
                /// <summary>
                /// Each related bundle becomes a RelatedBundle entry in Model.Bundle.Packages,
                /// keyed by its product code. OnPlanPackageComplete later scans these entries to
                /// report Upgrade instead of Install. Outside uninstall, this callback blocks
                /// downgrades and loads the other bundle's installed-packages list. UpgradeAction
                /// and RelationType are overwritten on every call, so with several related bundles
                /// the last one reported wins.
                /// </summary>
                protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectRelatedBundle: BundleTag={args.BundleTag}, Operation={args.Operation}, PerMachine={args.PerMachine}, ProductCode={args.ProductCode}, RelationType={args.RelationType}, Result={args.Result}, Version={args.Version}");

                        try
                        {
                                RelatedBundle relatedBundle = new RelatedBundle();
                                relatedBundle.Id = args.ProductCode;
                                relatedBundle.Version = args.Version.ToString();
                                Model.Bundle.Packages.Add(relatedBundle.Id, relatedBundle);

                                if (Model.InstallAction != LaunchAction.Uninstall)
                                {
                                        // Blocks when the engine reports a downgrade or the
                                        // related version is higher, unless downgrades are
                                        // enabled. Example: this bundle at 2.0 against an
                                        // installed 2.1 is blocked. The other bundle's settings
                                        // file is not loaded in that case.
                                        if (!Model.DowngradeEnabled && ((args.Operation == RelatedOperation.Downgrade) || (args.Version > Model.Version)))
                                        {
                                                Model.ReturnCode = ReturnCode.ERROR_NEWER_VERSION_INSTALLED;
                                                Model.ResultMessage = Model.GetLocalizedString("IDS_INTEL_NEWER_PRODUCT_INSTALLED");
                                                Model.Result = InstallBundleResult.Blocked;
                                                m_logger.Log(LogLevel.Error, $"Forcing ReturnCode to {Model.ReturnCode} due to newer product found installed");
                                        }
                                        else
                                        {
                                                try
                                                {
                                                        // The list is read from CachePath/<product
                                                        // code>/InstalledPackages.xml. A missing or
                                                        // unparsable file leaves PackagesSettings null,
                                                        // which OnPlanPackageComplete treats as a plain
                                                        // install.
                                                        string installedPackagesSettingsFilePath = Path.Combine(Model.BundlePaths.CachePath, relatedBundle.Id, "InstalledPackages.xml");
                                                        if (File.Exists(installedPackagesSettingsFilePath))
                                                        {
                                                                relatedBundle.PackagesSettings = new InstalledPackagesSettings(Model.XmlDocumentWrapperProvider.GetXmlDocumentWrapper());
                                                                relatedBundle.PackagesSettings.Load(installedPackagesSettingsFilePath);
                                                        }
                                                        else
                                                        {
                                                                m_logger.Log(LogLevel.Information, "Related bundle packages settings file doesn't exist");
                                                                relatedBundle.PackagesSettings = null;
                                                        }
                                                }
                                                catch (Exception ex)
                                                {
                                                        m_logger.Log(LogLevel.Information, "Failed to parse packages settings: " + ex.Message);
                                                        relatedBundle.PackagesSettings = null;
                                                }
                                        }
                                }

                                // Checked for every launch action, including uninstall. A pending
                                // reboot sets RebootRequired, which OnDetectComplete turns into a
                                // Blocked result unless reboots are ignored.
                                if (Model.Bundle.IsRebootPendingForBundle(args.ProductCode, Model.RegistryKeyWrapperProvider))
                                {
                                        m_logger.Log(LogLevel.Error, $"RebootRequired: Reboot key exists for bundle {args.ProductCode}");
                                        Model.RebootRequired = true;
                                }

                                // Single model fields that take the values of whichever related
                                // bundle is reported last. PlanPackage reads RelationType when
                                // deciding whether an uninstall leaves INF packages in place.
                                Model.UpgradeAction = args.Operation;
                                Model.RelationType = args.RelationType;
                        }
                        catch (Exception ex)
                        {
                                ExceptionHandler(ex, args);
                        }
                        base.OnDetectRelatedBundle(args);
                }
                /// <summary>
                /// The remaining detect callbacks and OnElevate only log their arguments and defer
                /// to the base class.
                /// </summary>
                protected override void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectRelatedMsiPackage: Operation={args.Operation}, PackageId={args.PackageId}, PerMachine={args.PerMachine}, ProductCode={args.ProductCode}, Result={args.Result}, Version={args.Version}");
                        base.OnDetectRelatedMsiPackage(args);
                }
                protected override void OnDetectTargetMsiPackage(DetectTargetMsiPackageEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectTargetMsiPackage: PackageId={args.PackageId}, ProductCode={args.ProductCode}, Result={args.Result}, State={args.State}");
                        base.OnDetectTargetMsiPackage(args);
                }
                protected override void OnDetectUpdate(DetectUpdateEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectUpdate: Content={args.Content}, ContentType={args.ContentType}, Result={args.Result}, Size={args.Size}, Summary={args.Summary}, Title={args.Title}, UpdateLocation={args.UpdateLocation}, Version={args.Version}");
                        base.OnDetectUpdate(args);
                }
                protected override void OnDetectUpdateBegin(DetectUpdateBeginEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectUpdateBegin: Result={args.Result}, UpdateLocation={args.UpdateLocation}");

                        base.OnDetectUpdateBegin(args);
                }
                protected override void OnDetectUpdateComplete(DetectUpdateCompleteEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnDetectUpdateComplete: Status={args.Status}, UpdateLocation={args.UpdateLocation}");

                        base.OnDetectUpdateComplete(args);
                }
                protected override void OnElevate(ElevateEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, "OnElevate");
                        base.OnElevate(args);
                }
                /// <summary>
                /// Every engine error fails the run. An elevation error maps to the user-exit code
                /// and its localized message, and anything else to the generic install failure.
                /// OnApplyComplete keeps the message chosen here because the result is already
                /// Failed by then.
                /// </summary>
                protected override void OnError(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs args)
                {
                        m_logger.Log(LogLevel.Error, $"OnError: Data={String.Join(", ", args.Data)}, ErrorCode={args.ErrorCode}, ErrorMessage={args.ErrorMessage}, ErrorType={args.ErrorType}, PackageId={args.PackageId}, Result={args.Result}, UIHint={args.UIHint}");
                        if (ErrorType.Elevate == args.ErrorType)
                        {
                                Model.ResultMessage = Model.GetLocalizedString("Error_1604");
                                Model.ReturnCode = ReturnCode.ERROR_INSTALL_USEREXIT;
                        }
                        else
                        {
                                Model.ResultMessage = Model.GetLocalizedString("Error_1603");
                                Model.ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;
                        }
                        Model.Result = InstallBundleResult.Failed;
                        base.OnError(args);
                }
                /// <summary>
                /// Source resolution and shutdown notifications are only logged, and the engine's
                /// default handling applies.
                /// </summary>
                protected override void OnResolveSource(ResolveSourceEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnResolveSource: DownloadSource={args.DownloadSource}, LocalSource={args.LocalSource}, PackageOrContainerId={args.PackageOrContainerId}, PayloadId={args.PayloadId}, Result={args.Result}");
                        base.OnResolveSource(args);
                }
                /// <summary>
                /// Only records that a restart is needed. OnApplyComplete turns the flag into
                /// REBOOT_NEEDED and, in full UI, the reboot prompt.
                /// </summary>
                protected override void OnRestartRequired(RestartRequiredEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnRestartRequired: Restart={args.Restart}");
                        Model.RebootRequired = true;
                        base.OnRestartRequired(args);
                }
                protected override void OnShutdown(ShutdownEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnShutdown: Result={args.Result}");
                        base.OnShutdown(args);
                }
                protected override void OnSystemShutdown(SystemShutdownEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnSystemShutdown: Reasons={args.Reasons}, Result={args.Result}");
                        base.OnSystemShutdown(args);
                }
                /// <summary>
                /// Returns Cancel when the model's result has been set to Cancel, and Ok for any
                /// other result, including Failed.
                /// </summary>
                private Result CheckCancelled()
                {
                        if (InstallBundleResult.Cancel == Model.Result)
                        {
                                return Result.Cancel;
                        }

                        return Result.Ok;
                }
                /// <summary>
                /// Execute-phase notifications that only log are grouped here, and their results
                /// are left as the engine set them.
                /// </summary>
                protected override void OnExecuteBegin(ExecuteBeginEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnExecuteBegin: PackageCount={args.PackageCount}, Result={args.Result}");
                        base.OnExecuteBegin(args);
                }
                protected override void OnExecuteComplete(ExecuteCompleteEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnExecuteComplete: Status={args.Status}");
                        base.OnExecuteComplete(args);
                }
                protected override void OnExecuteFilesInUse(ExecuteFilesInUseEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnExecuteFilesInUse: Files={String.Join(", ", args.Files)}, PackageId={args.PackageId}, Result={args.Result}");
                        base.OnExecuteFilesInUse(args);
                }
                protected override void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnExecuteMsiMessage: Data={String.Join(", ", args.Data)}, DisplayParameters={args.DisplayParameters}, Message={args.Message}, MessageType={args.MessageType}, PackageId={args.PackageId}, Result={args.Result}");
                        base.OnExecuteMsiMessage(args);
                }
                /// <summary>
                /// Tracks the package being executed on the model. If the lookup returns null, the
                /// engine's raw package ID is used instead.
                /// </summary>
                protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnExecutePackageBegin: PackageId={args.PackageId}, Result={args.Result}, ShouldExecute={args.ShouldExecute}");

                        try
                        {
                                IPackage package = Model.Bundle.Packages[args.PackageId];
                                string packageId = package != null ? package.Id : args.PackageId;
                                Model.CurrentPackage = packageId;
                        }
                        catch (Exception ex)
                        {
                                ExceptionHandler(ex, args);
                        }

                        base.OnExecutePackageBegin(args);
                }
                /// <summary>
                /// A restart request takes precedence over status. A package that asked for a
                /// restart is recorded as SuccessRebootRequired even when its status is nonzero,
                /// and it also sets the bundle-wide RebootRequired that OnApplyComplete reads.
                /// </summary>
                protected override void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnExecutePackageComplete: PackageId={args.PackageId}, Restart={args.Restart}, Result={args.Result}, Status={args.Status}");

                        try
                        {
                                IPackage package = Model.Bundle.Packages[args.PackageId];

                                if (args.Restart == ApplyRestart.RestartRequired)
                                {
                                        Model.RebootRequired = true;
                                        package.Result = PackageInstallResult.SuccessRebootRequired;
                                }
                                else if (args.Status == 0)
                                {
                                        package.Result = PackageInstallResult.Success;
                                }
                                else
                                {
                                        package.Result = PackageInstallResult.Failed;
                                }
                        }
                        catch (Exception ex)
                        {
                                ExceptionHandler(ex, args);
                        }

                        base.OnExecutePackageComplete(args);
                }
                /// <summary>
                /// Publishes overall progress and checks for cancellation on every progress event.
                /// Returning Cancel through args.Result is how a cancel on the model reaches the
                /// engine, and the state then becomes Cancelled.
                /// </summary>
                protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnExecuteProgress: OverallPercentage={args.OverallPercentage}, PackageId={args.PackageId}, ProgressPercentage={args.ProgressPercentage}, Result={args.Result}");

                        try
                        {
                                Model.CurrentProgress = args.OverallPercentage;
                                args.Result = CheckCancelled();
                                if (Result.Cancel == args.Result)
                                {
                                        Model.State = InstallBundleState.Cancelled;
                                }
                        }
                        catch (Exception ex)
                        {
                                ExceptionHandler(ex, args);
                        }

                        base.OnExecuteProgress(args);
                }
                /// <summary>
                /// Computes the request state for one package from its '&lt;id&gt;_Install' and
                /// '&lt;id&gt;_Installed' engine variables. It starts from the engine's proposed
                /// state and changes it only in the cases below. For INF packages and for
                /// Pre_Install it also writes '&lt;id&gt;_InstallCommand'-style string variables.
                /// When '&lt;id&gt;_Install' is absent, the proposed state is kept apart from the
                /// INF and Pre_Install handling. Failures propagate to OnPlanPackageBegin, which
                /// routes them through ExceptionHandler.
                /// </summary>
                protected virtual RequestState PlanPackage(string packageId, RequestState requestState)
                {
                        m_logger.Log(LogLevel.Verbose, $"PlanPackage({packageId}, {requestState})");

                        RequestState state = requestState;
                        IPackage package = Model.Bundle.Packages[packageId];

                        if (Model.EngineWrapper.NumericVariablesContains(package.Id + "_Install"))
                        {
                                if (1 == Model.EngineWrapper.GetNumericVariable(package.Id + "_Install"))
                                {
                                        if (package is MsiPackage)
                                        {
                                                MsiPackage msiPackage = package as MsiPackage;

                                                // A selected MSI package that detection marked
                                                // obsolete or superseded is requested None, whatever
                                                // the engine proposed.
                                                if ((PackageState.Obsolete == msiPackage.State) || (PackageState.Superseded == msiPackage.State))
                                                {
                                                        state = RequestState.None;
                                                }
                                                else if (((LaunchAction.Repair == Model.InstallAction) && (1 == Model.EngineWrapper.GetNumericVariable(msiPackage.Id + "_Installed"))))
                                                {
                                                        // In a repair, an installed MSI is repaired only
                                                        // when the installed-packages settings also list it.
                                                        // Example: Repair with X_Installed=1 and X in the
                                                        // MSI table gives Repair, while X missing from the
                                                        // table keeps the engine's proposed state.
                                                        if (Model.InstalledPackagesSettings.InstalledMSIPackages.ContainsKey(msiPackage.Id))
                                                        {
                                                                state = RequestState.Repair;
                                                        }
                                                }
                                                else
                                                {
                                                        // Any other selected MSI is requested Present. This
                                                        // covers first installs, Modify runs and repairs of
                                                        // packages detected as not installed.
                                                        state = RequestState.Present;
                                                }
                                        }
                                        else if (package is InfPackage)
                                        {

                                                // A selected INF must have an INF selectable feature
                                                // with the same key. It is requested Repair in a
                                                // Repair run and Present otherwise, regardless of
                                                // the engine's proposal.
                                                SelectableFeatureInf selectableFeature = Model.BundleDefinition.SelectableFeatures[packageId] as SelectableFeatureInf;
                                                if (selectableFeature == null)
                                                {
                                                        throw new ArgumentNullException("selectableFeature");
                                                }

                                                if (LaunchAction.Repair == Model.InstallAction)
                                                {
                                                        state = RequestState.Repair;
                                                }
                                                else
                                                {
                                                        state = RequestState.Present;
                                                }
                                        }
                                        else if (state == RequestState.Absent)
                                        {
                                                // Other selected package types are only raised from
                                                // Absent to Present. A proposed Repair or None is
                                                // left as it is.
                                                state = RequestState.Present;
                                        }
                                }
                                else
                                {
                                        // Applies to an MSI whose '<id>_Install' is not 1.
                                        // Uninstall removes it, and Modify removes it only if it
                                        // is detected as installed and listed in the settings.
                                        // Every other case requests None, including Modify of a
                                        // package detected as not installed. Modify of an
                                        // installed but unlisted package keeps the engine's state.
                                        // Non-MSI packages here keep the proposed state.
                                        if (package is MsiPackage)
                                        {
                                                if (Model.InstallAction == LaunchAction.Uninstall)
                                                {
                                                        state = RequestState.Absent;
                                                }
                                                else if (Model.InstallAction == LaunchAction.Modify && 1 == Model.EngineWrapper.GetNumericVariable(package.Id + "_Installed"))
                                                {
                                                        if (Model.InstalledPackagesSettings.InstalledMSIPackages.ContainsKey(package.Id))
                                                        {
                                                                state = RequestState.Absent;
                                                        }
                                                }
                                                else
                                                {
                                                        state = RequestState.None;
                                                }
                                        }
                                }
                        }
                        // INF packages get their command lines built from the feature's file list
                        // whether or not '<id>_Install' exists. Example for package Foo with files
                        // a.inf and b.inf: -l "[WixBundleLog_Foo]" -pc "<packages cache file>" -pi
                        // "Foo" -f "'a.inf','b.inf'". The -cup, -cucg, -drymode and -ignorereboot
                        // options are appended after that when they apply.
                        if (package is InfPackage)
                        {
                                string arguments = string.Empty;
                                var builder = new StringBuilder();
                                // [WixBundleLog_<id>] is a Burn variable reference in square
                                // brackets. It is written into the string as it stands, with no
                                // path substituted by this code.
                                arguments += "-l \"[WixBundleLog_" + packageId + "]\" -pc \"" + Model.BundlePaths.PackagesCacheFilePath + "\" -pi \"" + packageId + "\" -f ";

                                // Unlike the check above, this lookup runs even when no
                                // '<id>_Install' variable exists, so every INF package needs an
                                // INF selectable feature under its ID or planning fails.
                                SelectableFeatureInf selectableFeature = Model.BundleDefinition.SelectableFeatures[packageId] as SelectableFeatureInf;
                                if (selectableFeature == null)
                                {
                                        throw new Exception("selectableFeatureInf is null");
                                }

                                // Component payloads contribute their Name and extension payloads
                                // their InfPath, each only when the feature's Files list contains
                                // the payload name. A payload kind that does not match the package
                                // class throws and fails the run.
                                foreach (IPayload payload in package.Payloads)
                                {
                                        if (payload is InfComponentPayload)
                                        {
                                                if (!(package is InfComponentPackage))
                                                {
                                                        throw new Exception("Error, package is not InfComponentPackage");
                                                }

                                                if (selectableFeature.Files.Contains(payload.Name))
                                                {
                                                        builder.Append("'" + payload.Name + "',");
                                                }

                                        }
                                        else if (payload is InfExtensionPayload)
                                        {
                                                InfExtensionPayload payloadExt = payload as InfExtensionPayload;

                                                if (payloadExt == null)
                                                {
                                                        throw new ArgumentNullException("payloadExt");
                                                }

                                                if (!(package is InfExtensionPackage))
                                                {
                                                        throw new Exception("Error, package is not InfExtensionPackage");
                                                }

                                                // An extension payload with no InfPath is skipped
                                                // even when its name is selected.
                                                if (selectableFeature.Files.Contains(payloadExt.Name) && payloadExt.InfPath != null)
                                                {
                                                        builder.Append("'" + payloadExt.InfPath + "',");
                                                }

                                        }
                                }
                                
                                string s = builder.ToString();
                                // An empty list means no payload matched. An extension package is
                                // then requested None and its command variables are not written,
                                // while a component package fails planning.
                                if (string.IsNullOrEmpty(s))
                                {
                                        if (package is InfExtensionPackage)
                                        {
                                                m_logger.Log(LogLevel.Verbose, "No file was appended for extension, don't plan anything");
                                                return RequestState.None;
                                        }
                                        else
                                        {
                                                throw new Exception("No file was appended");
                                        }
                                }
                                else
                                {
                                        // Drops the comma that follows the last quoted entry, so
                                        // 'a.inf','b.inf', becomes 'a.inf','b.inf'.
                                        s = builder.ToString().Remove(builder.Length - 1);
                                }
                                
                                arguments += "\"" + s + "\"";

                                // These two feature values are appended without added quotes, so
                                // they appear on the command line exactly as stored in the feature
                                // definition.
                                if (!string.IsNullOrEmpty(selectableFeature.CleanUninstallCatPatterns))
                                {
                                        arguments += " -cup " + selectableFeature.CleanUninstallCatPatterns;
                                }
                                if (!string.IsNullOrEmpty(selectableFeature.CleanUninstallClassGuids))
                                {
                                        arguments += " -cucg " + selectableFeature.CleanUninstallClassGuids;
                                }
                                if (Model.DryMode)
                                {
                                        arguments += " -drymode";
                                }
                                if (Model.IgnoreReboot)
                                {
                                        arguments += " -ignorereboot";
                                }

                                // The three commands share the same arguments and differ only in
                                // the leading -i, -r or -u switch. All three are written whatever
                                // state is returned.
                                Model.EngineWrapper.SetStringVariable(packageId + "_InstallCommand", "-i " + arguments, false);
                                Model.EngineWrapper.SetStringVariable(packageId + "_RepairCommand", "-r " + arguments, false);
                                Model.EngineWrapper.SetStringVariable(packageId + "_UninstallCommand", "-u " + arguments, false);

                                // When uninstalling while Model.RelationType is Upgrade (taken
                                // from the last related bundle detected), INF packages are
                                // requested None. Their command variables above are still written.
                                if (Model.InstallAction == LaunchAction.Uninstall && Model.RelationType == RelationType.Upgrade)
                                {
                                        state = RequestState.None;
                                }
                        }
                        else if (packageId == "Pre_Install")
                        {
                                // Pre_Install is requested None on repair. For every other action
                                // it keeps the incoming state and gets one command that lists the
                                // selected INF and MSI packages.
                                if (Model.InstallAction == LaunchAction.Repair)
                                {
                                        state = RequestState.None;
                                }
                                else
                                {
                                        string sourceProcessPath = Model.EngineWrapper.GetStringVariable("WixBundleSourceProcessPath");
                                        StringBuilder infPackages = new StringBuilder();
                                        StringBuilder msiPackages = new StringBuilder();

                                        // Each selected feature name is looked up as a package and
                                        // added to a comma list by type, and names of other
                                        // package types are left out. Example: Features [A (INF),
                                        // B (MSI), C (INF)] yields -ip A,C -mp B. A group with no
                                        // entries omits its switch.
                                        foreach (string installPackageName in Model.BundleSettings.Features)
                                        {
                                                IPackage installPackage = Model.Bundle.Packages[installPackageName];

                                                if (installPackage is InfPackage)
                                                {
                                                        if (infPackages.Length != 0)
                                                        {
                                                                infPackages.Append(",");
                                                        }
                                                        infPackages.Append(installPackageName);
                                                }
                                                else if (installPackage is MsiPackage)
                                                {
                                                        if (msiPackages.Length != 0)
                                                        {
                                                                msiPackages.Append(",");
                                                        }
                                                        msiPackages.Append(installPackageName);
                                                }
                                        }

                                        string args;

                                        // Modify gets -premodify, and every other action that
                                        // reaches this point, including Install and Uninstall,
                                        // gets -preinstall.
                                        if (Model.InstallAction == LaunchAction.Modify)
                                        {
                                                args = "-premodify ";
                                        }
                                        else
                                        {
                                                args = "-preinstall ";
                                        }

                                        // Passes the engine's WixBundleSourceProcessPath, the
                                        // bundle cache path, the packages cache file and a
                                        // per-package log reference, each in double quotes.
                                        args += "-b \"" + sourceProcessPath + "\" -c \"" + Model.BundlePaths.BundleCachePath + "\" -pc \"" + Model.BundlePaths.PackagesCacheFilePath + "\" -l \"[WixBundleLog_" + packageId + "]\" ";
                                        
                                        if (infPackages.Length != 0)
                                        {
                                                args += string.Format("-ip {0} ", infPackages);
                                        }
                                        if (msiPackages.Length != 0)
                                        {
                                                args += string.Format("-mp {0} ", msiPackages);
                                        }

                                        // Only the install command is written for Pre_Install. The
                                        // state returned is still the one computed in the first
                                        // part of this method.
                                        Model.EngineWrapper.SetStringVariable(packageId + "_InstallCommand", args, false);
                                }
                        }
                        return state;
                }
                /// <summary>
                /// Marks the start of planning. OnPlanComplete may set Planning again after a
                /// summary confirmation.
                /// </summary>
                protected override void OnPlanBegin(PlanBeginEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnPlanBegin: PackageCount={args.PackageCount}, Result={args.Result}");
                        Model.State = InstallBundleState.Planning;
                        base.OnPlanBegin(args);
                }
                /// <summary>
                /// Starts Apply once planning succeeds, optionally after a summary confirmation in
                /// full UI. A failed plan, a declined summary, a Blocked result or an action other
                /// than Install, Modify, Repair and Uninstall ends the run with a result instead.
                /// Help only stops the dispatcher outside full UI.
                /// </summary>
                protected override void OnPlanComplete(PlanCompleteEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnPlanComplete: Status={args.Status}");

                        // A failed plan returns before base.OnPlanComplete. Outside full UI the
                        // dispatcher stops; in full UI the window stays up with the Applied state.
                        if (0 != args.Status)
                        {
                                Model.ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;
                                Model.Result = InstallBundleResult.Failed;
                                Model.State = InstallBundleState.Applied;

                                if (Display.Full != Model.Display)
                                {
                                        // close the UI
                                        Dispatcher.InvokeShutdown();
                                }
                                return;
                        }

                        // The summary answer is reset to null and read back. Only an explicit
                        // false cancels, with SUCCESS_CANCEL and the Error_1602 message, and
                        // returns before base.OnPlanComplete. Null or true moves the state back to
                        // Planning and continues to Apply.
                        if ((Display.Full == Model.Display) && Model.GUIShowSummaryPopup)
                        {
                                Model.State = InstallBundleState.Ready;
                                Model.SummaryAccepted = null;
                                if (Model.SummaryAccepted == false)
                                {
                                        Model.Result = InstallBundleResult.Cancel;
                                        Model.ReturnCode = ReturnCode.SUCCESS_CANCEL;
                                        Model.ResultMessage = Model.GetLocalizedString("Error_1602");
                                        Model.State = InstallBundleState.Applied;
                                        return;
                                }
                                else
                                {
                                        Model.State = InstallBundleState.Planning;
                                }
                        }

                        try
                        {
                                if ((LaunchAction.Uninstall == Model.InstallAction || LaunchAction.Modify == Model.InstallAction || LaunchAction.Repair == Model.InstallAction || LaunchAction.Install == Model.InstallAction) && (0 == args.Status) && (Model.Result != InstallBundleResult.Blocked))
                                {
                                        // Apply receives IntPtr.Zero as its window handle. The
                                        // engine then raises the apply, cache and execute
                                        // callbacks above, ending in OnApplyComplete.
                                        Model.EngineWrapper.Apply(IntPtr.Zero);
                                }
                                else if (LaunchAction.Help == Model.InstallAction)
                                {
                                        if (Display.Full != Model.Display)
                                        {
                                                // close the UI
                                                Dispatcher.InvokeShutdown();
                                        }
                                }
                                else
                                {
                                        // Reached for a Blocked result or any launch action
                                        // outside the handled ones, and it ends the run as an
                                        // install failure.
                                        Model.ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;
                                        Model.Result = InstallBundleResult.Failed;
                                        Model.State = InstallBundleState.Applied;

                                        if (Display.Full != Model.Display)
                                        {
                                                // close the UI
                                                Dispatcher.InvokeShutdown();
                                        }
                                }
                        }
                        catch (Exception ex)
                        {
                                ExceptionHandler(ex, args);
                        }

                        base.OnPlanComplete(args);
                }
                /// <summary>
                /// For a fresh install with multi-selection off, applies the chosen installation
                /// mode's MSI feature list: listed features are installed locally and all others
                /// become Absent. Example: a mode listing F1 for package P gives F1=Local and
                /// F2=Absent. Nothing changes if no features were detected for the package or the
                /// mode's list is empty. These checks sit outside any try block, so their
                /// exceptions do not go through ExceptionHandler.
                /// </summary>
                protected override void OnPlanMsiFeature(PlanMsiFeatureEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnPlanMsiFeature: FeatureId={args.FeatureId}, PackageId={args.PackageId}, Result={args.Result}, State={args.State}");

                        if (LaunchAction.Install == Model.InstallAction && !Model.GUIComponentMultiSelectionEnabled)
                        {
                                IPackage package = Model.Bundle.Packages[args.PackageId];

                                if (package == null)
                                {
                                        throw new ArgumentNullException("package");
                                }

                                MsiPackage msiPackage = package as MsiPackage;

                                if (msiPackage == null)
                                {
                                        throw new ArgumentNullException("msiPackage");
                                }

                                if (msiPackage.Features.Count > 0)
                                {
                                        InstallationMode installationMode = Model.BundleDefinition.InstallationModes[Model.BundleSettings.InstallationMode];

                                        if (installationMode == null)
                                        {
                                                throw new ArgumentNullException("installationMode");
                                        }

                                        IInstallationModeFeature installationModeFeature = installationMode.Features[args.PackageId];

                                        if (installationModeFeature == null)
                                        {
                                                throw new ArgumentNullException("installationModeFeature");
                                        }

                                        InstallationModeFeatureMsi installationModeFeatureMsi = installationModeFeature as InstallationModeFeatureMsi;

                                        if (installationModeFeatureMsi == null)
                                        {
                                                throw new ArgumentNullException("installationModeFeatureMsi");
                                        }

                                        if (installationModeFeatureMsi.MsiFeatures.Count > 0)
                                        {
                                                if (installationModeFeatureMsi.MsiFeatures.Contains(args.FeatureId))
                                                {
                                                        args.State = FeatureState.Local;
                                                }
                                                else
                                                {
                                                        args.State = FeatureState.Absent;
                                                }
                                        }
                                }
                        }

                        base.OnPlanMsiFeature(args);
                }
                /// <summary>
                /// Packages whose ID contains "NetFx" (an ordinal, case-sensitive substring test)
                /// are requested None. Every other package goes through PlanPackage, and any
                /// exception from it fails the run via ExceptionHandler.
                /// </summary>
                protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnPlanPackageBegin: PackageId={args.PackageId}, Result={args.Result}, State={args.State}");

                        try
                        {
                                IPackage package = Model.Bundle.Packages[args.PackageId];

                                if (args.PackageId.Contains("NetFx"))
                                {
                                        args.State = RequestState.None;
                                }
                                else
                                {
                                        args.State = PlanPackage(args.PackageId, args.State);
                                }
                        }
                        catch (Exception ex)
                        {
                                ExceptionHandler(ex, args);
                        }

                        base.OnPlanPackageBegin(args);
                }
                /// <summary>
                /// Translates the engine's execute action for each planned package into the model's
                /// PackagePlanAction. Lookup or cast failures are routed through ExceptionHandler.
                /// </summary>
                protected override void OnPlanPackageComplete(PlanPackageCompleteEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnPlanPackageComplete: Execute={args.Execute}, PackageId={args.PackageId}, Requested={args.Requested}, Rollback={args.Rollback}, State={args.State}, Status={args.Status}");

                        try
                        {
                                IPackage package = Model.Bundle.Packages[args.PackageId];

                                switch (args.Execute)
                                {
                                        // A planned install of an INF or MSI package is reported
                                        // as Upgrade when some related bundle's installed-packages
                                        // list contains it. The scan stops at the first such
                                        // bundle; if none matches, the last bundle sets Install.
                                        // With no related bundles, a requested Repair is reported
                                        // as Repair and anything else as Install.
                                        case ActionState.Install:
                                                /* If the package is a msi or an inf package, with the correct upgrade action and not installed, so plan for upgrading,
                                                else just install */
                                                if ((package is InfPackage) || (package is MsiPackage))
                                                {
                                                        var relatedBundles = Model.Bundle.Packages.Where(x => x.Value is RelatedBundle).Select(x => x.Value);
                                                        int count = relatedBundles.Count();

                                                        if (count == 0)
                                                        {
                                                                if (args.Requested == RequestState.Repair)
                                                                {
                                                                        package.PlanAction = PackagePlanAction.Repair;
                                                                }
                                                                else
                                                                {
                                                                        package.PlanAction = PackagePlanAction.Install;
                                                                }
                                                        }
                                                        else
                                                        {
                                                                foreach (IPackage x in relatedBundles)
                                                                {
                                                                        RelatedBundle relatedBundle = x as RelatedBundle;
                                                                        if (relatedBundle == null)
                                                                        {
                                                                                throw new ArgumentNullException("relatedBundle");
                                                                        }

                                                                        if (relatedBundle.PackagesSettings == null)
                                                                        {
                                                                                package.PlanAction = PackagePlanAction.Install;
                                                                        }
                                                                        else if ((package is InfPackage && relatedBundle.PackagesSettings.InstalledINFPackages.ContainsKey(args.PackageId)) ||
                                                                                (package is MsiPackage && relatedBundle.PackagesSettings.InstalledMSIPackages.ContainsKey(args.PackageId)))
                                                                        {
                                                                                package.PlanAction = PackagePlanAction.Upgrade;
                                                                                // Leaves only the foreach; the break after the
                                                                                // if-else still ends the switch case.
                                                                                break;
                                                                        }
                                                                        else
                                                                        {
                                                                                package.PlanAction = PackagePlanAction.Install;
                                                                        }
                                                                }
                                                        }
                                                }
                                                else
                                                {
                                                        package.PlanAction = PackagePlanAction.Install;
                                                }
                                                break;

                                        case ActionState.Uninstall:
                                                package.PlanAction = PackagePlanAction.Uninstall;
                                                break;

                                        case ActionState.Repair:
                                                package.PlanAction = PackagePlanAction.Repair;
                                                break;

                                        case ActionState.Modify:
                                                package.PlanAction = PackagePlanAction.Modify;
                                                break;

                                        // Minor and major upgrades both map to the single Upgrade
                                        // action.
                                        case ActionState.MinorUpgrade:
                                        case ActionState.MajorUpgrade:
                                                package.PlanAction = PackagePlanAction.Upgrade;
                                                break;

                                        // Covers None and any other action state the engine
                                        // reports.
                                        default:
                                                package.PlanAction = PackagePlanAction.Unknown;
                                                break;
                                }
                        }
                        catch (Exception ex)
                        {
                                ExceptionHandler(ex, args);
                        }

                        base.OnPlanPackageComplete(args);
                }
                /// <summary>
                /// When the command line carries a relation, the engine's plan for related bundles
                /// is left untouched and base.OnPlanRelatedBundle is skipped. Otherwise every
                /// related bundle is requested Absent, so a normal run removes them alongside its
                /// own work.
                /// </summary>
                protected override void OnPlanRelatedBundle(PlanRelatedBundleEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnPlanRelatedBundle: BundleId={args.BundleId}, Result={args.Result}, State={args.State}");

                        if (RelationType.None != Model.CommandWrapper.GetRelation())
                        {
                                return;
                        }

                        args.State = RequestState.Absent;

                        base.OnPlanRelatedBundle(args);
                }
                protected override void OnPlanTargetMsiPackage(PlanTargetMsiPackageEventArgs args)
                {
                        m_logger.Log(LogLevel.Verbose, $"OnPlanTargetMsiPackage: PackageId={args.PackageId}, ProductCode={args.ProductCode}, Result={args.Result}, State={args.State}");
                        base.OnPlanTargetMsiPackage(args);
                }
                /// <summary>
                /// Used by MEF. The only work here is hooking the AppDomain's unhandled-exception
                /// event, which ShutdownSequence unhooks.
                /// </summary>
                [ImportingConstructor]
                public UWDBootstrapper() : base()
                {
                        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(AppDomain_CurrentDomain_UnhandledException);
                }
                /// <summary>
                /// Supplies every dependency and the model from a context instead of OnStartup, so
                /// RunTest can drive the same Run path without the engine's startup callback. The
                /// mutex provider, OS system and command-line parser given here are the ones Run
                /// uses.
                /// </summary>
                public virtual void InitTest(IUWDInstallBundle installBundle, IUWDBootstrapperContext uwdBootstrapperContext)
                {
                        m_logger = uwdBootstrapperContext.Logger;
                        EngineWrapper = uwdBootstrapperContext.EngineWrapper;
                        CommandWrapper = uwdBootstrapperContext.CommandWrapper;
                        m_mutexWrapperProvider = uwdBootstrapperContext.MutexWrapperProvider;
                        m_fileSystem = uwdBootstrapperContext.FileSystem;
                        m_xmlDocumentWrapperProvider = uwdBootstrapperContext.XmlDocumentWrapperProvider;
                        m_registryKeyWrapperProvider = uwdBootstrapperContext.RegistryKeyWrapperProvider;
                        m_osSystem = uwdBootstrapperContext.OsSystem;
                        m_pnpDevice = uwdBootstrapperContext.PnPDevice;
                        m_wpfWrapper = uwdBootstrapperContext.WpfWrapper;
                        m_win32ApiWrapper = uwdBootstrapperContext.Win32ApiWrapper;
                        m_cmdParser = uwdBootstrapperContext.CommandLineParser;
                        m_notificationPopupProvider = uwdBootstrapperContext.NotificationPopupProvider;
                        Model = installBundle;
                }
                /// <summary>
                /// Exposes the protected Run for callers that prepared the instance with InitTest.
                /// </summary>
                public void RunTest()
                {
                        Run();
                }
                /// <summary>
                /// Common failure path for callbacks. It logs the exception, sets the generic
                /// failure message and code, and sets Result to Error on args that carry one. The
                /// dispatcher stops outside full UI, or when an InstallerUIWindow exists but is
                /// closed; in full UI with no window yet it keeps running. The result ends as
                /// Failed, so the Blocked assignment is only an intermediate value.
                /// </summary>
                protected void ExceptionHandler(Exception ex, EventArgs e)
                {
                        m_logger.Log(LogLevel.Error, ex);
                        Model.ResultMessage = Model.GetLocalizedString("Error_1603");
                        Model.Result = InstallBundleResult.Blocked;
                        Model.ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;
                        if (e is ResultEventArgs)
                        {
                                (e as ResultEventArgs).Result = Result.Error;
                        }

                        // The cast yields null when no window has been created or it is another
                        // Window type, and in that case only the display mode decides the
                        // shutdown.
                        InstallerUIWindow installerUIWindow = InstallerUIWindow as InstallerUIWindow;

                        // close the UI
                        if ((Display.Full != Model.Display) || ((installerUIWindow != null) && (installerUIWindow.IsOpen == false)))
                        {
                                Dispatcher.InvokeShutdown();
                        }

                        // Applied and Failed are set after the shutdown request, so they hold even
                        // after the dispatcher begins shutting down.
                        Model.State = InstallBundleState.Applied;
                        Model.Result = InstallBundleResult.Failed;
                }
                /// <summary>
                /// Passes this instance as the interaction service, together with the engine,
                /// command and OS wrappers, to the model. It must follow OnStartup or InitTest. Run
                /// calls it after ParseCMD, so the parser it passes on has already parsed the
                /// command line.
                /// </summary>
                protected virtual void InitializeModel()
                {
                        UWDInstallBundleContext installBundleContext = new UWDInstallBundleContext()
                        {
                                InteractionService = this,
                                EngineWrapper = EngineWrapper,
                                CommandWrapper = CommandWrapper,
                                Logger = m_logger,
                                CommandLineParser = m_cmdParser,
                                FileSystem = m_fileSystem,
                                XmlDocumentWrapperProvider = m_xmlDocumentWrapperProvider,
                                RegistryKeyWrapperProvider = m_registryKeyWrapperProvider,
                                OsSystem = m_osSystem,
                                PnPDevice = m_pnpDevice,
                                Win32ApiWrapper = m_win32ApiWrapper,
                                NotificationPopupProvider = m_notificationPopupProvider
                        };

                        Model.Init(installBundleContext);
                }
                /// <summary>
                /// Builds the real implementations of every dependency and a fresh model before the
                /// engine calls Run. The engine wrapper is created before the logger because the
                /// logger is given it.
                /// </summary>
                [ExcludeFromCodeCoverage]
                protected override void OnStartup(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.StartupEventArgs args)
                {
                        EngineWrapper = new BootstrapperUX.Models.EngineWrapper(this.Engine);
                        CommandWrapper = new BootstrapperUX.Models.CommandWrapper(this.Command);
                        BootstrapperUX.Models.BurnLogger logger = new BootstrapperUX.Models.BurnLogger();
                        logger.EngineWrapper = EngineWrapper;
                        m_logger = logger;
                        m_mutexWrapperProvider = new MutexWrapperProvider();
                        m_fileSystem = new FileSystem(new DirectoryInfoWrapper());
                        m_xmlDocumentWrapperProvider = new XmlDocumentWrapperProvider();
                        m_registryKeyWrapperProvider = new RegistryKeyWrapperProvider();
                        m_osSystem = new OsSystem();
                        m_pnpDevice = new PnPDevice();
                        m_wpfWrapper = new WpfWrapper();
                        m_win32ApiWrapper = new Win32ApiWrapper();
                        m_cmdParser = new CommandLineParser();
                        m_notificationPopupProvider = new NotificationPopupProvider();
                        Model = new BootstrapperUX.Models.UWDInstallBundle();

                        base.OnStartup(args);
                }
                /// <summary>
                /// Main thread of the application: set up, validate, lock, create the window,
                /// detect, pump messages, then shut down. Each early exit shows an error popup
                /// where full UI applies and calls ShutdownSequence with the code to report.
                /// </summary>
                protected override void Run()
                {
                        // Captured first because ShutdownSequence, ExceptionHandler and
                        // RunOnUIThread all use the static Dispatcher, and this is the thread
                        // later pumped by Dispatcher.Run.
                        Dispatcher = Dispatcher.CurrentDispatcher;

                        try
                        {
                                try
                                {
                                        m_logger.Log(LogLevel.Verbose, "Entry point of WiX - Run method");

                                        // Restricting DLL search happens before the composition
                                        // container loads any assembly. If it fails, the run quits
                                        // with install failure and no popup.
                                        if (m_win32ApiWrapper.SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_SYSTEM32) == false)
                                        {
                                                m_logger.Log(LogLevel.Error, $"Failed to set default DLL directories, error code");

                                                ShutdownSequence(ReturnCode.ERROR_INSTALL_FAILURE);

                                                return;
                                        }

                                        CompositionContainer compositionContainer = SetupCompositionContainer();

                                        // Parsing happens before InitializeModel, but its result
                                        // is acted on only after the configuration loads, so the
                                        // error path can use the model's localized strings and
                                        // display mode.
                                        CommandLineParserReturnCode status = ParseCMD();

                                        InitializeModel();

                                        // A Blocked result from LoadConfiguration shows its
                                        // message and exits with the model's own return code. A
                                        // plain false exits with install failure and no popup.
                                        bool loadConfiguration = Model.LoadConfiguration();
                                        if (Model.Result == InstallBundleResult.Blocked)
                                        {
                                                ShowErrorMessage();

                                                ShutdownSequence();

                                                return;
                                        }
                                        else if (!loadConfiguration)
                                        {
                                                ShutdownSequence(ReturnCode.ERROR_INSTALL_FAILURE);

                                                return;
                                        }

                                        if (CommandLineParserReturnCode.SUCCESS != status)
                                        {
                                                m_logger.Log(LogLevel.Error, "Failed to parse command line, error code: " + status.ToString());
                                                Model.ReturnCode = ReturnCode.ERROR_INVALID_COMMANDLINE;
                                                // The localized message receives the full argument
                                                // list, joined by spaces and placed on a new line,
                                                // through the Arguments parameter.
                                                Dictionary<string, string> parameters = new Dictionary<string, string>()
                                                {
                                                        { "Arguments", $"\r\n{String.Join(" ", Command.GetCommandLineArgs())}" }
                                                };
                                                Model.ResultMessage = Model.GetLocalizedString("Error_1605", parameters);

                                                ShowErrorMessage();

                                                ShutdownSequence(Model.ReturnCode);

                                                return;
                                        }

                                        // The lock name includes the bundle's WixBundleName
                                        // variable, the model's version and the bundle ID, so
                                        // different products or versions do not block each other.
                                        string mutexName = GenerateUniqueMutexName(EngineWrapper.GetStringVariable("WixBundleName"), Model.Version.ToString(), Model.BundleId);

                                        // A second instance with the same name fails here with
                                        // ERROR_INSTALL_ALREADY_RUNNING, before detection starts.
                                        if (GetSingletonMutex(mutexName) == false)
                                        {
                                                m_logger.Log(LogLevel.Error, "Unable to secure Bootstrapper mutex");

                                                Model.ReturnCode = ReturnCode.ERROR_INSTALL_ALREADY_RUNNING;
                                                Model.ResultMessage = Model.GetLocalizedString("Error_1618");

                                                ShowErrorMessage();

                                                ShutdownSequence(Model.ReturnCode);

                                                return;
                                        }

                                        // Launch conditions are skipped for Help and whenever the
                                        // model has already left the Idle state.
                                        if ((InstallBundleState.Idle == Model.State) && (LaunchAction.Help != Model.InstallAction))
                                        {
                                                Model.EvaluateLaunchConditions();
                                        }

                                        // The window is taken from MEF under the
                                        // "InstallerUIWindow" contract. EnsureHandle creates its
                                        // native window without showing it, so OpenUI later only
                                        // reveals it.
                                        InstallerUIWindow = compositionContainer.GetExportedValue<System.Windows.Window>("InstallerUIWindow");
                                        m_installerUIWindowHandle = new System.Windows.Interop.WindowInteropHelper(this.InstallerUIWindow).EnsureHandle();

                                        // Detect only starts detection. The callbacks above then
                                        // run while Dispatcher.Run pumps messages, and Run
                                        // continues past this point only after some path stops the
                                        // dispatcher.
                                        if (Model != null && Model.Result != InstallBundleResult.Blocked)
                                        {
                                                EngineWrapper.Detect();
                                                Dispatcher.Run();
                                        }
                                        else
                                        {
                                                ShowErrorMessage();
                                        }

                                        // Reached after the dispatcher exits. With no explicit
                                        // code, the model's ReturnCode becomes the exit code.
                                        ShutdownSequence();
                                }
                                catch (ReflectionTypeLoadException ex)
                                {
                                        // Type-load failures from the MEF catalog are expanded
                                        // into each loader exception's message, plus the fusion
                                        // log of any FileNotFoundException that has one, with a
                                        // blank line after each.
                                        StringBuilder sb = new StringBuilder();
                                        foreach (Exception exSub in ex.LoaderExceptions)
                                        {
                                                sb.AppendLine(exSub.Message);
                                                var exFileNotFound = exSub as FileNotFoundException;
                                                if (exFileNotFound != null)
                                                {
                                                        if (!String.IsNullOrEmpty(exFileNotFound.FusionLog))
                                                        {
                                                                sb.AppendLine("Fusion Log:");
                                                                sb.AppendLine(exFileNotFound.FusionLog);
                                                        }
                                                }
                                                sb.AppendLine();
                                        }
                                        string errorMessage = sb.ToString();

                                        m_logger.Log(LogLevel.Error, errorMessage);

                                        // Guarded because Model can still be null when the failure
                                        // comes early. The exit code is install failure either
                                        // way.
                                        if (Model != null)
                                        {
                                                Model.ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;
                                                Model.ResultMessage = Model.GetLocalizedString("Error_1603");

                                                ShowErrorMessage();
                                        }

                                        ShutdownSequence(ReturnCode.ERROR_INSTALL_FAILURE);
                                }
                                catch (Exception ex)
                                {
                                        m_logger.Log(LogLevel.Error, ex);

                                        if (Model != null)
                                        {
                                                Model.ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;
                                                Model.ResultMessage = Model.GetLocalizedString("Error_1603");

                                                ShowErrorMessage();
                                        }

                                        ShutdownSequence(ReturnCode.ERROR_INSTALL_FAILURE);
                                }
                        }
                        catch (Exception outerEx)
                        {
                                try
                                {
                                        // Only logging is attempted here, and an exception from it
                                        // is swallowed, so a failure inside the catch blocks
                                        // above, including ShutdownSequence, does not leave Run.
                                        m_logger.Log(LogLevel.Error, "Program threw an exception in catch");
                                        m_logger.Log(LogLevel.Error, outerEx);
                                }
                                catch
                                {
                                }
                        }
                }
                /// <summary>
                /// Only full UI shows a modal popup; silent and passive runs report through the
                /// return code and the log alone. An empty message falls back to the generic
                /// failure text.
                /// </summary>
                protected void ShowErrorMessage()
                {
                        if (Model != null && Model.Display == Display.Full)
                        {
                                string errorMessage = Model.ResultMessage;
                                if (string.IsNullOrEmpty(errorMessage))
                                {
                                        errorMessage = Model.GetLocalizedString("Error_1603");
                                }

                                var popup = m_notificationPopupProvider.GetNotificationPopup(Model, errorMessage, NotificationImages.Error, NotificationButtons.OK);

                                popup.ShowDialog();
                                popup.Close();
                        }
                }
                /// <summary>
                /// An explicit exitCode overrides the model's ReturnCode, and with neither the exit
                /// is SUCCESS. Example: ShutdownSequence(ERROR_INSTALL_FAILURE) exits with that
                /// code even if the model still says SUCCESS.
                /// </summary>
                protected void ShutdownSequence(ReturnCode? exitCode = null)
                {
                        ReturnCode returnCode = ReturnCode.SUCCESS;

                        if (Model != null)
                        {
                                returnCode = Model.ReturnCode;
                        }

                        // Asks every dispatcher frame, including the one started by
                        // Dispatcher.Run, to exit, so a call made during message processing lets
                        // Run's pump return.
                        Dispatcher.ExitAllFrames();

                        if (exitCode != null)
                        {
                                returnCode = exitCode.Value;
                        }

                        // A new delegate instance still removes the handler, because delegates
                        // compare equal by target and method.
                        AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(AppDomain_CurrentDomain_UnhandledException);

                        // Quit passes the code to the engine, and the mutex is released only after
                        // that call returns.
                        EngineWrapper.Quit((int)returnCode);

                        ReleaseSingletonMutex();
                }
                /// <summary>
                /// Registers the recognized switches and the lang value, then parses the arguments
                /// the engine passed. Registration happens on every call, and Run calls this once
                /// per parser.
                /// </summary>
                private CommandLineParserReturnCode ParseCMD()
                {
                        m_cmdParser.AddSwitch("debug", @"dbg|debug", @"Debug mode");
                        m_cmdParser.AddSwitch("fcode", "fcode", "Override install blocking mechanism");
                        m_cmdParser.AddSwitch("ignorereboot", "ignorereboot", "Ignore reboot");
                        m_cmdParser.AddSwitch("drymode", @"dry|drymode", @"Don't install/uninstall INFs");
                        m_cmdParser.AddSwitch("uninstallall", @"ua|uninstallall", @"Uninstall all, including INFs");
                        m_cmdParser.AddValue("lang", "lang", "Change installer language");

                        return m_cmdParser.Parse(CommandWrapper.GetCommandLineArgs());
                }
                /// <summary>
                /// Builds a container over this assembly and registers this instance as
                /// IUWDBootstrapper and IInteractionService, together with the WPF wrapper, so
                /// composed parts such as the installer window can import them.
                /// </summary>
                private CompositionContainer SetupCompositionContainer()
                {
                        CompositionContainer compositionContainer = new CompositionContainer(new AssemblyCatalog(Assembly.GetExecutingAssembly()));
                        AttributedModelServices.ComposeExportedValue<IUWDBootstrapper>(compositionContainer, this);
                        AttributedModelServices.ComposeExportedValue<IWpfWrapper>(compositionContainer, m_wpfWrapper);
                        AttributedModelServices.ComposeExportedValue<IInteractionService>(compositionContainer, this);

                        return compositionContainer;
                }
                /// <summary>
                /// Last-chance handler. It records the failure on the model, shows the popup in
                /// full UI and ends the engine run with install failure. Any exception raised while
                /// doing so is swallowed.
                /// </summary>
                [SecurityCritical]
                [HandleProcessCorruptedStateExceptions]
                [ExcludeFromCodeCoverage]
                private void AppDomain_CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
                {
                        try
                        {
                                m_logger.Log(LogLevel.Error, "UnhandledException: " + e.ExceptionObject.ToString());

                                if (Model != null)
                                {
                                        Model.ResultMessage = Model.GetLocalizedString("Error_1603");
                                        Model.Result = InstallBundleResult.Blocked;
                                        Model.ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;

                                        ShowErrorMessage();
                                }

                                ShutdownSequence(ReturnCode.ERROR_INSTALL_FAILURE);
                        }
                        catch (Exception)
                        {
                        }
                }
                /// <summary>
                /// CloseUI and OpenUI both go through RunOnUIThread, so they run on the dispatcher
                /// thread and do nothing once shutdown has begun.
                /// </summary>
                public void CloseUI()
                {
                        RunOnUIThread(() => { InstallerUIWindow.Close(); });
                }
                public void OpenUI()
                {
                        RunOnUIThread(() => { InstallerUIWindow.Show(); });
                }
                /// <summary>
                /// Runs body synchronously on the dispatcher thread and blocks the caller until it
                /// finishes. Once dispatcher shutdown has started, the body is dropped without
                /// notice.
                /// </summary>
                public void RunOnUIThread(Action body)
                {
                        if (!Dispatcher.HasShutdownStarted)
                        {
                                Dispatcher.Invoke(body);
                        }
                }
                /// <summary>
                /// Returns the handle created in Run, or IntPtr.Zero before the window exists.
                /// </summary>
                protected IntPtr GetMainWindowHandle()
                {
                        return m_installerUIWindowHandle;
                }
                /// <summary>
                /// Example: product " My App/X ", version "1.2.3" and bundle ID "B1" give
                /// Global\\UWD_BOOTSTRAPPER_COEX_LOCK_MY_APP_X_1_2_3_B1. Product is trimmed and
                /// upper-cased, and spaces and slashes become underscores; version dots become
                /// underscores.
                /// </summary>
                private string GenerateUniqueMutexName(string product, string version, string bundleId)
                {
                        string sLockName = UWDBOOTSTRAPPER_LOCK_NAME;

                        // If product or version is null, all instances share the base name and the
                        // bundle ID is not appended.
                        if ((product != null) && (version != null))
                        {
                                product = product.Trim().ToUpper().Replace(' ', '_').Replace('/', '_');
                                version = version.Trim().Replace('.', '_');

                                sLockName += $"_{product}_{version}_{bundleId}";
                        }

                        return sLockName;
                }
                /// <summary>
                /// Tries a non-blocking acquire up to numAttempts times. Only an exception waits
                /// two seconds before the next try; a plain false from WaitOne, meaning someone
                /// else holds the mutex, retries at once. With the default of 2 and another
                /// instance running, both attempts fail and the wrapper is disposed. A numAttempts
                /// of 0 never tries and returns false.
                /// </summary>
                private bool GetSingletonMutex(string mutexName, uint numAttempts = 2)
                {
                        bool success = false;
                        m_mutexWrapper = m_mutexWrapperProvider.GetMutexWrapper(false, mutexName);

                        for (int i = 1; i <= numAttempts; i++)
                        {
                                try
                                {
                                        success = m_mutexWrapper.WaitOne(0);
                                }
                                catch (Exception ex)
                                {
                                        m_logger.Log(LogLevel.Error, $"Exception on lock attempt #{i}: {ex}");
                                        success = false;
                                        m_osSystem.Sleep(2 * 1000);
                                }
                                if (success)
                                        break;
                        }
                        if (!success)
                        {
                                m_mutexWrapper.Dispose();
                                m_mutexWrapper = null;
                        }
                        return success;
                }
                /// <summary>
                /// Releases the ownership taken in GetSingletonMutex. A failure is only logged, and
                /// the reference is dropped either way, so a second call does nothing.
                /// </summary>
                private void ReleaseSingletonMutex()
                {
                        if (m_mutexWrapper != null)
                        {
                                try
                                {
                                        m_mutexWrapper.ReleaseMutex();
                                }
                                catch (Exception ex)
                                {
                                        m_logger.Log(LogLevel.Error, ex);
                                }

                                m_mutexWrapper = null;
                        }
                }
        }
}
