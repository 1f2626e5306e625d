// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the component lines of a production order (WOR1).
namespace SAPbobsCOM
{
    public class ProductionOrders_Lines : Lines
    {
        public int DocumentAbsoluteEntry { get => G<int>("DocEntry"); set => S(value, "DocEntry"); }
        public int LineNumber { get => G<int>("LineNum"); set => S(value, "LineNum"); }
        public string ItemNo { get => G<string>("ItemCode"); set => S(value, "ItemCode"); }
        public double PlannedQuantity { get => G<double>("PlannedQty"); set => S(value, "PlannedQty"); }
        public double IssuedQuantity { get => G<double>("IssuedQty"); set => S(value, "IssuedQty"); }
        public string Warehouse { get => G<string>("wareHouse"); set => S(value, "wareHouse"); }
        public BatchNumbers BatchNumbers => Kid<BatchNumbers>();
        public SerialNumbers SerialNumbers => Kid<SerialNumbers>();
    }
}
