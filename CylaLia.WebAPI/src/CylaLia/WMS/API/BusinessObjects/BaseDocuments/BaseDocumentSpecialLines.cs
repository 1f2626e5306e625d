using CylaLia.BaseLayer.DI;

namespace CylaLia.WMS.API.BusinessObjects.BaseDocuments
{
    /// A base document's special (text) line as read from the database.
    public class BaseDocumentSpecialLines
    {
        public int AfterLineNumber { get; set; }
        public string LineText { get; set; }
        public BoDocSpecialLineType LineType { get; set; }
    }
}
