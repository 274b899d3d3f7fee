/*
 * Holds the installer's state and configuration, raising change notifications through Prism's
 * SetProperty. Init must run first: it stores the services from the context, builds the paths and
 * settings objects, and reads switches and Burn variables. LoadConfiguration then reads the
 * localization, the bundle definition XML, the bootstrapper application data, the bundle settings
 * and the installed-packages record. EvaluateLaunchConditions and UpdatePackages rely on the
 * settings and the Bundle it fills. Setting RebootAccepted to null blocks the setting thread until
 * another thread gives an answer or the UI stops running queued work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using CommonUtils.OsCommandLine;
using CommonUtils.OsDebugLog;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using CommonUtils.OsRegistry;
using CommonUtils.OsSystem;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Prism.Mvvm;
using UWDBootstrapper_Common;
using UWDBootstrapper_Common.InstalledPackages;
using LogLevel = CommonUtils.OsDebugLog.LogLevel;

namespace BootstrapperUX.Models
{
    public class UWDInstallBundle : BindableBase, IUWDInstallBundle
    {
        /// <summary>
        /// Length of each wait in WaitForRebootAnswer; after every timeout a probe is sent to the
        /// UI thread.
        /// </summary>
        private const int REBOOT_ANSWER_POLL_MILLISECONDS = 250;
        /// <summary>
        /// Unsignaled while a reboot question is open: it is reset when RebootAccepted is set to
        /// null and set when an answer is given.
        /// </summary>
        private readonly ManualResetEvent m_rebootAnswered = new ManualResetEvent(false);
        private ICommandLineParser m_commandLineParser;
        private string m_currentPackage;
        private int m_currentProgress;
        private LaunchAction m_installAction;
        private bool m_overrideLaunchConditions;
        private IOsSystem m_osSystem;
        private IPnPDevice m_pnpDevice;
        /// <summary>
        /// Null until an answer is given, and again while a new reboot question waits.
        /// </summary>
        private bool? m_rebootAccepted;
        private bool m_rebootRequired;
        private RelationType m_relationType;
        private InstallBundleResult m_result;
        private string m_resultMessage;
        private ReturnCode m_returnCode;
        private InstallBundleState m_state;
        /// <summary>
        /// Null until a summary answer is set.
        /// </summary>
        private bool? m_summaryAccepted;
        private RelatedOperation m_upgradeAction;

        public UWDInstallBundle()
        {
            // Starts with an empty definition, so the flags read through from it are false until
            // LoadBundleDefinition replaces it.
            BundleDefinition = new BundleDefinition();
        }

        public IBundle Bundle { get; private set; }
        public BundleDefinition BundleDefinition { get; private set; }
        public string BundleId { get; private set; }
        public IUWDInstallBundlePaths BundlePaths { get; private set; }
        public IUWDBundleSettings BundleSettings { get; private set; }
        public ICommandWrapper CommandWrapper { get; private set; }
        public Display Display { get; private set; }
        /// <summary>
        /// These flags read through from whichever BundleDefinition is current; replacing the
        /// definition raises no change notification for them.
        /// </summary>
        public bool DowngradeEnabled => BundleDefinition.DowngradeEnabled;
        public bool DryMode { get; private set; }
        public IEngineWrapper EngineWrapper { get; private set; }
        public IFileSystem FileSystem { get; private set; }
        public bool GUIComponentMultiSelectionEnabled => BundleDefinition.GUIComponentMultiSelectionEnabled;
        public bool GUIShowFinalSummary => BundleDefinition.GUIShowFinalSummary;
        public bool GUIShowSummaryPopup => BundleDefinition.GUIShowSummaryPopup;
        public bool GUIUninstallEnabled => BundleDefinition.GUIUninstallEnabled;
        public bool IgnoreReboot { get; private set; }
        public InstalledPackagesSettings InstalledPackagesSettings { get; private set; }
        public IInteractionService InteractionService { get; private set; }
        public bool IsElevated { get; private set; }
        public bool IsInstalled { get; private set; }
        public Localization Localization { get; private set; }
        public ILogger Logger { get; private set; }
        public bool ModifyScreenEnabled => BundleDefinition.ModifyScreenEnabled;
        public INotificationPopupProvider NotificationPopupProvider { get; private set; }
        public string ProductName { get; private set; }
        public IRegistryKeyWrapperProvider RegistryKeyWrapperProvider { get; private set; }
        public bool UninstallAll { get; private set; }
        public Version Version { get; private set; }
        public IXmlDocumentWrapperProvider XmlDocumentWrapperProvider { get; private set; }

        public string CurrentPackage
        {
            get => m_currentPackage;
            // SetProperty stores and notifies only when the value differs, so setting the same
            // package again raises nothing.
            set => SetProperty(ref m_currentPackage, value);
        }

        public int CurrentProgress
        {
            get => m_currentProgress;
            set => SetProperty(ref m_currentProgress, value);
        }

        public LaunchAction InstallAction
        {
            get => m_installAction;
            set => SetProperty(ref m_installAction, value);
        }

        // Setting null asks the user (engine thread) and waits for FinalizeViewModel.Finish's answer,
        // or for the window to close, so the engine is never left waiting.
        public bool? RebootAccepted
        {
            get => m_rebootAccepted;
            set
            {
                if (value == null)
                {
                    // Reset comes first so that a signal left from an earlier answer cannot end
                    // the new wait at once. If RebootAccepted is already null, SetProperty raises
                    // no notification, yet the setter still waits.
                    m_rebootAnswered.Reset();
                    SetProperty(ref m_rebootAccepted, value);
                    WaitForRebootAnswer();
                }
                else
                {
                    // The answer is stored before the event is set, so the released thread reads
                    // it and not the old null.
                    SetProperty(ref m_rebootAccepted, value);
                    m_rebootAnswered.Set();
                }
            }
        }

        public bool RebootRequired
        {
            get => m_rebootRequired;
            set => SetProperty(ref m_rebootRequired, value);
        }

        public RelationType RelationType
        {
            get => m_relationType;
            set => SetProperty(ref m_relationType, value);
        }

        public InstallBundleResult Result
        {
            get => m_result;
            set => SetProperty(ref m_result, value);
        }

        public string ResultMessage
        {
            get => m_resultMessage;
            set => SetProperty(ref m_resultMessage, value);
        }

        public ReturnCode ReturnCode
        {
            get => m_returnCode;
            set => SetProperty(ref m_returnCode, value);
        }

        public InstallBundleState State
        {
            get => m_state;
            set => SetProperty(ref m_state, value);
        }

        // Setting null asks the question: State moves to Planned, the window shows the summary and sets the
        // answer on the UI thread before this setter returns.
        public bool? SummaryAccepted
        {
            get => m_summaryAccepted;
            set
            {
                // Setting null also moves State to Planned; a non-null answer leaves State as it
                // is. If State is already Planned, no State change is announced.
                SetProperty(ref m_summaryAccepted, value);
                if (value == null)
                {
                    State = InstallBundleState.Planned;
                }
            }
        }

        public RelatedOperation UpgradeAction
        {
            get => m_upgradeAction;
            set => SetProperty(ref m_upgradeAction, value);
        }

        /// <summary>
        /// Only packages whose id is a selectable feature get a variable. Example: for package Drv
        /// on an Install, with Drv in the settings' features, Drv_Install becomes 1; on an
        /// Uninstall, or if Drv is not selected, it becomes 0. Other packages keep whatever the
        /// engine holds.
        /// </summary>
        public void ConfigurePackage(IPackage package)
        {
            if (BundleDefinition.SelectableFeatures.ContainsKey(package.Id))
            {
                EngineWrapper.SetNumericVariable(package.Id + "_Install", (InstallAction != LaunchAction.Uninstall) && BundleSettings.Features.Contains(package.Id) ? 1 : 0);
            }
        }

        public void EvaluateLaunchConditions()
        {
            // Each check adds at most one localized line, and no check stops the others, so
            // battery, OS and adapter problems are reported together.
            List<string> findings = new List<string>();

            // The battery check applies only when a minimum is set and the machine runs on
            // battery. With a minimum of 30 and a level of 25, the line is added with
            // [MinBatteryLevel] replaced by "30".
            if (BundleSettings.MinBatteryLevel.HasValue && m_osSystem.IsRunningOnBattery() && m_osSystem.GetBatteryLevel() < BundleSettings.MinBatteryLevel.Value)
            {
                findings.Add(GetLocalizedString("IDS_LaunchCondition_Battery", new Dictionary<string, string> { { "MinBatteryLevel", BundleSettings.MinBatteryLevel.Value.ToString() } }));
            }

            if (BundleSettings.MinSupportedOsVersion != null && m_osSystem.GetOsVersion() < BundleSettings.MinSupportedOsVersion)
            {
                findings.Add(GetLocalizedString("IDS_LaunchCondition_OsVersion", new Dictionary<string, string> { { "MinSupportedOsVersion", BundleSettings.MinSupportedOsVersion.ToString() } }));
            }

            // Hardware ids are matched by case-insensitive prefix. The loop stops at the first
            // match, so several unsupported adapters give one line and one log entry.
            foreach (string hardwareId in m_pnpDevice.GetPresentHardwareIds())
            {
                if (BundleSettings.UnsupportedAdapters.Any(adapter => hardwareId.StartsWith(adapter, StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.Log(LogLevel.Warning, "Unsupported adapter present: " + hardwareId);
                    findings.Add(GetLocalizedString("IDS_LaunchCondition_UnsupportedAdapter"));
                    break;
                }
            }

            // With no findings, Result, ReturnCode and ResultMessage are left untouched.
            if (findings.Count == 0)
            {
                return;
            }

            string message = string.Join(Environment.NewLine, findings);
            // With the fcode switch, the findings are only logged and nothing is blocked.
            if (m_overrideLaunchConditions)
            {
                Logger.Log(LogLevel.Warning, "Launch conditions overridden by fcode: " + message);
                return;
            }

            Logger.Log(LogLevel.Error, "Launch conditions not met: " + message);
            // The method itself stops nothing; callers see the block through Result being Blocked.
            ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;
            ResultMessage = message;
            Result = InstallBundleResult.Blocked;
        }

        public System.Windows.Forms.FlowDirection GetLocalizationFlowDirection()
        {
            // Needs Localization, so call this only after LoadConfiguration has loaded it.
            return Localization.IsRightToLeft ? System.Windows.Forms.FlowDirection.RightToLeft : System.Windows.Forms.FlowDirection.LeftToRight;
        }

        public string GetLocalizedString(string id)
        {
            // Null before LoadConfiguration has set Localization, or when the id is not defined.
            return Localization?.GetString(id);
        }

        public string GetLocalizedString(string id, Dictionary<string, string> parameters)
        {
            string text = GetLocalizedString(id);
            // A missing string is returned as null, without substitution. Each "[Key]" occurrence
            // is replaced by its value: "Below [MinBatteryLevel]%" with MinBatteryLevel "30" gives
            // "Below 30%".
            if (text != null)
            {
                foreach (KeyValuePair<string, string> parameter in parameters)
                {
                    text = text.Replace("[" + parameter.Key + "]", parameter.Value);
                }
            }

            return text;
        }

        public void Init(UWDInstallBundleContext context)
        {
            EngineWrapper = context.EngineWrapper;
            CommandWrapper = context.CommandWrapper;
            Logger = context.Logger;
            FileSystem = context.FileSystem;
            XmlDocumentWrapperProvider = context.XmlDocumentWrapperProvider;
            RegistryKeyWrapperProvider = context.RegistryKeyWrapperProvider;
            NotificationPopupProvider = context.NotificationPopupProvider;
            InteractionService = context.InteractionService;
            m_commandLineParser = context.CommandLineParser;
            m_osSystem = context.OsSystem;
            m_pnpDevice = context.PnPDevice;

            // Built after the services above are stored, each with this model passed in.
            BundlePaths = new UWDInstallBundlePaths(this);
            BundleSettings = new UWDBundleSettings(this);

            Display = CommandWrapper.GetDisplay();
            InstallAction = CommandWrapper.GetAction();
            // The fcode switch makes EvaluateLaunchConditions log failed conditions instead of
            // blocking.
            IgnoreReboot = m_commandLineParser.IsSwitchSet("ignorereboot");
            DryMode = m_commandLineParser.IsSwitchSet("drymode");
            UninstallAll = m_commandLineParser.IsSwitchSet("uninstallall");
            m_overrideLaunchConditions = m_commandLineParser.IsSwitchSet("fcode");

            ProductName = EngineWrapper.GetStringVariable("WixBundleName");
            Version = EngineWrapper.GetVersionVariable("WixBundleVersion");
            // BundleId is taken from the bundle's provider key.
            BundleId = EngineWrapper.GetStringVariable("WixBundleProviderKey");
            // Missing numeric variables read as 0, so an absent WixBundleInstalled or
            // WixBundleElevated counts as false.
            IsInstalled = GetNumericVariableOrZero("WixBundleInstalled") == 1;
            IsElevated = GetNumericVariableOrZero("WixBundleElevated") == 1;
        }

        public bool LoadConfiguration()
        {
            try
            {
                // Localization loads first because LoadBundleDefinition looks up feature and group
                // names through GetLocalizedString. The lang value is the first locale tried.
                Localization = new Localization(Path.Combine(BundlePaths.ModulePath, "Localization"), m_commandLineParser.GetValue("lang"), XmlDocumentWrapperProvider);
                Logger.Log(LogLevel.Verbose, "Localization: " + Localization.LocaleId);

                LoadBundleDefinition();

                BootstrapperApplicationData bootstrapperApplicationData = new BootstrapperApplicationData(this);
                // The || short-circuits, so bundle settings are not parsed when the application
                // data fails. Result becomes Blocked only if a ResultMessage is present; otherwise
                // the caller just gets false.
                if (!bootstrapperApplicationData.ParseBootstrapperApplicationData() || !BundleSettings.ParseBundleSettings(BundlePaths.SettingsPath))
                {
                    if (!string.IsNullOrEmpty(ResultMessage))
                    {
                        ReturnCode = ReturnCode.ERROR_INSTALL_FAILURE;
                        Result = InstallBundleResult.Blocked;
                    }

                    return false;
                }

                // Bundle is assigned only on success, so after a failure it stays as it was.
                Bundle = bootstrapperApplicationData.Bundle;
                LoadInstalledPackagesSettings();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as no strings file or malformed XML, is logged and turned
                // into false without setting Result.
                Logger.Log(LogLevel.Error, ex);
                return false;
            }
        }

        public void Plan()
        {
            EngineWrapper.Plan(InstallAction);
        }

        public string ResolveBurnVariables(string text)
        {
            // Burn replaces [Variable] references in the text with variable values.
            return EngineWrapper.FormatString(text);
        }

        public void UpdatePackages()
        {
            // Requires Bundle from a successful LoadConfiguration.
            foreach (IPackage package in Bundle.Packages.Values)
            {
                ConfigurePackage(package);
            }
        }

        private static bool GetYesAttribute(XmlNode node, string name)
        {
            // Only the exact lowercase value "yes" is true; a missing attribute or "Yes" is false.
            return node.Attributes[name]?.Value == "yes";
        }

        private long GetNumericVariableOrZero(string variable)
        {
            return EngineWrapper.NumericVariablesContains(variable) ? EngineWrapper.GetNumericVariable(variable) : 0;
        }

        // BundleDefinition.xml: the selectable features with their groups, the installation modes and the UI switches.
        private void LoadBundleDefinition()
        {
            IXmlDocumentWrapper xmlDocWrapper = XmlDocumentWrapperProvider.GetXmlDocumentWrapper();
            xmlDocWrapper.Load(BundlePaths.DefinitionPath, 1048576, DtdProcessing.Prohibit);
            // A document without a BundleDefinition root throws XmlException; a missing or
            // malformed MinSupportedOsVersion attribute also throws.
            XmlNode root = xmlDocWrapper.SelectSingleNode("/BundleDefinition") ?? throw new XmlException("BundleDefinition element missing");

            // The new definition is built in full and assigned at the end, so a throw anywhere
            // leaves the previous BundleDefinition in place.
            BundleDefinition definition = new BundleDefinition()
            {
                MinSupportedOsVersion = Version.Parse(root.Attributes["MinSupportedOsVersion"].Value),
                GUIUninstallEnabled = GetYesAttribute(root, "GUIUninstallEnabled"),
                GUIComponentMultiSelectionEnabled = GetYesAttribute(root, "GUIComponentMultiSelectionEnabled"),
                GUIShowSummaryPopup = GetYesAttribute(root, "GUIShowSummaryPopup"),
                GUIShowFinalSummary = GetYesAttribute(root, "GUIShowFinalSummary"),
                ModifyScreenEnabled = GetYesAttribute(root, "ModifyScreenEnabled"),
                DowngradeEnabled = GetYesAttribute(root, "DowngradeEnabled")
            };

            // Groups are read first so that features can reference them; a duplicate group id
            // makes Add throw.
            Dictionary<string, SelectableFeaturesGroup> groups = new Dictionary<string, SelectableFeaturesGroup>();
            foreach (XmlNode node in root.SelectNodes("SelectableFeaturesGroups/SelectableFeaturesGroup"))
            {
                // Name and Description attributes hold string ids resolved through Localization;
                // an undefined id gives a null text.
                SelectableFeaturesGroup group = new SelectableFeaturesGroup()
                {
                    Id = node.Attributes["Id"].Value,
                    LocalizedName = GetLocalizedString(node.Attributes["Name"].Value),
                    LocalizedDescription = GetLocalizedString(node.Attributes["Description"].Value)
                };
                groups.Add(group.Id, group);
            }

            foreach (XmlNode node in root.SelectNodes("SelectableFeatures/*"))
            {
                SelectableFeature feature;
                switch (node.Name)
                {
                    case "InfFeature":
                        feature = new SelectableFeatureInf();
                        break;
                    case "InfExtensionFeature":
                        feature = new SelectableFeatureInfExtension();
                        break;
                    case "MsiFeature":
                        feature = new SelectableFeatureMsi();
                        break;
                    case "ExeFeature":
                        feature = new SelectableFeatureExe();
                        break;
                    default:
                        // An unknown element name under SelectableFeatures stops the whole load.
                        throw new XmlException("Unknown selectable feature kind: " + node.Name);
                }

                feature.Id = node.Attributes["Id"].Value;
                feature.LocalizedName = GetLocalizedString(node.Attributes["Name"].Value);
                feature.LocalizedDescription = GetLocalizedString(node.Attributes["Description"].Value);
                string groupId = node.Attributes["Group"]?.Value;
                if (groupId != null)
                {
                    // A Group id not defined above throws KeyNotFoundException; features without a
                    // Group attribute have no group.
                    feature.SelectableFeaturesGroup = groups[groupId];
                }

                // SelectableFeatureInfExtension derives from SelectableFeatureInf, so both
                // InfFeature and InfExtensionFeature elements get the clean-uninstall attributes
                // and the File list.
                if (feature is SelectableFeatureInf infFeature)
                {
                    infFeature.CleanUninstallCatPatterns = node.Attributes["CleanUninstallCatPatterns"]?.Value;
                    infFeature.CleanUninstallClassGuids = node.Attributes["CleanUninstallClassGuids"]?.Value;
                    foreach (XmlNode file in node.SelectNodes("File"))
                    {
                        infFeature.Files.Add(file.InnerText);
                    }
                }

                // A duplicate feature id makes Add throw.
                definition.SelectableFeatures.Add(feature.Id, feature);
            }

            foreach (XmlNode node in root.SelectNodes("InstallationModes/InstallationMode"))
            {
                InstallationMode mode = new InstallationMode() { Id = node.Attributes["Id"].Value };
                foreach (XmlNode featureNode in node.SelectNodes("Feature"))
                {
                    string featureId = featureNode.Attributes["Id"].Value;
                    InstallationModeFeature modeFeature = new InstallationModeFeature();
                    // Each mode feature id must name a feature defined above, or the lookup
                    // throws. MSI features carry the MsiFeature names listed for this mode; other
                    // kinds get a plain entry.
                    if (definition.SelectableFeatures[featureId] is SelectableFeatureMsi)
                    {
                        InstallationModeFeatureMsi msiModeFeature = new InstallationModeFeatureMsi();
                        foreach (XmlNode msiFeature in featureNode.SelectNodes("MsiFeature"))
                        {
                            msiModeFeature.MsiFeatures.Add(msiFeature.InnerText);
                        }

                        modeFeature = msiModeFeature;
                    }

                    mode.Features.Add(featureId, modeFeature);
                }

                definition.InstallationModes.Add(mode.Id, mode);
            }

            BundleDefinition = definition;
        }

        // InstalledPackages.xml in the bundle's cache folder: what this bundle installed before.
        private void LoadInstalledPackagesSettings()
        {
            // Cleared first, so a missing or unreadable file leaves null rather than an earlier
            // record.
            InstalledPackagesSettings = null;
            if (!File.Exists(BundlePaths.PackagesCacheFilePath))
            {
                return;
            }

            try
            {
                InstalledPackagesSettings settings = new InstalledPackagesSettings(XmlDocumentWrapperProvider.GetXmlDocumentWrapper());
                settings.Load(BundlePaths.PackagesCacheFilePath);
                InstalledPackagesSettings = settings;
            }
            catch (Exception ex)
            {
                // Parse errors are logged at Information level and not rethrown, leaving
                // InstalledPackagesSettings null.
                Logger.Log(LogLevel.Information, "Failed to parse installed packages settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns when an answer arrives or when the UI thread no longer runs queued work. After
        /// each 250 ms timeout, windowOpen is cleared and a probe that sets it back is sent to the
        /// UI thread. windowOpen is checked before the next wait, so the loop goes on only if the
        /// probe has run by then. Leaving this way keeps RebootAccepted null.
        /// </summary>
        private void WaitForRebootAnswer()
        {
            bool windowOpen = true;
            while (windowOpen && !m_rebootAnswered.WaitOne(REBOOT_ANSWER_POLL_MILLISECONDS))
            {
                // A closed window's dispatcher runs nothing more.
                windowOpen = false;
                InteractionService.RunOnUIThread(() => { windowOpen = true; });
            }
        }
    }
}
