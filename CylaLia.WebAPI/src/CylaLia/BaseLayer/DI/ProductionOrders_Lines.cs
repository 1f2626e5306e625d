// The project's layer over the ERP's DI API: ProductionOrders_Lines, passed through to SAPbobsCOM.ProductionOrders_Lines.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface ProductionOrders_Lines : Lines
    {
        int DocumentAbsoluteEntry { get; set; }
        int LineNumber { get; set; }
        string ItemNo { get; set; }
        double PlannedQuantity { get; set; }
        double IssuedQuantity { get; set; }
        string Warehouse { get; set; }
        BatchNumbers BatchNumbers { get; }
        SerialNumbers SerialNumbers { get; }
    }
}
