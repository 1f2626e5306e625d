using CylaLia.BaseLayer.DI;

namespace CylaLia.WMS.API.BusinessObjects.BaseDocuments
{
    /// A freight/expense row of a base document or of one of its lines.
    public class BaseDocumentExpense
    {
        public int LineNum { get; set; }
        public int ExpenseCode { get; set; }
        public int GroupCode { get; set; }
        public BoStatus Status { get; set; }
        public double LineTotal { get; set; }
        public string Project { get; set; }
        public string Remarks { get; set; }
        public string TaxCode { get; set; }
        public string VatGroup { get; set; }
        public string DistributionRule { get; set; }
    }
}
