using System.Collections.Generic;
using System.Xml;
using CommonUtils.OsFiles.XmlDocumentWrapper;

namespace UWDBootstrapper_Common.InstalledPackages
{
	// InstalledPackages.xml: the record, kept in the bundle's cache folder, of the INF and MSI packages a bundle installed:
	// <InstalledPackages><INFPackage Id="..." Version="..." /><MSIPackage Id="..." Version="..." /></InstalledPackages>
	public class InstalledPackagesSettings
	{
		private IXmlDocumentWrapper m_xmlDocumentWrapper;

		public InstalledPackagesSettings(IXmlDocumentWrapper xmlDocumentWrapper)
		{
			m_xmlDocumentWrapper = xmlDocumentWrapper;
			InstalledINFPackages = new Dictionary<string, string>();
			InstalledMSIPackages = new Dictionary<string, string>();
		}

		// Package id -> installed version.
		public Dictionary<string, string> InstalledINFPackages { get; private set; }
		public Dictionary<string, string> InstalledMSIPackages { get; private set; }

		public void Load(string path)
		{
			m_xmlDocumentWrapper.Load(path, 1048576, DtdProcessing.Prohibit);
			ReadPackages("/InstalledPackages/INFPackage", InstalledINFPackages);
			ReadPackages("/InstalledPackages/MSIPackage", InstalledMSIPackages);
		}

		private void ReadPackages(string xpath, Dictionary<string, string> packages)
		{
			packages.Clear();
			foreach (XmlNode package in m_xmlDocumentWrapper.SelectNodes(xpath, new XmlNamespaceManager(m_xmlDocumentWrapper.GetNameTable())))
			{
				packages[package.Attributes["Id"].Value] = package.Attributes["Version"]?.Value;
			}
		}
	}
}
