/*
 * Reads the bootstrapper application data XML from the module folder and builds the Bundle model
 * from it: bundle-wide attributes, one package object per package element, and payloads attached
 * to their packages. ParseBootstrapperApplicationData loads the file through the model's XML
 * wrapper and, only when loading succeeds, calls ParseBundleFromXml. That method sets Bundle,
 * parses packages into a dictionary keyed by package id, and only then parses payloads, which look
 * packages up in that dictionary. The concrete type of each package comes from the selectable
 * feature with the same id in the model's bundle definition. Load failures are logged and reported
 * through ResultMessage, while a missing required element or attribute throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    internal class BootstrapperApplicationData
    {
        const string m_defaultFileName = "BootstrapperApplicationData.xml";
        /// <summary>
        /// Bound to the prefix "p" in every XPath query below, so elements in any other namespace
        /// are never matched.
        /// </summary>
        const string m_xmlNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
        /// <summary>
        /// Cached full path, built on first read of DefaultFile.
        /// </summary>
        string m_defaultFile;
        UWDInstallBundle m_model;

        public BootstrapperApplicationData(UWDInstallBundle model)
        {
            m_model = model;
        }

        // Properties
        public IBundle Bundle { get; protected set; }
        public string DefaultFile
        {
            get
            {
                // The path is combined only on the first read; after that the cached value is
                // returned, so later changes to ModulePath are not picked up.
                if (m_defaultFile == null)
                {
                    m_defaultFile = Path.Combine(m_model.BundlePaths.ModulePath, m_defaultFileName);
                }
                return m_defaultFile;
            }
        }

        /// <summary>
        /// Returns false only when loading the file throws. Exceptions raised while interpreting
        /// the loaded document, such as a missing properties element, a missing required attribute
        /// or a duplicate package id, are not caught here and reach the caller.
        /// </summary>
        public bool ParseBootstrapperApplicationData()
        {
            var xmlDocWrapper = m_model.XmlDocumentWrapperProvider.GetXmlDocumentWrapper();
            try
            {
                // DTD processing is requested as prohibited, so a document carrying a DTD is
                // expected to fail here and take the logged false path.
                xmlDocWrapper.Load(DefaultFile, 1048576, DtdProcessing.Prohibit);
            }
            catch (Exception ex)
            {
                // The exception is logged at error level and the user-facing result becomes the
                // localized parse-failure string before false is returned.
                m_model.Logger.Log(CommonUtils.OsDebugLog.LogLevel.Error, ex);
                m_model.ResultMessage = m_model.GetLocalizedString("IDS_SETUP_XML_PARSE_FAIL");
                return false;
            }
            ParseBundleFromXml(xmlDocWrapper);
            return true;
        }

        // Private functions
        bool? GetBoolAttribute(XmlNode node, string attributeName)
        {
            var value = GetStringAttribute(node, attributeName);
            // A missing attribute gives null, so callers can tell "absent" apart from "present but
            // not yes".
            if (value == null)
            {
                return null;
            }

            // Only the exact, case-sensitive value "yes" gives true; for example "Yes", "true" or
            // "1" all give false.
            return value.Equals("yes", StringComparison.InvariantCulture);
        }

        string GetStringAttribute(XmlNode node, string attributeName)
        {
            // The attribute is selected with the XPath "@name" relative to the given node; a
            // missing attribute gives null, while an empty attribute gives an empty string.
            var attr = node.SelectSingleNode("@" + attributeName);
            if (attr == null)
            {
                return null;
            }

            return attr.Value;
        }

        void ParseBundleFromXml(CommonUtils.OsFiles.XmlDocumentWrapper.IXmlDocumentWrapper xmlDocWrapper)
        {
            // Each call replaces Bundle with a fresh object, so attributes absent from the XML
            // keep the new object's defaults (PerMachine false, DisplayName null).
            Bundle = new Bundle();

            XmlNamespaceManager ns = new XmlNamespaceManager(xmlDocWrapper.GetNameTable());
            ns.AddNamespace("p", m_xmlNamespace);
            var bundlePropertiesNode = xmlDocWrapper.SelectSingleNode("/p:BootstrapperApplicationData/p:WixBundleProperties", ns);
            if (bundlePropertiesNode == null)
            {
                // Without the WixBundleProperties element nothing else is parsed and the exception
                // escapes ParseBootstrapperApplicationData.
                throw new Exception("Failed to select bundle information");
            }

            bool? perMachine = GetBoolAttribute(bundlePropertiesNode, "PerMachine");
            if (perMachine.HasValue)
            {
                Bundle.PerMachine = perMachine.Value;
            }

            var displayName = GetStringAttribute(bundlePropertiesNode, "DisplayName");
            if (displayName != null)
            {
                Bundle.DisplayName = displayName;
            }

            // Packages must be parsed before payloads because ParsePayloadsFromXml indexes
            // Bundle.Packages by each payload's package id.
            Bundle.Packages = ParsePackagesFromXml(xmlDocWrapper);
            ParsePayloadsFromXml(xmlDocWrapper);
        }

        /// <summary>
        /// Builds one package per WixPackageProperties element, keyed by its Package attribute; a
        /// duplicate id makes Dictionary.Add throw.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, IPackage> ParsePackagesFromXml(CommonUtils.OsFiles.XmlDocumentWrapper.IXmlDocumentWrapper xmlDocWrapper)
        {
            System.Collections.Generic.Dictionary<string, IPackage> packages = new System.Collections.Generic.Dictionary<string, IPackage>();
            XmlNamespaceManager namespaces = new XmlNamespaceManager(xmlDocWrapper.GetNameTable());
            namespaces.AddNamespace("p", m_xmlNamespace);
            var packageList = xmlDocWrapper.SelectNodes("/p:BootstrapperApplicationData/p:WixPackageProperties", namespaces);

            /*
             * For each WIX package, check if it is a selectable feature. If it is,
             * then use the Localization strings, otherwise use bootstrapperapplicationdata.xml.
             */
            foreach (XmlNode packageNode in packageList)
            {
                Package package = null;

                // The Package attribute is required; when it is missing the loop stops with
                // ArgumentNullException.
                var packageId = GetStringAttribute(packageNode, "Package") ?? throw new ArgumentNullException("id");
                ISelectableFeature correspondingFeature = null;
                // Linear scan that stops at the first feature whose Id equals the package id. Type
                // rules: SelectableFeatureInfExtension gives InfExtensionPackage, any other
                // SelectableFeatureInf gives InfComponentPackage, SelectableFeatureMsi gives
                // MsiPackage, SelectableFeatureExe gives ExePackage. A match of any other feature
                // type still records correspondingFeature but leaves package null.
                foreach (var keyValuePair in m_model.BundleDefinition.SelectableFeatures)
                {
                    var feature = keyValuePair.Value;
                    if (feature.Id == packageId)
                    {
                        if (feature is SelectableFeatureInf)
                        {
                            if (feature is SelectableFeatureInfExtension)
                            {
                                package = new InfExtensionPackage();
                            }
                            else
                            {
                                package = new InfComponentPackage();
                            }
                        }
                        else if (feature is SelectableFeatureMsi)
                        {
                            package = new MsiPackage();
                        }
                        else if (feature is SelectableFeatureExe)
                        {
                            package = new ExePackage();
                        }
                        correspondingFeature = feature;

                        break;
                    }
                }

                // With no matching feature, or a match of an unrecognised feature type, the
                // element becomes a base Package.
                if (package == null)
                {
                    package = new Package();
                }
                package.Id = packageId;

                /* 
                 * Selectable features hold the wanted display name for custom features, but
                 * bootstrapper application data holds the DisplayName for standard features such as MSI and EXE.
                 * For InfPackage, as they don't have a visible entry, just use the same as the selectable feature so
                 * both have to be defined. If the bootstrapper application data ever
                 * adds a localized name for INF packages, this could be dynamic too.
                 */
                if (!(package is InfPackage) && !(package is MsiPackage) && !(package is ExePackage))
                {
                    // Base packages need the DisplayName attribute, with Burn variables resolved.
                    // INF, MSI and EXE packages take the feature's LocalizedName instead, and
                    // correspondingFeature is always set there because those types are created
                    // only on a match.
                    var displayName = GetStringAttribute(packageNode, "DisplayName") ?? throw new ArgumentNullException("displayNameAttr");
                    package.DisplayName = m_model.ResolveBurnVariables(displayName);
                }
                else
                {
                    package.DisplayName = correspondingFeature.LocalizedName;
                }

                // Description is optional; when it is absent the property stays null.
                var description = GetStringAttribute(packageNode, "Description");
                if (description != null)
                {
                    package.Description = description;
                }

                // DisplayInternalUI is required; any present value other than "yes" means false.
                var displayInternalUI = GetBoolAttribute(packageNode, "DisplayInternalUI");
                if (!displayInternalUI.HasValue)
                {
                    throw new Exception("Failed to get DisplayInternalUI setting for package");
                }

                // LogPathVariable is optional
                var logPathVariable = GetStringAttribute(packageNode, "LogPathVariable");
                if (logPathVariable != null)
                {
                    package.LogPathVariable = logPathVariable;
                }

                package.DisplayInternalUI = displayInternalUI.Value;
                // Package.Id equals the dictionary key, so later lookups by payload package id
                // find this object.
                packages.Add(package.Id, package);
            }
            return packages;
        }

        /// <summary>
        /// Creates one payload per WixPayloadProperties element. Payloads with a Package attribute
        /// are appended to that package's Payloads list, and an id missing from Bundle.Packages
        /// makes the dictionary indexer throw. Payloads without a Package attribute are built but
        /// attached nowhere.
        /// </summary>
        void ParsePayloadsFromXml(CommonUtils.OsFiles.XmlDocumentWrapper.IXmlDocumentWrapper xmlDocWrapper)
        {
            XmlNamespaceManager namespaces = new XmlNamespaceManager(xmlDocWrapper.GetNameTable());
            namespaces.AddNamespace("p", m_xmlNamespace);
            var payloadList = xmlDocWrapper.SelectNodes("/p:BootstrapperApplicationData/p:WixPayloadProperties", namespaces);
            foreach (XmlNode payloadNode in payloadList)
            {
                Payload payload;

                string name = GetStringAttribute(payloadNode, "Name");
                string packageId = GetStringAttribute(payloadNode, "Package");
                IPackage package = null;
                if (packageId != null)
                {
                    package = Bundle.Packages[packageId];
                    // The extension test ignores case, so "Driver.INF" counts as an INF payload. A
                    // missing Name gives a null extension and therefore a plain Payload.
                    if (String.Compare(Path.GetExtension(name), ".inf", true, CultureInfo.InvariantCulture) == 0)
                    {
                        if (package is InfComponentPackage)
                        {
                            payload = new InfComponentPayload();
                        }
                        else if (package is InfExtensionPackage)
                        {
                            // Only extension payloads record InfPath, and it is the same string as
                            // Name.
                            payload = new InfExtensionPayload() { InfPath = name };
                        }
                        else
                        {
                            // An .inf file under a package that is neither an INF component nor an
                            // INF extension package gets the base InfPayload.
                            payload = new InfPayload();
                        }
                    }
                    else
                    {
                        payload = new Payload();
                    }
                }
                else
                {
                    payload = new Payload();
                }

                payload.Name = name;
                payload.Package = packageId;
                
                if (package != null)
                {
                    package.Payloads.Add(payload);
                }
            }
        }
    }
}
