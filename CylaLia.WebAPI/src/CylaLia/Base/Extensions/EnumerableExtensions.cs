using System;
using System.Collections.Generic;

namespace CylaLia.Base.Extensions
{
    public static class EnumerableExtensions
    {
        /// Runs the action on each element in turn.
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
        }
    }
}
