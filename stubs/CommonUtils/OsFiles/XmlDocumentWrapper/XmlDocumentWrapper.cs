// Stand-in for the CommonUtils library's OsFiles.XmlDocumentWrapper part: wrapper over System.Xml.XmlDocument.
using System.Xml;

namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
    public class XmlDocumentWrapper : IXmlDocumentWrapper
    {
        private readonly XmlDocument m_document = new XmlDocument { XmlResolver = null };

        public void Load(string file, long maxCharactersInDocument, DtdProcessing dtdProcessing)
        {
            var settings = new XmlReaderSettings
            {
                MaxCharactersInDocument = maxCharactersInDocument,
                DtdProcessing = dtdProcessing,
                XmlResolver = null
            };
            using (XmlReader reader = XmlReader.Create(file, settings))
            {
                m_document.Load(reader);
            }
        }

        public XmlNameTable GetNameTable()
        {
            return m_document.NameTable;
        }

        public XmlNode SelectSingleNode(string xpath)
        {
            return m_document.SelectSingleNode(xpath);
        }

        public XmlNode SelectSingleNode(string xpath, XmlNamespaceManager nsmgr)
        {
            return m_document.SelectSingleNode(xpath, nsmgr);
        }

        public XmlNodeList SelectNodes(string xpath, XmlNamespaceManager nsmgr)
        {
            return m_document.SelectNodes(xpath, nsmgr);
        }
    }
}
