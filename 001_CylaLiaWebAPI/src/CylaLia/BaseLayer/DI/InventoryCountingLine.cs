// The project's layer over the ERP's DI API: InventoryCountingLine, passed through to SAPbobsCOM.InventoryCountingLine.
using System;

namespace CylaLia.BaseLayer.DI
{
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
        double UoMCountedQuantity { get; set; }
        string BarCode { get; set; }
        InventoryCountingSerialNumbers InventoryCountingSerialNumbers { get; }
        InventoryCountingBatchNumbers InventoryCountingBatchNumbers { get; }
    }
}
