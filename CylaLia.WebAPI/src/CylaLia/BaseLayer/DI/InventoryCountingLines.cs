// The project's layer over the ERP's DI API: InventoryCountingLines, passed through to SAPbobsCOM.InventoryCountingLines.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface InventoryCountingLines : IDisposable
    {
        int Count { get; }
        InventoryCountingLine Item(object Index);
        InventoryCountingLine Add();
        void Remove(int Index);
        UserFields UserFields { get; }
    }
}
