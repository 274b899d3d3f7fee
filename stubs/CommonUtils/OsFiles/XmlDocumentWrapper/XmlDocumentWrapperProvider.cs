// Stand-in for the CommonUtils library's OsFiles.XmlDocumentWrapper part: factory for XML document wrappers.
namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
    public interface IXmlDocumentWrapperProvider
    {
        IXmlDocumentWrapper GetXmlDocumentWrapper();
    }

    public class XmlDocumentWrapperProvider : IXmlDocumentWrapperProvider
    {
        public IXmlDocumentWrapper GetXmlDocumentWrapper()
        {
            return new XmlDocumentWrapper();
        }
    }
}
