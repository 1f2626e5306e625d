// The project's layer over the ERP's DI API: InventoryCountingSerialNumber, passed through to SAPbobsCOM.InventoryCountingSerialNumber.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface InventoryCountingSerialNumber : IDisposable
    {
        UserFields UserFields { get; }
        string InternalSerialNumber { get; set; }
        string ManufacturerSerialNumber { get; set; }
        double Quantity { get; set; }
        MultipleCounterRoleEnum MultipleCounterRole { get; set; }
    }
}
