// The project's layer over the ERP's DI API: InventoryCountingParams, passed through to SAPbobsCOM.InventoryCountingParams.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface InventoryCountingParams : IDisposable
    {
        int DocumentEntry { get; set; }
        int DocumentNumber { get; set; }
    }
}
