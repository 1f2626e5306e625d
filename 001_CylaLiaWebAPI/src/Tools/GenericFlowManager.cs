using System;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    /// The flow of kind T that the service runs: the one a module registered, else this assembly's own implementation of T.
    public static class GenericFlowManager<T> where T : class
    {
        private static T instance;

        public static T Instance => instance ?? (instance = CreateDefault());

        /// Makes flow the one the service runs (a module customising the flow).
        public static void Register(T flow) => instance = flow;

        private static T CreateDefault()
        {
            var type = typeof(T).Assembly.GetTypes().FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && t.GetConstructor(Type.EmptyTypes) != null)
                ?? throw new InvalidOperationException("No flow implements " + typeof(T).Name);
            return (T)Activator.CreateInstance(type);
        }
    }
}
