/*
 * Contract for the install model shared by the bootstrapper and its UI. It exposes services and
 * configuration read-only, holds settable progress, result and user-answer state, and offers the
 * setup steps. UWDInstallBundle expects Init, then LoadConfiguration, before launch conditions,
 * package updates or planning.
 */
using System;
using System.Collections.Generic;
using CommonUtils.OsDebugLog;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using CommonUtils.OsRegistry;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using UWDBootstrapper_Common.InstalledPackages;

namespace UWDBootstrapper_Common
{
	public interface IUWDInstallBundle
	{
		IBundle Bundle { get; }
		BundleDefinition BundleDefinition { get; }
		string BundleId { get; }
		IUWDInstallBundlePaths BundlePaths { get; }
		IUWDBundleSettings BundleSettings { get; }
		ICommandWrapper CommandWrapper { get; }
		string CurrentPackage { get; set; }
		int CurrentProgress { get; set; }
		Display Display { get; }
		bool DowngradeEnabled { get; }
		bool DryMode { get; }
		IEngineWrapper EngineWrapper { get; }
		IFileSystem FileSystem { get; }
		bool GUIComponentMultiSelectionEnabled { get; }
		bool GUIShowFinalSummary { get; }
		bool GUIShowSummaryPopup { get; }
		bool GUIUninstallEnabled { get; }
		bool IgnoreReboot { get; }
		LaunchAction InstallAction { get; set; }
		InstalledPackagesSettings InstalledPackagesSettings { get; }
		IInteractionService InteractionService { get; }
		bool IsElevated { get; }
		bool IsInstalled { get; }
		ILogger Logger { get; }
		bool ModifyScreenEnabled { get; }
		INotificationPopupProvider NotificationPopupProvider { get; }
		string ProductName { get; }
		/// <summary>
		/// Null marks an open reboot question; in UWDInstallBundle, setting it to null blocks the
		/// setting thread until an answer arrives or the UI stops.
		/// </summary>
		bool? RebootAccepted { get; set; }
		bool RebootRequired { get; set; }
		IRegistryKeyWrapperProvider RegistryKeyWrapperProvider { get; }
		RelationType RelationType { get; set; }
		InstallBundleResult Result { get; set; }
		string ResultMessage { get; set; }
		ReturnCode ReturnCode { get; set; }
		InstallBundleState State { get; set; }
		/// <summary>
		/// In UWDInstallBundle, setting null also moves State to Planned.
		/// </summary>
		bool? SummaryAccepted { get; set; }
		bool UninstallAll { get; }
		RelatedOperation UpgradeAction { get; set; }
		Version Version { get; }
		IXmlDocumentWrapperProvider XmlDocumentWrapperProvider { get; }

		void ConfigurePackage(IPackage package);
		void EvaluateLaunchConditions();
		System.Windows.Forms.FlowDirection GetLocalizationFlowDirection();
		string GetLocalizedString(string id);
		/// <summary>
		/// Replaces each "[Key]" in the looked-up text with its value; a missing string stays null.
		/// </summary>
		string GetLocalizedString(string id, Dictionary<string, string> parameters);
		void Init(UWDInstallBundleContext context);
		bool LoadConfiguration();
		void Plan();
		string ResolveBurnVariables(string text);
		/// <summary>
		/// Sets the &lt;package id&gt;_Install variable for each package that is a selectable
		/// feature.
		/// </summary>
		void UpdatePackages();
	}
}
