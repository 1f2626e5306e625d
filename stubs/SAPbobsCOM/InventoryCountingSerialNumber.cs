// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: one counted serial number (INC2).
namespace SAPbobsCOM
{
    public class InventoryCountingSerialNumber : RowData
    {
        public string InternalSerialNumber { get => G<string>("DistNumber"); set => S(value, "DistNumber"); }
        public string ManufacturerSerialNumber { get => G<string>("MnfSerial"); set => S(value, "MnfSerial"); }
        public double Quantity { get => G<double>(); set => S(value); }
        public MultipleCounterRoleEnum MultipleCounterRole { get => G<MultipleCounterRoleEnum>("CounterRole"); set => S(value, "CounterRole"); }
    }
}
