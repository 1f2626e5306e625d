// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a serial number master record (OSRN).
using System;

namespace SAPbobsCOM
{
    public class SerialNumberDetail : BusinessObject
    {
        public int DocEntry { get => G<int>("AbsEntry"); set => S(value, "AbsEntry"); }
        public string ItemCode => G<string>();
        public string SerialNumber { get => G<string>("DistNumber"); set => S(value, "DistNumber"); }
        public string MfrSerialNo { get => G<string>("MnfSerial"); set => S(value, "MnfSerial"); }
        public DateTime ExpirationDate { get => G<DateTime>("ExpDate"); set => S(value, "ExpDate"); }
        public string Notes { get => G<string>(); set => S(value); }
    }
}
