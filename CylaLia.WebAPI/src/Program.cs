using System;
using System.Reflection;
using System.Threading;
using CylaLia.ConfigurationWMS;
using CylaLia.WebAPI;
using Microsoft.Owin.Hosting;

namespace CylaLia.Service.Host
{
    /// <summary>Starts the WMS server on the port from the service settings and runs until stopped.</summary>
    public static class Program
    {
        // The process ends here, whatever background threads remain: returning from Main, Mono aborts them and waits,
        // and Hangfire's ASP.NET shutdown detector thread can swallow that abort and sleep on for ever.
        public static void Main() => Environment.Exit(Run());

        private static int Run()
        {
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            try
            {
                using (WebApp.Start<Startup>(StartOptionFactory.Create(WMSConfiguration.Manager.Port)))
                {
                    Console.WriteLine("CylaLia WMS Server listening on port {0}", WMSConfiguration.Manager.Port);
                    stop.WaitOne();
                }
                return 0;
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                Console.Error.WriteLine("CylaLia WMS Server did not start: " + ex.Message);
                return 1;
            }
        }
    }
}
