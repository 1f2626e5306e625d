// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a production order (OWOR with WOR1 lines).
using System;

namespace SAPbobsCOM
{
    public class ProductionOrders : BusinessObject
    {
        public int AbsoluteEntry { get => G<int>("DocEntry"); set => S(value, "DocEntry"); }
        public int DocumentNumber { get => G<int>("DocNum"); set => S(value, "DocNum"); }
        public string ItemNo { get => G<string>("ItemCode"); set => S(value, "ItemCode"); }
        public double PlannedQuantity { get => G<double>("PlannedQty"); set => S(value, "PlannedQty"); }
        public double CompletedQuantity { get => G<double>("CmpltQty"); set => S(value, "CmpltQty"); }
        public string Warehouse { get => G<string>(); set => S(value); }
        public DateTime DueDate { get => G<DateTime>(); set => S(value); }
        public ProductionOrders_Lines Lines => Kid<ProductionOrders_Lines>();

        public bool GetByKey(int AbsoluteEntry) => Load(AbsoluteEntry);
    }
}
