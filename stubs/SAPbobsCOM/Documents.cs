// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a marketing or inventory document (header of O*** with lines).
using System;

namespace SAPbobsCOM
{
    /// <summary>
    /// Only these header fields and child collections are declared here; the DI API's Documents
    /// also has many more, such as DocTotal and DocType.
    /// </summary>
    public class Documents : BusinessObject
    {
        public int DocEntry { get => G<int>(); set => S(value); }
        public int DocNum { get => G<int>(); set => S(value); }
        public int Series { get => G<int>(); set => S(value); }
        public string CardCode { get => G<string>(); set => S(value); }
        public string CardName { get => G<string>(); set => S(value); }
        public DateTime DocDate { get => G<DateTime>(); set => S(value); }
        public DateTime DocDueDate { get => G<DateTime>(); set => S(value); }
        public DateTime TaxDate { get => G<DateTime>(); set => S(value); }
        public string Comments { get => G<string>(); set => S(value); }
        public string NumAtCard { get => G<string>(); set => S(value); }
        public string Project { get => G<string>(); set => S(value); }
        public string Reference2 { get => G<string>("Ref2"); set => S(value, "Ref2"); }
        public string JournalMemo { get => G<string>("JrnlMemo"); set => S(value, "JrnlMemo"); }
        public string DocCurrency { get => G<string>("DocCur"); set => S(value, "DocCur"); }
        public int SalesPersonCode { get => G<int>("SlpCode"); set => S(value, "SlpCode"); }
        public int BPL_IDAssignedToInvoice { get => G<int>("BPLId"); set => S(value, "BPLId"); }
        public int AttachmentEntry { get => G<int>("AtcEntry"); set => S(value, "AtcEntry"); }
        public BoObjectTypes DocObjectCode { get => G<BoObjectTypes>("ObjType"); set => S(value, "ObjType"); }
        public BoStatus DocumentStatus => G<BoStatus>("DocStatus");
        public Document_Lines Lines => Kid<Document_Lines>();
        public Document_SpecialLines SpecialLines => Kid<Document_SpecialLines>();
        public DocumentPackages Packages => Kid<DocumentPackages>();
        public DocumentsAdditionalExpenses Expenses => Kid<DocumentsAdditionalExpenses>();
        public AddressExtension AddressExtension => Kid<AddressExtension>();

        public bool GetByKey(int DocEntry) => Load(DocEntry);

        public int SaveDraftToDocument() => Company.Run(() => Store.SaveDraftToDocument(this));

        public int Close() => Company.Run(() => Store.Close(this));
    }
}
