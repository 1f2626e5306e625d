/*
 * OWIN startup that wires the whole server in one pass. It registers services, adds the "asmver"
 * NLog layout renderer and puts Hangfire on in-memory storage. It then builds the Web API
 * configuration with three global filters, the plugin assembly resolver, attribute routes plus a
 * conventional route, and JSON serializer settings. Middleware is added in this order: index.html
 * default files, static files from wwwroot, the Hangfire dashboard and server, then Web API. Last,
 * it schedules the connection and transaction cleanup jobs from the configured period and approves
 * the server licence.
 */
using CylaLia.Service.Host.Configuration;
using CylaLia.WebAPI;
using CylaLia.WebAPI.Configuration;
using CylaLia.WebAPI.Tools;
using CylaLia.Tools.Licensing;
using Hangfire;
using Hangfire.MemoryStorage;
using System;
using System.IO;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using CylaLia.Host;
using System.Linq.Expressions;
using CylaLia.WMS.API.JsonTools;
using CylaLia.WMS.API.Barcoder;
using Newtonsoft.Json;
using NLog.Config;
using NLog.LayoutRenderers;
using Microsoft.Owin.StaticFiles;
using Microsoft.Owin.FileSystems;
using Owin;

namespace CylaLia.Service.Host
{
    public class Startup
    {
        public void Configuration(Owin.IAppBuilder appBuilder)
        {
            Bootstrapper.RegisterServices();

            var LayoutRenderers = ConfigurationItemFactory.Default.LayoutRenderers;
            // Makes ${asmver} usable in NLog layouts; it is rendered by
            // AssemblyVersionLayoutRenderer.
            LayoutRenderers.RegisterDefinition("asmver", typeof(CylaLia.WebAPI.Tools.AssemblyVersionLayoutRenderer));
            // With memory storage, jobs and recurring definitions exist only inside this process,
            // which is why the cleanup jobs are registered again below on every start.
            Hangfire.GlobalConfiguration.Configuration.UseMemoryStorage();
            

            // Configure Web API for self-host. 
            HttpConfiguration config = new HttpConfiguration();
            config.Filters.Add(new CylaLiaExceptionAttribute());
            config.Filters.Add(new ReturnedTypeActionFilterAttribute());
            config.Filters.Add(new CTAuthorizeAttribute());
            // Swapping in CTAssemblyResolver lets controllers in Plugins DLLs be discovered.
            config.Services.Replace(typeof(IAssembliesResolver), new CTAssemblyResolver());
            // Attribute routes, such as the [Route] templates on WarehousesController, are added
            // to the route table before the "API Default" convention route.
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "API Default",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
            // The serializer gets a converter for IBarcodeProcessingRule, ignores reference loops
            // instead of failing, and writes dates as "yyyy-MM-dd HH:mm:ss", with no "T" separator
            // and no offset.
            var formatter = config.Formatters.JsonFormatter;
            ((JsonMediaTypeFormatter)formatter).SerializerSettings.Converters.Add(new NewtonsoftInterfaceJsonConverter<IBarcodeProcessingRule>());
            ((JsonMediaTypeFormatter)formatter).SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            ((JsonMediaTypeFormatter)formatter).SerializerSettings.DateFormatString = "yyyy-MM-dd HH:mm:ss";
            // With DateParseHandling.None, date-like JSON strings stay strings instead of being
            // turned into DateTime values.
            if( AppConfiguration.Instance.JsonDisableDateParseHandling) ((JsonMediaTypeFormatter)formatter).SerializerSettings.DateParseHandling = DateParseHandling.None;
            // Browsers list text/html in their Accept header, so registering it on the JSON
            // formatter makes browser requests get JSON.
            formatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));

            var relativePath = string.Format("..{0}",System.IO.Path.DirectorySeparatorChar);
            // The web root is the parent of the executing assembly's folder. For an assembly in
            // app\bin, files are served from app\bin\..\wwwroot.
            var physicalPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), relativePath);

            DefaultFilesOptions defaultFilesOptions = new DefaultFilesOptions();
            // Clearing the built-in names leaves index.html as the only default document.
            defaultFilesOptions.DefaultFileNames.Clear();
            defaultFilesOptions.DefaultFileNames.Add("index.html");
            defaultFilesOptions.FileSystem = new PhysicalFileSystem(Path.Combine(physicalPath, "wwwroot"));

            // UseDefaultFiles only rewrites a directory request to index.html, so it must come
            // before UseStaticFiles, which serves the file.
            appBuilder.UseDefaultFiles(defaultFilesOptions);

            appBuilder.UseStaticFiles(new StaticFileOptions
            {
                ServeUnknownFileTypes = true,
                FileSystem = new PhysicalFileSystem(Path.Combine(physicalPath, "wwwroot")),
            });


            appBuilder.UseHangfireDashboard();
            appBuilder.UseHangfireServer();
            appBuilder.UseWebApi(config);

            var singleton = CylaLia.Tools.Licensing.RsaEncryption.Instance.ToString();
            // ConnectionCleanupPeriod is read as minutes. For example, 90 gives 1h30m: Hours is 1,
            // so both jobs run hourly and the 30 minutes are dropped. 45 gives Hours 0 and Minutes
            // 45, so both jobs run every 45 minutes. 0 schedules no jobs.
            var cleanupTS = TimeSpan.FromMinutes(ConfigurationWMS.WMSConfiguration.Manager.ConnectionCleanupPeriod);

            if (cleanupTS.Hours > 0)
            {
                // Hangfire stores the call expression rather than this instance and creates a
                // Startup to run the job, so the job method must be public. The default recurring
                // job id is built from type and method name, so re-registering on each start
                // updates the job instead of duplicating it.
                RecurringJob.AddOrUpdate(() => this.CleanupConnections(), Cron.HourInterval(((cleanupTS.Hours) > 59) ? 59 : cleanupTS.Hours));
                RecurringJob.AddOrUpdate(() => this.CleanupTransactions(), Cron.HourInterval(((cleanupTS.Hours) > 59) ? 59 : cleanupTS.Hours));
            }
            else if (cleanupTS.Minutes > 0)
            {
                // In this branch the configured minute count goes into the cron interval
                // unchanged.
                RecurringJob.AddOrUpdate(() => this.CleanupConnections(), Cron.MinuteInterval(ConfigurationWMS.WMSConfiguration.Manager.ConnectionCleanupPeriod));
                RecurringJob.AddOrUpdate(() => this.CleanupTransactions(), Cron.MinuteInterval(ConfigurationWMS.WMSConfiguration.Manager.ConnectionCleanupPeriod));
            }
            Base.Connection.LicenceServerConnection.Manager.AproveWMSServerLicense();
        }

        public void CleanupConnections()
        {
            // GetOrCreate gives the container's ConnectionManager, creating one if none is
            // registered, and unused connections are freed against the configured idle time.
            var connectionManager = OpenNETCF.IoC.RootWorkItem.Services.GetOrCreate<CylaLia.Connection.ConnectionManager>();
            connectionManager.FreeUnusedConnection(ConfigurationWMS.WMSConfiguration.Manager.ConnectionCleanupIdleTime);
        }

        public void CleanupTransactions()
        {
            // Same pattern as CleanupConnections, but it frees unused transactions through the SU
            // transaction service with the same idle time.
            var transactionService = OpenNETCF.IoC.RootWorkItem.Services.GetOrCreate<WMS.API.Services.SU.ISUTransactionService>();
            transactionService.FreeUnusedTransactions(ConfigurationWMS.WMSConfiguration.Manager.ConnectionCleanupIdleTime);
        }
    }
}
