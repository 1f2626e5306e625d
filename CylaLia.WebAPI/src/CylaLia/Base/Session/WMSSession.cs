using System.Collections.Concurrent;

namespace CylaLia.Base.Session
{
    /// The values a terminal keeps between requests (its barcode decoder, business items being edited).
    public class WMSSession
    {
        private readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public WMSSession(string token) { Token = token; }

        public string Token { get; }

        public object Get(string key) => key != null && values.TryGetValue(key, out var v) ? v : null;
        public T Get<T>(string key) => Get(key) is T t ? t : default(T);
        public void Set<T>(string key, T value) => values[key] = value;
        public void Remove(string key) => values.TryRemove(key, out _);
    }
}
