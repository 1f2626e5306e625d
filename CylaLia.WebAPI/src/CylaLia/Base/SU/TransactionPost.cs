using System;
using System.Collections.Generic;

namespace CylaLia.Base.SU
{
    /// A warehouse transaction posted to the WMS service: WmsTransType its kind (wmCheck: picked quantities of pick order lines checked), its entries.
    public class TransactionPost
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public int ObjectKey { get; set; }
        public string ObjType { get; set; }
        public string ObjectCode { get; set; }
        public DateTime DocDateTime { get; set; }
        public string CardCode { get; set; }
        public string FromWhsCod { get; set; }
        public string WmsTransType { get; set; }
        public List<TransactionPostEntry> Entries { get; } = new List<TransactionPostEntry>();
    }

    /// One entry: the pick order line (WmsLineNum), the item's planned quantity, from bin, batch and storage unit line.
    public class TransactionPostEntry
    {
        public string ItemCode { get; set; }
        public double PlannQty { get; set; }
        public int WmsLineNum { get; set; }
        public int? BinAbsEntry { get; set; }
        public int? SuLPIID { get; set; }
        public string BatchNum { get; set; }
        public string WhsCode { get; set; }
    }
}
