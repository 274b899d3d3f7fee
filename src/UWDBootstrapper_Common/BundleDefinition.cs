/*
 * Plain data model that UWDInstallBundle.LoadBundleDefinition fills: UI and downgrade flags,
 * selectable features by id with optional groups, and installation modes holding per-mode feature
 * data. Feature kinds are told apart by subclass. Every constructor here creates its collections,
 * so a newly built instance has empty, non-null collections.
 */
using System;
using System.Collections.Generic;

namespace UWDBootstrapper_Common
{
	public class BundleDefinition
	{
		public BundleDefinition()
		{
			SelectableFeatures = new Dictionary<string, ISelectableFeature>();
			InstallationModes = new Dictionary<string, InstallationMode>();
		}

		public bool DowngradeEnabled { get; set; }
		public bool GUIComponentMultiSelectionEnabled { get; set; }
		public bool GUIShowFinalSummary { get; set; }
		public bool GUIShowSummaryPopup { get; set; }
		public bool GUIUninstallEnabled { get; set; }
		public Dictionary<string, InstallationMode> InstallationModes { get; set; }
		/// <summary>
		/// Required when loaded: parsed from the root's MinSupportedOsVersion attribute.
		/// </summary>
		public Version MinSupportedOsVersion { get; set; }
		public bool ModifyScreenEnabled { get; set; }
		// In definition order: the views bind their check boxes by index.
		public Dictionary<string, ISelectableFeature> SelectableFeatures { get; set; }
	}

	public interface ISelectableFeature
	{
		string Id { get; set; }
		string LocalizedDescription { get; set; }
		string LocalizedName { get; set; }
		SelectableFeaturesGroup SelectableFeaturesGroup { get; set; }
	}

	/// <summary>
	/// Shared fields of every feature kind; only the subclasses are instantiated.
	/// </summary>
	public abstract class SelectableFeature : ISelectableFeature
	{
		public string Id { get; set; }
		public string LocalizedDescription { get; set; }
		public string LocalizedName { get; set; }
		public SelectableFeaturesGroup SelectableFeaturesGroup { get; set; }
	}

	public class SelectableFeatureInf : SelectableFeature
	{
		public SelectableFeatureInf()
		{
			Files = new List<string>();
		}

		/// <summary>
		/// Raw attribute text; null when the attribute is absent.
		/// </summary>
		public string CleanUninstallCatPatterns { get; set; }
		public string CleanUninstallClassGuids { get; set; }
		public List<string> Files { get; set; }
	}

	/// <summary>
	/// Derives from SelectableFeatureInf, so type tests for INF features also match it, and it
	/// carries the same file list and clean-uninstall values.
	/// </summary>
	public class SelectableFeatureInfExtension : SelectableFeatureInf
	{
	}

	public class SelectableFeatureMsi : SelectableFeature
	{
	}

	public class SelectableFeatureExe : SelectableFeature
	{
	}

	public class SelectableFeaturesGroup
	{
		public string Id { get; set; }
		public string LocalizedDescription { get; set; }
		public string LocalizedName { get; set; }
	}

	public class InstallationMode
	{
		public InstallationMode()
		{
			Features = new Dictionary<string, IInstallationModeFeature>();
		}

		// Keyed by package id.
		public Dictionary<string, IInstallationModeFeature> Features { get; set; }
		public string Id { get; set; }
	}

	public interface IInstallationModeFeature
	{
	}

	/// <summary>
	/// Mode entry for non-MSI features, which carry no per-mode data.
	/// </summary>
	public class InstallationModeFeature : IInstallationModeFeature
	{
	}

	public class InstallationModeFeatureMsi : InstallationModeFeature
	{
		public InstallationModeFeatureMsi()
		{
			MsiFeatures = new List<string>();
		}

		// The MSI feature ids installed in this mode.
		public List<string> MsiFeatures { get; set; }
	}
}
