namespace CylaLia.WMS.API.AppEngine
{
    /// The jobs of the CylaLia AppEngine (a server outside this service). No AppEngine is connected here, so no job
    /// is enabled and the callers do the work themselves.
    public static class AEPluginManager
    {
        public static bool IsJobEnabled(string token, string pluginName, string jobName) => false;
    }
}
