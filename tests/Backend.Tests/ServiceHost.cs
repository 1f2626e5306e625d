using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using CylaLia.Connection;
using CylaLia.Service.Host;
using Newtonsoft.Json.Linq;
using Owin;

namespace Backend.Tests
{
    /// <summary>
    /// Hosts the service's own pipeline in memory: Startup.Configuration builds it on an app builder exactly as at the
    /// service's start (modules loaded first, as Main does), up to the server licence approval, which the licence
    /// server's stand-in refuses. Tests begin behind the licence checks, with a connection registered as the login does.
    /// </summary>
    public static class ServiceHost
    {
        private static readonly Lazy<(AppBuilder App, Exception Refusal)> Pipeline = new Lazy<(AppBuilder, Exception)>(() =>
        {
            TestDatabase.EnsureCreated();
            ServiceStart.Modules();
            var app = new AppBuilder();
            Exception refusal = null;
            try { new Startup().Configuration(app); }
            catch (Exception ex) { refusal = ex; }
            // The plug-in resolver looks beside the entry assembly, which a test runner doesn't have; the Plugins folder is empty here.
            ((HttpConfiguration)app.Properties["HttpConfiguration"]).Services.Replace(typeof(IAssembliesResolver), new ServiceAssemblies());
            return (app, refusal);
        });

        public static Exception LicenceRefusal => Pipeline.Value.Refusal;

        public static HttpClient Client(string token = null)
        {
            var client = new HttpClient(new PipelineHandler(Pipeline.Value.App)) { BaseAddress = new Uri("http://localhost/") };
            if (token != null) client.DefaultRequestHeaders.Add("token", token);
            return client;
        }

        /// Opens a connection on the test company and registers it under a new token, as the login does after its checks.
        public static string Register()
        {
            _ = Pipeline.Value;
            var token = Guid.NewGuid().ToString("N");
            ConnectionManager.Manager.Register(token, TestDatabase.OpenConnection(), TestDatabase.User);
            return token;
        }

        /// Register, with the session's bar-code decoder that the login sets (the scan routes read it).
        public static string RegisterWithScanner()
        {
            var token = Register();
            CylaLia.WebAPI.Tools.IdentityTools.Manager.RegisterBarCodeScanner(new HttpRequestMessage(), ConnectionManager.Manager.GetConnection(token), token);
            return token;
        }

        /// An address on this machine on a port that is free now, for a stand-in server the tests start.
        public static string LocalAddress()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var address = $"http://localhost:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            return address;
        }

        /// Runs body with the serialization add-on on (SerializationEnabled) and the Service Layer stand-in on a local port as the
        /// service's Service Layer; both are undone after.
        public static void WithSerializationAddOn(string token, Action body)
        {
            var address = LocalAddress();
            var manager = CylaLia.ConfigurationWMS.WMSConfiguration.Manager;
            var before = manager.ServiceLayerAddress;
            var connection = ConnectionManager.Manager.GetConnection(token);
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('SerializationEnabled', 'Tests', 'true') ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = 'true'");
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            using (new ServiceLayer.ServiceLayerServer(address, TestDatabase.Server))
                try
                {
                    manager.ServiceLayerAddress = address;
                    body();
                }
                finally
                {
                    manager.ServiceLayerAddress = before;
                    TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'SerializationEnabled'");
                    CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
                }
        }

        /// A route's answer to the JSON body sent with the method; the route must succeed.
        public static string Sent(HttpClient client, HttpMethod method, string route, string body)
        {
            var response = client.SendAsync(new HttpRequestMessage(method, route) { Content = new StringContent(body, Encoding.UTF8, "application/json") }).Result;
            var text = response.Content?.ReadAsStringAsync().Result;
            Xunit.Assert.True(response.IsSuccessStatusCode, route + " " + response.StatusCode + " " + text);
            return text;
        }

        /// A route's JSON answer to a PUT of the given JSON body.
        public static JToken Put(HttpClient client, string route, string json) =>
            JToken.Parse(client.PutAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        /// A business item body with the given header properties.
        public static string Header(params (string Name, object Value)[] values) =>
            "{\"Header\":[" + string.Join(",", values.Select(v => "{\"Name\":\"" + v.Name + "\",\"Value\":" + JToken.FromObject(v.Value).ToString(Newtonsoft.Json.Formatting.None) + "}")) + "]}";

        /// One header property's values over a list of returned business items.
        public static string[] Column(JToken rows, string name) =>
            rows.Select(r => (string)r["Header"].First(p => (string)p["Name"] == name)["Value"]).ToArray();

        /// The assemblies loaded in the run, as the service has them: without the settings program's WPF ones, whose types Mono cannot load.
        private class ServiceAssemblies : DefaultAssembliesResolver
        {
            public override ICollection<Assembly> GetAssemblies() =>
                base.GetAssemblies().Where(a => !a.GetReferencedAssemblies().Any(r => r.Name == "PresentationFramework")).ToList();
        }

        private class PipelineHandler : HttpMessageHandler
        {
            private readonly AppBuilder app;
            public PipelineHandler(AppBuilder app) { this.app = app; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => app.Invoke(request, cancellationToken);
        }
    }
}
