/*
 * Merges, reads, stores and copies the business items kept by BOCacheService.
 */
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.BOCache
{
    public interface IBOCacheService
    {
        BusinessItem GetCachedBO(BusinessItem bo);
        BusinessItem GetCachedBORaw(BusinessItem bo);
        void UpdateBO(BusinessItem bo);
        BusinessItem ThinnerBO(BusinessItem bo);
    }
}
