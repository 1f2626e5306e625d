// Stand-in for OpenNETCF.IoC (not served): objects kept under a name.
using System.Collections.Generic;

namespace OpenNETCF.IoC
{
    public class ManagedObjectCollection
    {
        private readonly Dictionary<string, object> items = new Dictionary<string, object>();

        public void Add(object item, string id)
        {
            lock (items) items[id] = item;
        }

        public T AddNew<T>(string id) where T : new()
        {
            var item = new T();
            Add(item, id);
            return item;
        }

        public T Get<T>(string id)
        {
            lock (items) return items.TryGetValue(id, out var item) && item is T t ? t : default(T);
        }

        public void Remove(string id)
        {
            lock (items) items.Remove(id);
        }
    }
}
