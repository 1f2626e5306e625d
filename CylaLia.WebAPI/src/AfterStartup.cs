using System;
using System.Runtime.CompilerServices;
using CylaLia.Connection;

namespace CylaLia.WebAPI
{
    /// The services that work for the logged-in companies once the service has started: _serviceProvider gives them for the company
    /// of the terminal being served.
    public static class AfterStartup
    {
        public static readonly ServiceProvider _serviceProvider = new ServiceProvider();

        public class ServiceProvider
        {
            private readonly ConditionalWeakTable<WMSConnection, CtApiProcessManager> processManagers = new ConditionalWeakTable<WMSConnection, CtApiProcessManager>();

            /// The web API process manager (CtApiProcessManager) of the served terminal's company; null for a service it doesn't have, or
            /// when no terminal is logged in.
            public T GetService<T>() where T : class
            {
                var connection = ConnectionManager.Manager.LastUsedConnection;
                if (connection == null || typeof(T) != typeof(CtApiProcessManager))
                    return null;
                return (T)(object)processManagers.GetValue(connection, c => new CtApiProcessManager(c.Company));
            }
        }
    }
}
