// The project's layer over the ERP's DI API: DocumentsAdditionalExpenses, passed through to SAPbobsCOM.DocumentsAdditionalExpenses.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface DocumentsAdditionalExpenses : Lines
    {
        int LineNum { get; }
        int ExpenseCode { get; set; }
        double LineTotal { get; set; }
        string Project { get; set; }
        string Remarks { get; set; }
        string TaxCode { get; set; }
        string VatGroup { get; set; }
        string DistributionRule { get; set; }
        int BaseDocEntry { get; set; }
        int BaseDocLine { get; set; }
        int BaseDocType { get; set; }
        BoStatus Status { get; }
    }
}
