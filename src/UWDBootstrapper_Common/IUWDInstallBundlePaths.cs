/*
 * Locations of the bundle's cache, log, definition, EULA, module folder, installed-packages record
 * and settings.
 */
namespace UWDBootstrapper_Common
{
	public interface IUWDInstallBundlePaths
	{
		string BundleCachePath { get; }
		string BundleLogFile { get; }
		string BundleLogFolder { get; }
		string CachePath { get; }
		string DefinitionPath { get; }
		string EulaPath { get; }
		string ModulePath { get; }
		string PackagesCacheFilePath { get; }
		string SettingsPath { get; }
	}
}
