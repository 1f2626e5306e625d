/*
 * Storage of cached business items by key for BOCacheService.
 */
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.BOCache
{
    public interface IBOCacheRepository
    {
        BusinessItem Get(string key);
        void Set(string key, BusinessItem bo);
    }
}
