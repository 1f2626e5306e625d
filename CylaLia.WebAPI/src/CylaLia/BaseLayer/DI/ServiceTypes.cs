// The project's layer over the ERP's DI API: ServiceTypes, the DI API's values and a name of its own.
namespace CylaLia.BaseLayer.DI
{
    public enum ServiceTypes
    {
        InventoryCountingsService, SerialNumberDetailsService, BatchNumberDetailsService,
        InventoryCountingService = InventoryCountingsService
    }
}
