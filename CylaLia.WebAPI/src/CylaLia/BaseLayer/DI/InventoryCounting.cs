// The project's layer over the ERP's DI API: InventoryCounting, passed through to SAPbobsCOM.InventoryCounting.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface InventoryCounting : BusinessObject
    {
        int DocumentEntry { get; set; }
        int DocumentNumber { get; set; }
        int Series { get; set; }
        DateTime CountDate { get; set; }
        string Remarks { get; set; }
        InventoryCountingLines InventoryCountingLines { get; }
    }
}
