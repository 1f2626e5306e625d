// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the serial numbers of a line (serial master OSRN, log SRI1).
using System;

namespace SAPbobsCOM
{
    public class SerialNumbers : Lines
    {
        public string InternalSerialNumber { get => G<string>("IntrSerial"); set => S(value, "IntrSerial"); }
        public int SystemSerialNumber { get => G<int>("SysSerial"); set => S(value, "SysSerial"); }
        public string ManufacturerSerialNumber { get => G<string>("SuppSerial"); set => S(value, "SuppSerial"); }
        public string BatchID { get => G<string>("BatchId"); set => S(value, "BatchId"); }
        public string ItemCode { get => G<string>(); set => S(value); }
        public double Quantity { get => G<double>(); set => S(value); }
        public int BaseLineNumber { get => G<int>("BaseLinNum"); set => S(value, "BaseLinNum"); }
        public DateTime ExpiryDate { get => G<DateTime>("ExpDate"); set => S(value, "ExpDate"); }
        public DateTime ManufactureDate { get => G<DateTime>("PrdDate"); set => S(value, "PrdDate"); }
        public DateTime ReceptionDate { get => G<DateTime>("InDate"); set => S(value, "InDate"); }
        public string Notes { get => G<string>(); set => S(value); }
    }
}
