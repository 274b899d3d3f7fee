// Stand-in for the CommonUtils library's OsFiles.XmlDocumentWrapper part: XML document contract.
using System.Xml;

namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
    public interface IXmlDocumentWrapper
    {
        void Load(string file, long maxCharactersInDocument, DtdProcessing dtdProcessing);

        XmlNameTable GetNameTable();

        XmlNode SelectSingleNode(string xpath);

        XmlNode SelectSingleNode(string xpath, XmlNamespaceManager nsmgr);

        XmlNodeList SelectNodes(string xpath, XmlNamespaceManager nsmgr);
    }
}
