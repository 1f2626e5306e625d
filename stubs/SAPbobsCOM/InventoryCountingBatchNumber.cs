// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: one counted batch (INC3).
namespace SAPbobsCOM
{
    public class InventoryCountingBatchNumber : RowData
    {
        public string BatchNumber { get => G<string>("DistNumber"); set => S(value, "DistNumber"); }
        public double Quantity { get => G<double>(); set => S(value); }
        public MultipleCounterRoleEnum MultipleCounterRole { get => G<MultipleCounterRoleEnum>("CounterRole"); set => S(value, "CounterRole"); }
    }
}
