using System.Collections.Generic;

namespace CylaLia.WMS.API.BusinessObjects.BaseDocuments
{
    /// A base document as read for copying into a target document: its lines, expenses and text lines.
    public class BaseDocumentData
    {
        public int DocEntry { get; set; }
        public List<GeneralBaseDocLineData> Lines { get; set; } = new List<GeneralBaseDocLineData>();
        public List<BaseDocumentExpense> DocExpenses { get; set; } = new List<BaseDocumentExpense>();
        public List<BaseDocumentSpecialLines> SpecialLines { get; set; } = new List<BaseDocumentSpecialLines>();
    }
}
