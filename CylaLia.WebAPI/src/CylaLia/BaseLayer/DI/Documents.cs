// The project's layer over the ERP's DI API: Documents, passed through to SAPbobsCOM.Documents.
using System;

namespace CylaLia.BaseLayer.DI
{
    /// <summary>
    /// The header of a document; Lines, SpecialLines, Packages, Expenses and AddressExtension are
    /// get-only, so their content is changed through them and never replaced.
    /// </summary>
    public interface Documents : BusinessObject
    {
        int DocEntry { get; set; }
        int DocNum { get; set; }
        int Series { get; set; }
        string CardCode { get; set; }
        string CardName { get; set; }
        DateTime DocDate { get; set; }
        DateTime DocDueDate { get; set; }
        DateTime TaxDate { get; set; }
        string Comments { get; set; }
        string NumAtCard { get; set; }
        string Project { get; set; }
        string Reference2 { get; set; }
        string JournalMemo { get; set; }
        string DocCurrency { get; set; }
        int SalesPersonCode { get; set; }
        int BPL_IDAssignedToInvoice { get; set; }
        int AttachmentEntry { get; set; }
        BoObjectTypes DocObjectCode { get; set; }
        BoStatus DocumentStatus { get; }
        Document_Lines Lines { get; }
        Document_SpecialLines SpecialLines { get; }
        DocumentPackages Packages { get; }
        DocumentsAdditionalExpenses Expenses { get; }
        AddressExtension AddressExtension { get; }
        /// <summary>
        /// GetByKey fills this object with the stored document and returns false when no document
        /// has that DocEntry; SaveDraftToDocument and Close return the DI API's result code, 0 on
        /// success.
        /// </summary>
        bool GetByKey(int DocEntry);
        int SaveDraftToDocument();
        int Close();
    }
}
