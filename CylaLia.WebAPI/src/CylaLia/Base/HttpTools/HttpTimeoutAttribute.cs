/*
 * Races the action against a delay set by the company's custom option HttpTimeoutValue and answers
 * 408 if the delay finishes first. Without a connection, or with a value that does not parse or is
 * zero or below, the action just runs with no limit.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions.Http;

namespace CylaLia.Base.HttpTools
{
    /// A long action answers 408 when it runs longer than the custom option HttpTimeoutValue (seconds; unset: no limit).
    [AttributeUsage(AttributeTargets.Method)]
    public class HttpTimeoutAttribute : FilterAttribute, IActionFilter
    {
        public async Task<HttpResponseMessage> ExecuteActionFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            var conn = actionContext.Request.GetWMSConnection();
            // The action starts before the option is read, so a timeout only stops the waiting:
            // the action keeps running after the 408 has been returned.
            var action = continuation();
            if (conn == null || !int.TryParse(CustomConfigurationManager.GetReader(conn).ReadValue("HttpTimeoutValue"), out int seconds) || seconds <= 0)
                return await action;
            if (await Task.WhenAny(action, Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken)) == action)
                return await action;
            return new HttpResponseMessage(HttpStatusCode.RequestTimeout) { Content = new StringContent("The request took longer than " + seconds + " s") };
        }
    }
}
