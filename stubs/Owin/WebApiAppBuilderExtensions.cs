// Stand-in for System.Web.Http.Owin (not served): hands requests to Web API's HttpServer.
using System.Net.Http;
using System.Web.Http;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(configuration));
            builder.Properties["HttpConfiguration"] = configuration;
            return builder.Use(new Middleware((request, token) => invoker.SendAsync(request, token)));
        }
    }
}
