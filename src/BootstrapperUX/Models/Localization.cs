/*
 * Loads one locale's strings from a WiX localization file and returns them by id. The constructor
 * picks a locale folder and fills a private id-to-text table through ReadStrings. GetString and
 * IsRightToLeft only read what it chose. A constructed instance therefore always has both a table
 * and a LocaleId; if no strings file is found or reading fails, the constructor throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using CommonUtils.OsFiles.XmlDocumentWrapper;

namespace BootstrapperUX.Models
{
    // The strings of one locale, read from <folder>\<locale>\Strings.wxl (WiX localization form).
    public class Localization
    {
        /// <summary>
        /// Last locale tried, and the folder named in the exception when no candidate folder has a
        /// strings file.
        /// </summary>
        public const string DefaultLocaleId = "en-us";
        private const string m_stringsFileName = "Strings.wxl";
        private const string m_xmlNamespace = "http://schemas.microsoft.com/wix/2006/localization";
        private Dictionary<string, string> m_strings;

        // Takes the first of the requested locale, the user's UI culture and en-us for which strings exist.
        public Localization(string folder, string requestedLocaleId, IXmlDocumentWrapperProvider xmlDocumentWrapperProvider)
        {
            // Candidates are tried in order. Null or empty ids are skipped, and ids are
            // lowercased, so "fr-FR" looks in folder "fr-fr" and sets LocaleId to "fr-fr".
            foreach (string localeId in new[] { requestedLocaleId, CultureInfo.CurrentUICulture.Name, DefaultLocaleId })
            {
                if (string.IsNullOrEmpty(localeId))
                {
                    continue;
                }

                string path = Path.Combine(folder, localeId.ToLowerInvariant(), m_stringsFileName);
                if (File.Exists(path))
                {
                    LocaleId = localeId.ToLowerInvariant();
                    m_strings = ReadStrings(path, xmlDocumentWrapperProvider.GetXmlDocumentWrapper());
                    return;
                }
            }

            throw new FileNotFoundException("No strings found", Path.Combine(folder, DefaultLocaleId, m_stringsFileName));
        }

        public bool IsRightToLeft
        {
            // A new CultureInfo is built from LocaleId on every read.
            get { return new CultureInfo(LocaleId).TextInfo.IsRightToLeft; }
        }

        public string LocaleId { get; private set; }

        public string GetString(string id)
        {
            string value;
            // Returns null, not an exception, for an id the file did not define.
            return m_strings.TryGetValue(id, out value) ? value : null;
        }

        private static Dictionary<string, string> ReadStrings(string path, IXmlDocumentWrapper xmlDocWrapper)
        {
            xmlDocWrapper.Load(path, 1048576, DtdProcessing.Prohibit);
            XmlNamespaceManager namespaces = new XmlNamespaceManager(xmlDocWrapper.GetNameTable());
            // Only String elements under a WixLocalization root in this namespace are read;
            // elements with the same names outside it match nothing.
            namespaces.AddNamespace("l", m_xmlNamespace);

            Dictionary<string, string> strings = new Dictionary<string, string>();
            foreach (XmlNode node in xmlDocWrapper.SelectNodes("/l:WixLocalization/l:String", namespaces))
            {
                // A repeated Id keeps its last text.
                strings[node.Attributes["Id"].Value] = node.InnerText;
            }

            return strings;
        }
    }
}
