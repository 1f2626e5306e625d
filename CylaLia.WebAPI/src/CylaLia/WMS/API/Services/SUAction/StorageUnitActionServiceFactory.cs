/*
 * Returns a new StorageUnitActionTypeService on each call.
 */
using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.SUAction
{
    public static class StorageUnitActionServiceFactory
    {
        public static IStorageUnitActionTypeService GetStorageUnitActionTypeService(WMSConnection conn) => new StorageUnitActionTypeService();
    }
}
