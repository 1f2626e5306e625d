// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the batches of a line (batch master OBTN, log IBT1).
using System;

namespace SAPbobsCOM
{
    public class BatchNumbers : Lines
    {
        public string BatchNumber { get => G<string>("BatchNum"); set => S(value, "BatchNum"); }
        public double Quantity { get => G<double>(); set => S(value); }
        public int BaseLineNumber { get => G<int>("BaseLinNum"); set => S(value, "BaseLinNum"); }
        public string ManufacturerSerialNumber { get => G<string>("MnfSerial"); set => S(value, "MnfSerial"); }
        public string InternalSerialNumber { get => G<string>("LotNumber"); set => S(value, "LotNumber"); }
        public DateTime ExpiryDate { get => G<DateTime>("ExpDate"); set => S(value, "ExpDate"); }
        public DateTime ManufacturingDate { get => G<DateTime>("MnfDate"); set => S(value, "MnfDate"); }
        public DateTime AddmisionDate { get => G<DateTime>("InDate"); set => S(value, "InDate"); }
        public string Location { get => G<string>(); set => S(value); }
        public string Notes { get => G<string>(); set => S(value); }
    }
}
