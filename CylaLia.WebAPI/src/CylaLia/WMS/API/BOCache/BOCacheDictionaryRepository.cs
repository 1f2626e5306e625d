/*
 * Thread-safe, in-memory store of business items by key that lasts as long as the instance.
 */
using System.Collections.Concurrent;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.BOCache
{
    public class BOCacheDictionaryRepository : IBOCacheRepository
    {
        private readonly ConcurrentDictionary<string, BusinessItem> items = new ConcurrentDictionary<string, BusinessItem>();

        /// <summary>
        /// A null key returns null instead of throwing.
        /// </summary>
        public BusinessItem Get(string key) => key != null && items.TryGetValue(key, out var bo) ? bo : null;
        public void Set(string key, BusinessItem bo) => items[key] = bo;
    }
}
