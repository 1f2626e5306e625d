// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: one line of an inventory counting (INC1).
namespace SAPbobsCOM
{
    /// <summary>
    /// Unlike the DI API's counting line, this one has no read-only InWarehouseQuantity or
    /// Variance.
    /// </summary>
    public class InventoryCountingLine : RowData
    {
        public int LineNumber { get => G<int>("LineNum"); set => S(value, "LineNum"); }
        public string ItemCode { get => G<string>(); set => S(value); }
        public string ItemDescription { get => G<string>("ItemDesc"); set => S(value, "ItemDesc"); }
        public string WarehouseCode { get => G<string>("WhsCode"); set => S(value, "WhsCode"); }
        public int BinEntry { get => G<int>(); set => S(value); }
        public double CountedQuantity { get => G<double>("CountQty"); set => S(value, "CountQty"); }
        public BoYesNoEnum Counted { get => G<BoYesNoEnum>(); set => S(value); }
        public string UoMCode { get => G<string>("UomCode"); set => S(value, "UomCode"); }
        public double UoMCountedQuantity { get => G<double>("UomQty"); set => S(value, "UomQty"); }
        public string BarCode { get => G<string>(); set => S(value); }
        public string ProjectCode { get => G<string>("Project"); set => S(value, "Project"); }
        public string CostingCode { get => G<string>("OcrCode"); set => S(value, "OcrCode"); }
        public string CostingCode2 { get => G<string>("OcrCode2"); set => S(value, "OcrCode2"); }
        public string CostingCode3 { get => G<string>("OcrCode3"); set => S(value, "OcrCode3"); }
        public string CostingCode4 { get => G<string>("OcrCode4"); set => S(value, "OcrCode4"); }
        public string CostingCode5 { get => G<string>("OcrCode5"); set => S(value, "OcrCode5"); }
        public InventoryCountingSerialNumbers InventoryCountingSerialNumbers => Kid<InventoryCountingSerialNumbers>();
        public InventoryCountingBatchNumbers InventoryCountingBatchNumbers => Kid<InventoryCountingBatchNumbers>();
    }
}
