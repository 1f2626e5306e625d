/*
 * Times each Web API action: OnActionExecuting starts a stopwatch and stores it under a fixed key
 * in the request's properties, and OnActionExecuted takes it back out and logs the elapsed
 * milliseconds with the request's method and URI.
 */
using System.Diagnostics;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using NLog;

namespace CylaLia.WebAPI.Model.TimeActionFilter
{
    /// Logs how long each action took (logger "CylaLia WMS Server", Debug level).
    public class TimeActionFilterAttribute : ActionFilterAttribute
    {
        private const string Key = "TimeActionFilter.Stopwatch";
        private static readonly Logger log = LogManager.GetLogger("CylaLia WMS Server");

        public override void OnActionExecuting(HttpActionContext actionContext) => actionContext.Request.Properties[Key] = Stopwatch.StartNew();

        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            // Nothing is logged if the key is missing or holds something other than a Stopwatch.
            if (context.Request.Properties.TryGetValue(Key, out var sw) && sw is Stopwatch watch)
            {
                context.Request.Properties.Remove(Key);
                log.Debug("{0} {1} took {2} ms", context.Request.Method, context.Request.RequestUri, watch.ElapsedMilliseconds);
            }
        }
    }
}
