// The project's layer over the ERP's DI API: InventoryCountingBatchNumber, passed through to SAPbobsCOM.InventoryCountingBatchNumber.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface InventoryCountingBatchNumber : IDisposable
    {
        UserFields UserFields { get; }
        string BatchNumber { get; set; }
        double Quantity { get; set; }
        MultipleCounterRoleEnum MultipleCounterRole { get; set; }
    }
}
