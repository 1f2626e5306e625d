/*
 * Pairs one key with a sequence of values; the single-type form uses one type for both and can
 * wrap a single value in a one-element array.
 */
using System.Collections.Generic;

namespace CylaLia.WebAPI.Tools
{
    public class DataAggregator<T, K>
    {
        public T Key { get; set; }
        public IEnumerable<K> Values { get; set; }

        public DataAggregator(T key, IEnumerable<K> values)
        {
            Key = key;
            Values = values;
        }
    }

    public class DataAggregator<T> : DataAggregator<T, T>
    {
        public DataAggregator(T key, IEnumerable<T> values) : base(key, values)
        {

        }

        /// One key with a single value.
        public DataAggregator(T key, T value) : base(key, new[] { value })
        {
        }
    }
}
