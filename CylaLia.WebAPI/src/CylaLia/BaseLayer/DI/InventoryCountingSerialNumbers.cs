// The project's layer over the ERP's DI API: InventoryCountingSerialNumbers, passed through to SAPbobsCOM.InventoryCountingSerialNumbers.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface InventoryCountingSerialNumbers : IDisposable
    {
        int Count { get; }
        InventoryCountingSerialNumber Item(object Index);
        InventoryCountingSerialNumber Add();
        void Remove(int Index);
        UserFields UserFields { get; }
    }
}
