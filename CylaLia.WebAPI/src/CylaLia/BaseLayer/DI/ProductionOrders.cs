// The project's layer over the ERP's DI API: ProductionOrders, passed through to SAPbobsCOM.ProductionOrders.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface ProductionOrders : BusinessObject
    {
        int AbsoluteEntry { get; set; }
        int DocumentNumber { get; set; }
        string ItemNo { get; set; }
        double PlannedQuantity { get; set; }
        double CompletedQuantity { get; set; }
        string Warehouse { get; set; }
        DateTime DueDate { get; set; }
        ProductionOrders_Lines Lines { get; }
        bool GetByKey(int AbsoluteEntry);
    }
}
