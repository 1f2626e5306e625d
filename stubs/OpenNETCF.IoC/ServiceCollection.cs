// Stand-in for OpenNETCF.IoC (not served): services registered by type, one instance each.
using System;
using System.Collections.Generic;

namespace OpenNETCF.IoC
{
    public class ServiceCollection
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void Add(Type registerAs, object service)
        {
            lock (services)
            {
                if (services.ContainsKey(registerAs)) throw new ArgumentException("A service of type " + registerAs.FullName + " is already registered");
                services[registerAs] = service;
            }
        }

        public void Add<TService>(TService service) => Add(typeof(TService), service);

        public TRegisterAs AddNew<TService, TRegisterAs>() where TService : class, TRegisterAs, new()
        {
            var service = new TService();
            Add(typeof(TRegisterAs), service);
            return service;
        }

        public object Get(Type serviceType)
        {
            lock (services) return services.TryGetValue(serviceType, out var s) ? s : null;
        }

        public TService Get<TService>() => (TService)Get(typeof(TService));

        public TService GetOrCreate<TService>()
        {
            lock (services)
            {
                if (!services.TryGetValue(typeof(TService), out var s))
                {
                    s = Activator.CreateInstance(typeof(TService));
                    services[typeof(TService)] = s;
                }
                return (TService)s;
            }
        }

        public void Remove<TService>()
        {
            lock (services) services.Remove(typeof(TService));
        }
    }
}
