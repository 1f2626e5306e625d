using System;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    /// The flow of kind T that the service runs: this assembly's implementation of T.
    public static class GenericFlowManager<T> where T : class
    {
        private static T instance;

        public static T Instance => instance ?? (instance = CreateDefault());

        private static T CreateDefault()
        {
            var type = typeof(T).Assembly.GetTypes().FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && t.GetConstructor(Type.EmptyTypes) != null)
                ?? throw new InvalidOperationException("No flow implements " + typeof(T).Name);
            return (T)Activator.CreateInstance(type);
        }
    }
}
