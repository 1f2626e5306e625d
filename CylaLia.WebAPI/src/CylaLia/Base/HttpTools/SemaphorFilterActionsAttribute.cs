/*
 * When the company's ManagerSemaphorEnable option is set, marked actions on one company database
 * run one at a time behind a shared semaphore. A request that cannot get in within a bounded wait
 * gets 409 Conflict with a translated message. Without a connection, or with the option off, the
 * action runs ungated.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;

namespace CylaLia.Base.HttpTools
{
    /// With the custom option ManagerSemaphorEnable, the marked actions of one company run one at a time; a request waits
    /// ManagerSemaphorWaitTimeValue seconds (default 5) when ManagerSemaphorWaitTimeEnable is set, else until its turn.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class SemaphorFilterActionsAttribute : FilterAttribute, IActionFilter
    {
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> semaphores = new ConcurrentDictionary<string, SemaphoreSlim>();

        public override bool AllowMultiple => false;

        public async Task<HttpResponseMessage> ExecuteActionFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            var conn = actionContext.Request.GetWMSConnection();
            if (conn == null) return await continuation();
            var config = CustomConfigurationManager.GetReader(conn);
            if (!config.ReadBoolValue("ManagerSemaphorEnable")) return await continuation();
            // The key joins the server and database names: server SRV and database DB give SRV_DB,
            // so two databases on one server do not block each other.
            var semaphore = semaphores.GetOrAdd(conn.ServerName + "_" + conn.DatabaseName, k => new SemaphoreSlim(1, 1));
            // A missing, unparsable or non-positive value falls back to 5, so "0" or "abc" gives 5
            // seconds and "12" gives 12.
            int seconds = int.TryParse(config.ReadValue("ManagerSemaphorWaitTimeValue"), out var s) && s > 0 ? s : 5;
            var wait = config.ReadBoolValue("ManagerSemaphorWaitTimeEnable") ? TimeSpan.FromSeconds(seconds) : Timeout.InfiniteTimeSpan;
            // This returns false only when a bounded wait runs out; with the infinite wait it
            // blocks until its turn, or throws if the request is cancelled.
            if (!await semaphore.WaitAsync(wait, cancellationToken))
                return new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent(conn.Translator().Translate("Another transaction is in progress. Please try again.")) };
            try { return await continuation(); }
            finally { semaphore.Release(); }
        }
    }
}
