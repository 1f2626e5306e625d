// The project's layer over the ERP's DI API: InventoryCountingsServiceDataInterfaces, the DI API's values and a name of its own.
namespace CylaLia.BaseLayer.DI
{
    public enum InventoryCountingsServiceDataInterfaces
    {
        icsInventoryCounting, icsInventoryCountingParams, scsiInventoryCountingParams = icsInventoryCountingParams
    }
}
