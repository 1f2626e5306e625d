// The project's layer over the ERP's DI API: InventoryCountingsService, passed through to SAPbobsCOM.InventoryCountingsService.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface InventoryCountingsService : IDisposable
    {
        dynamic GetDataInterface(InventoryCountingsServiceDataInterfaces id);
        InventoryCounting Get(InventoryCountingParams InventoryCountingParams);
        InventoryCountingParams Add(InventoryCounting InventoryCounting);
        void Update(InventoryCounting InventoryCounting);
        void Close(InventoryCountingParams InventoryCountingParams);
    }
}
