// Stand-in for Hangfire's OWIN glue (its Owin dependency is not served): the job server runs beside the host.
using Hangfire;

namespace Owin
{
    public static class HangfireAppBuilderExtensions
    {
        /// The dashboard is an OWIN web page that this host does not serve; only its path is recorded.
        public static IAppBuilder UseHangfireDashboard(this IAppBuilder builder, string pathMatch = "/hangfire")
        {
            builder.Properties["hangfire.dashboard"] = pathMatch;
            return builder;
        }

        public static IAppBuilder UseHangfireServer(this IAppBuilder builder)
        {
            builder.Properties["hangfire.server"] = new BackgroundJobServer();
            return builder;
        }
    }
}
