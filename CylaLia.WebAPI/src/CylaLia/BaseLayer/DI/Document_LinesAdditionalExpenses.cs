// The project's layer over the ERP's DI API: Document_LinesAdditionalExpenses, passed through to SAPbobsCOM.Document_LinesAdditionalExpenses.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface Document_LinesAdditionalExpenses : Lines
    {
        int ExpenseCode { get; set; }
        int GroupCode { get; set; }
        string VatGroup { get; set; }
        double LineTotal { get; set; }
        string DistributionRule { get; set; }
    }
}
