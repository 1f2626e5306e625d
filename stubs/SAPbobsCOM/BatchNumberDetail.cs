// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a batch master record (OBTN).
using System;

namespace SAPbobsCOM
{
    public class BatchNumberDetail : BusinessObject
    {
        public int DocEntry { get => G<int>("AbsEntry"); set => S(value, "AbsEntry"); }
        public string ItemCode => G<string>();
        public string Batch { get => G<string>("DistNumber"); set => S(value, "DistNumber"); }
        public string BatchAttribute1 { get => G<string>("MnfSerial"); set => S(value, "MnfSerial"); }
        public string BatchAttribute2 { get => G<string>("LotNumber"); set => S(value, "LotNumber"); }
        public DateTime ExpirationDate { get => G<DateTime>("ExpDate"); set => S(value, "ExpDate"); }
        public string Notes { get => G<string>(); set => S(value); }
    }
}
