/*
 * Holds a constant naming the inventory-in service.
 */
namespace CylaLia.WMS.API.DocumentsServices
{
    public static class ServiceNameConsts
    {
        public const string InventoryInServiceName = "InventoryInService";
    }
}
