// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a stock transfer or transfer request (OWTR/OWTQ with lines).
using System;

namespace SAPbobsCOM
{
    public class StockTransfer : BusinessObject
    {
        public int DocEntry { get => G<int>(); set => S(value); }
        public int DocNum { get => G<int>(); set => S(value); }
        public int Series { get => G<int>(); set => S(value); }
        public string CardCode { get => G<string>(); set => S(value); }
        public DateTime DocDate { get => G<DateTime>(); set => S(value); }
        public DateTime TaxDate { get => G<DateTime>(); set => S(value); }
        public DateTime DueDate { get => G<DateTime>("DocDueDate"); set => S(value, "DocDueDate"); }
        public string FromWarehouse { get => G<string>("Filler"); set => S(value, "Filler"); }
        public string ToWarehouse { get => G<string>("ToWhsCode"); set => S(value, "ToWhsCode"); }
        public string Comments { get => G<string>(); set => S(value); }
        public string JournalMemo { get => G<string>("JrnlMemo"); set => S(value, "JrnlMemo"); }
        public int AttachmentEntry { get => G<int>("AtcEntry"); set => S(value, "AtcEntry"); }
        public BoStatus DocumentStatus => G<BoStatus>("DocStatus");
        public StockTransfer_Lines Lines => Kid<StockTransfer_Lines>();

        public bool GetByKey(int DocEntry) => Load(DocEntry);

        public int Close() => Company.Run(() => Store.Close(this));
    }
}
