// The project's layer over the ERP's DI API: InventoryCountingLine, passed through to SAPbobsCOM.InventoryCountingLine.
using System;

namespace CylaLia.BaseLayer.DI
{
    /// <summary>
    /// Not a cursor like Lines: each counting line is an object of its own, got from
    /// InventoryCountingLines by Item(index) or Add and changed through its properties.
    /// </summary>
    public interface InventoryCountingLine : IDisposable
    {
        UserFields UserFields { get; }
        int LineNumber { get; set; }
        string ItemCode { get; set; }
        string ItemDescription { get; set; }
        string WarehouseCode { get; set; }
        int BinEntry { get; set; }
        double CountedQuantity { get; set; }
        BoYesNoEnum Counted { get; set; }
        string UoMCode { get; set; }
        /// <summary>
        /// UoMCountedQuantity is the count in the UoMCode unit, while CountedQuantity is in
        /// inventory units; Counted marks whether the line was counted at all.
        /// </summary>
        double UoMCountedQuantity { get; set; }
        string BarCode { get; set; }
        string ProjectCode { get; set; }
        string CostingCode { get; set; }
        string CostingCode2 { get; set; }
        string CostingCode3 { get; set; }
        string CostingCode4 { get; set; }
        string CostingCode5 { get; set; }
        InventoryCountingSerialNumbers InventoryCountingSerialNumbers { get; }
        InventoryCountingBatchNumbers InventoryCountingBatchNumbers { get; }
    }
}
