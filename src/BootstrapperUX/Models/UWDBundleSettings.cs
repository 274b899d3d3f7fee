/*
 * Loads an installer settings XML file and turns its SetupFlags, Features and
 * UnsupportedAdapterList sections into properties, checking each value against the bundle
 * definition held by the shared model. ParseBundleSettings runs the steps in order: load the file,
 * read the flags, require the battery and OS flags, optionally read the feature list, validate the
 * collected features, then read the adapters. Most failures store a localized message in the
 * model's ResultMessage, log it and return false. The feature and adapter readers instead throw
 * when their section is absent. Feature names from the installation mode and from the explicit
 * list go into one set.
 */
using System;
using System.Collections.Generic;
using UWDBootstrapper_Common;
using CommonUtils.OsDebugLog;
using System.Xml;
using CommonUtils.OsFiles.XmlDocumentWrapper;

namespace BootstrapperUX.Models
{
    public class UWDBundleSettings : IUWDBundleSettings
    {
        /// <summary>
        /// These names match child element names under SetupFlags and also serve as placeholder
        /// keys in error messages; the OS version name is also used as an engine variable name.
        /// </summary>
        private const String INSTALLATION_MODE = "InstallationMode";
        private const String MIN_BATTERY_LEVEL = "MinBatteryLevel";
        private const String MIN_OS_VERSION = "MinSupportedOsVersion";
        /// <summary>
        /// Shared model that supplies the logger, localized strings, bundle definition and engine
        /// wrapper, and receives ResultMessage on failure.
        /// </summary>
        protected UWDInstallBundle m_model;

        /// <summary>
        /// Collections start empty so the parse methods can add to them directly, while the flag
        /// properties stay null until a valid value is read.
        /// </summary>
        public UWDBundleSettings(UWDInstallBundle model)
        {
            m_model = model;
            UnsupportedAdapters = new List<String>();
            Features = new HashSet<string>();
        }

        public HashSet<String> Features { get; set; }
        public String InstallationMode { get; set; }

        /// <summary>
        /// Null means the flag was absent or not yet parsed; ValidateSetupFlags reports it as
        /// missing.
        /// </summary>
        public int? MinBatteryLevel { get; set; }

        public Version MinSupportedOsVersion { get; set; }

        public List<String> UnsupportedAdapters { get; set; }

        /// <summary>
        /// Returns true only if every step passes. Flags are parsed before features because an
        /// InstallationMode flag seeds Features. ValidateFeatures runs even when multi-selection is
        /// off, so in that case the installation mode alone must supply at least one valid feature.
        /// </summary>
        public virtual bool ParseBundleSettings(String xmlFile)
        {
            IXmlDocumentWrapper xmlReader = m_model.XmlDocumentWrapperProvider.GetXmlDocumentWrapper();
            try
            {
                // With DTD processing prohibited, a document containing a DTD fails to load and
                // ends up in the catch below like any other load error.
                xmlReader.Load(xmlFile, 1048576, DtdProcessing.Prohibit);
            }
            catch (Exception ex)
            {
                m_model.Logger.Log(LogLevel.Error, ex);
                m_model.ResultMessage = m_model.GetLocalizedString("IDS_SETUP_XML_PARSE_FAIL");
                return false;
            }

            if (!ParseSetupFlags(xmlReader))
            {
                return false;
            }

            if (!ValidateSetupFlags())
            {
                return false;
            }

            // The Features section is read, and its absence throws, only when multi-selection is
            // enabled.
            if (m_model.GUIComponentMultiSelectionEnabled)
            {
                ParseFeatures(xmlReader);
            }

            if (!ValidateFeatures())
            {
                return false;
            }

            // Runs last and throws rather than returning false if the adapter section is absent.
            ParseUnsupportedAdapters(xmlReader);

            return true;
        }

        /// <summary>
        /// The leading "//" matches the path anywhere in the document and takes the first hit;
        /// repeated Feature texts collapse because Features is a set.
        /// </summary>
        protected virtual void ParseFeatures(IXmlDocumentWrapper xmlDocWrapper)
        {
            var featuresNode = xmlDocWrapper.SelectSingleNode("//UWDInstallerSettings/Features");
            if (featuresNode == null)
            {
                throw new ArgumentNullException("featuresNode");
            }

            foreach (XmlNode feature in featuresNode.SelectNodes("Feature"))
            {
                Features.Add(feature.InnerText);
            }
        }

        protected virtual bool ParseSetupFlags(IXmlDocumentWrapper xmlDocWrapper)
        {
            int minBatteryLevel;
            Version minSupportedOsVersion;
            var flagsNode = xmlDocWrapper.SelectSingleNode("//UWDInstallerSettings/SetupFlags");
            if (flagsNode == null)
            {
                m_model.ResultMessage = m_model.GetLocalizedString("IDS_SETUP_XML_MISSING_SETUP_FLAGS");
                m_model.Logger.Log(LogLevel.Error, m_model.ResultMessage);
                return false;
            }

            // Only direct children are visited. Unknown names, comments and text nodes fall
            // through the switch unhandled. A repeated battery or OS flag overwrites the earlier
            // value, and a repeated mode adds its features too.
            foreach (XmlNode flag in flagsNode.ChildNodes)
            {
                switch (flag.Name)
                {
                    case MIN_BATTERY_LEVEL:
                        // Accepts integers 0 to 100 inclusive: "85" is stored, while "101" or
                        // "abc" fails with the raw text placed in the message.
                        if (Int32.TryParse(flag.InnerText, out minBatteryLevel) && minBatteryLevel >= 0 && minBatteryLevel <= 100)
                        {
                            MinBatteryLevel = minBatteryLevel;
                        }
                        else
                        {
                            var errorDict = new Dictionary<String, String> { { MIN_BATTERY_LEVEL, flag.InnerText } };
                            m_model.ResultMessage = m_model.GetLocalizedString("IDS_SETUP_XML_ILLEGAL_MIN_BATTERY_LEVEL", errorDict);
                            m_model.Logger.Log(LogLevel.Error, m_model.ResultMessage);
                            return false;
                        }
                        break;
                    case MIN_OS_VERSION:
                        if (!Version.TryParse(flag.InnerText, out minSupportedOsVersion))
                        {
                            var errMessage = new Dictionary<String, String> { { MIN_OS_VERSION, flag.InnerText } };
                            m_model.ResultMessage = m_model.GetLocalizedString("IDS_SETUP_XML_ILLEGAL_MIN_SUPPORTED_OS", errMessage);
                            m_model.Logger.Log(LogLevel.Error, m_model.ResultMessage);
                            return false;
                        }

                        // The file may only raise the bundle's minimum. For example, a bundle
                        // minimum of 10.0.17763 against a file value of 10.0.16299 is rejected.
                        if (m_model.BundleDefinition.MinSupportedOsVersion > minSupportedOsVersion)
                        {
                            var errorDict = new Dictionary<String, String> { { MIN_OS_VERSION, m_model.BundleDefinition.MinSupportedOsVersion.ToString() } };
                            m_model.ResultMessage = m_model.GetLocalizedString("SETUP_XML_ILLEGAL_MIN_SUPPORTED_OS_VERSION", errorDict);
                            m_model.Logger.Log(LogLevel.Error, m_model.ResultMessage);
                            return false;
                        }

                        MinSupportedOsVersion = minSupportedOsVersion;
                        // Publishes the accepted version to the engine as a string variable.
                        m_model.EngineWrapper.SetStringVariable(MIN_OS_VERSION, MinSupportedOsVersion.ToString());
                        break;
                    case INSTALLATION_MODE:
                        String installationMode = flag.InnerText;
                        // The mode must be a key of the bundle's InstallationModes; the keys of
                        // its feature map are merged into Features.
                        if (m_model.BundleDefinition.InstallationModes.ContainsKey(installationMode))
                        {
                            InstallationMode = installationMode;
                            foreach (KeyValuePair<String, IInstallationModeFeature> entry in m_model.BundleDefinition.InstallationModes[installationMode].Features)
                            {
                                Features.Add(entry.Key);
                            }
                        }
                        else
                        {
                            var errorDict = new Dictionary<string, string>() { { INSTALLATION_MODE, flag.InnerText } };
                            m_model.ResultMessage = m_model.GetLocalizedString("IDS_SETUP_XML_INVALID_INSTALLATION_MODE", errorDict);
                            m_model.Logger.Log(LogLevel.Error, m_model.ResultMessage);
                            return false;
                        }
                        break;
                }
            }
            return true;
        }

        protected virtual void ParseUnsupportedAdapters(IXmlDocumentWrapper xmlDocWrapper)
        {
            var unsupportedAdaptersNode = xmlDocWrapper.SelectSingleNode("//UWDInstallerSettings/UnsupportedAdapterList");
            if (unsupportedAdaptersNode == null)
            {
                throw new ArgumentNullException("unsupportedAdaptersNode");
            }

            foreach (XmlNode adapter in unsupportedAdaptersNode.SelectNodes("Adapter"))
            {
                UnsupportedAdapters.Add(adapter.InnerText);
            }
        }

        /// <summary>
        /// Fails on an empty set, otherwise stops at the first name that is not a key of
        /// SelectableFeatures. These failures are only logged and leave ResultMessage unchanged.
        /// </summary>
        protected virtual bool ValidateFeatures()
        {
            if (Features.Count == 0)
            {
                m_model.Logger.Log(LogLevel.Error, "Feature list is empty");
                return false;
            }

            foreach (var feature in Features)
            {
                if (!m_model.BundleDefinition.SelectableFeatures.ContainsKey(feature))
                {
                    m_model.Logger.Log(LogLevel.Error, "Bundle definition doesn't contain the following feature: " + feature);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gathers the localized names of all missing flags so a single message lists them. For
        /// example, with both missing they are joined as "battery, OS" in the MissingInformation
        /// placeholder. InstallationMode is not required here.
        /// </summary>
        protected virtual bool ValidateSetupFlags()
        {
            var missingFlags = new List<string>();

            if (!MinBatteryLevel.HasValue)
            {
                missingFlags.Add(m_model.GetLocalizedString("IDS_SETUP_XML_MINIMUM_BATTERY_LEVEL"));
            }

            if (MinSupportedOsVersion == null)
            {
                missingFlags.Add(m_model.GetLocalizedString("IDS_SETUP_XML_MINIMUM_OS"));
            }

            if (missingFlags.Count != 0)
            {
                var missingInformation = String.Join(", ", missingFlags);
                var errorDict = new Dictionary<String, String> { { "MissingInformation", missingInformation } };
                m_model.ResultMessage = m_model.GetLocalizedString("IDS_SETUP_XML_MISSING_INFO", errorDict);
                m_model.Logger.Log(LogLevel.Error, m_model.ResultMessage);
                return false;
            }

            return true;
        }
    }
}
