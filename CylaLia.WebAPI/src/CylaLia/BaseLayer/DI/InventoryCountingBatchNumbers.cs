// The project's layer over the ERP's DI API: InventoryCountingBatchNumbers, passed through to SAPbobsCOM.InventoryCountingBatchNumbers.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface InventoryCountingBatchNumbers : IDisposable
    {
        int Count { get; }
        InventoryCountingBatchNumber Item(object Index);
        InventoryCountingBatchNumber Add();
        void Remove(int Index);
        UserFields UserFields { get; }
    }
}
