/*
 * Holds a constant naming the basic-info warehouse service.
 */
namespace CylaLia.WMS.API.BaseInfo
{
    public static class ServiceNameConsts
    {
        public const string BasicInfoWarehouseService = "BasicInfoWarehouseService";
    }
}
