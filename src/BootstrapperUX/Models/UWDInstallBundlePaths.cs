/*
 * Resolves the file system locations the bootstrapper UI needs: the package cache, the bundle log,
 * the bundle definition, the EULA, the settings file and the startup folder. Most paths are built
 * from WiX engine string variables read through the model's engine wrapper, or from the folder of
 * the executing assembly. EulaPath, SettingsPath and StartupPath keep a found path in a field, so
 * later reads skip the lookup. A null result is not kept and is searched for again on the next
 * read. SettingsPath reads StartupPath first, so it inherits StartupPath's dependence on the
 * install action.
 */
using System;
using UWDBootstrapper_Common;
using System.IO;
using System.Reflection;


namespace BootstrapperUX.Models
{
    public class UWDInstallBundlePaths : IUWDInstallBundlePaths
    {
        /// <summary>
        /// Lookup results stored for later reads; null means not yet found.
        /// </summary>
        private string m_eulaPath;
        private UWDInstallBundle m_model;
        private string m_settingsPath;
        private string m_startupPath;

        public UWDInstallBundlePaths(UWDInstallBundle model)
        {
            m_model = model;
            m_settingsPath = null;
        }

        public string BundleCachePath
        {
            // The bundle's own folder under the shared cache, named by its bundle id.
            get { return Path.Combine(CachePath, m_model.BundleId); }
        }

        public string BundleLogFile
        {
            get { return m_model.EngineWrapper.GetStringVariable("WixBundleLog"); }
        }

        public string BundleLogFolder
        {
            get { return Path.GetDirectoryName(BundleLogFile); }
        }

        public string CachePath
        {
            get { return Path.Combine(m_model.EngineWrapper.GetStringVariable("CommonAppDataFolder"), "Package Cache"); }
        }

        public string DefinitionPath
        {
            get { return Path.Combine(ModulePath, "BundleDefinition.xml"); }
        }

        public string EulaPath
        {
            get
            {
                if (m_eulaPath != null)
                {
                    return m_eulaPath;
                }

                // Tries ModulePath\EULA\<locale>\License.rtf first. For locale "fr-fr" that is
                // ...\EULA\fr-fr\License.rtf. If that file is absent, it falls back to the en-us
                // copy. If neither exists, the result is null and the lookup runs again on the
                // next read.
                string localeId = m_model.Localization.LocaleId;
                string newPath = Path.Combine(ModulePath, "EULA");
                newPath = Path.Combine(newPath, localeId);
                newPath = Path.Combine(newPath, "License.rtf");

                if (File.Exists(newPath))
                {
                    m_eulaPath = newPath;
                }
                else
                {
                    newPath = Path.Combine(ModulePath, "EULA\\en-us\\License.rtf");

                    if (File.Exists(newPath))
                    {
                        m_eulaPath = newPath;
                    }
                }

                return m_eulaPath;
            }
        }

        public string ModulePath
        {
            get
            {
                // The directory of this assembly's file is the base for DefinitionPath and
                // EulaPath.
                Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

                if (assembly == null)
                {
                    throw new ArgumentNullException("assembly");
                }

                return Path.GetDirectoryName(assembly.Location);
            }
        }

        public string PackagesCacheFilePath
        {
            get { return Path.Combine(BundleCachePath, "InstalledPackages.xml"); }
        }

        public string SettingsPath
        {
            get
            {
                if (m_settingsPath != null)
                {
                    return m_settingsPath;
                }

                string testPath;

                // First search the same location as the bundle for a setup.xml
                // If one's there, that's the one to take
                testPath = Path.Combine(StartupPath, "setup.xml");

                if (File.Exists(testPath))
                {
                    m_settingsPath = testPath;
                    return m_settingsPath;
                }

                // Only one source variable is tried. If WixBundleLastUsedSource exists,
                // WixBundleOriginalSource is never consulted, even when no setup.xml sits beside
                // the last used source.
                if (m_model.EngineWrapper.StringVariablesContains("WixBundleLastUsedSource"))
                {
                    // The variable holds a file path, so its directory is taken before setup.xml
                    // is appended.
                    testPath = Path.Combine(Path.GetDirectoryName(m_model.EngineWrapper.GetStringVariable("WixBundleLastUsedSource")), "setup.xml");

                    if (File.Exists(testPath))
                    {
                        m_settingsPath = testPath;
                        return m_settingsPath;
                    }
                }
                else if (m_model.EngineWrapper.StringVariablesContains("WixBundleOriginalSource"))

                {
                    testPath = Path.Combine(Path.GetDirectoryName(m_model.EngineWrapper.GetStringVariable("WixBundleOriginalSource")), "setup.xml");

                    if (File.Exists(testPath))
                    {
                        m_settingsPath = testPath;
                        return m_settingsPath;
                    }
                }

                // Nothing found; null is not stored, so the next read searches again.
                return null;
            }
        }

        public string StartupPath
        {
            get
            {
                if (m_startupPath != null)
                {
                    return m_startupPath;
                }


                // Uninstall always runs from the package cache
                if (m_model.InstallAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall)
                {
                    return BundleCachePath;
                }

                if (m_model.EngineWrapper.StringVariablesContains("WixBundleSourceProcessFolder"))
                {
                    m_startupPath = m_model.EngineWrapper.GetStringVariable("WixBundleSourceProcessFolder");
                }
                else
                {
                    // Reached when the action is not Uninstall and the engine has no source folder
                    // variable.
                    throw new ApplicationException("Unable to resolve Executable startup path.");
                }

                return m_startupPath;
            }
        }
    }
}
