/*
 * Runs a marked action for only one request at a time per lock key, which
 * BaseController.LockObject derives from the request; requests with the same key queue on one
 * semaphore kept in a static dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace CylaLia.Base.HttpTools
{
    /// The marked action runs for one terminal (token) at a time; a second request waits for the first.
    [AttributeUsage(AttributeTargets.Method)]
    public class HttpLockAttribute : FilterAttribute, IActionFilter
    {
        private static readonly ConcurrentDictionary<object, SemaphoreSlim> locks = new ConcurrentDictionary<object, SemaphoreSlim>();

        public async Task<HttpResponseMessage> ExecuteActionFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            // Each new key gets a semaphore on first use, and nothing here removes it, so it lasts
            // for the life of the process.
            var semaphore = locks.GetOrAdd(BaseController.LockObject(actionContext.Request), k => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync(cancellationToken);
            // Release sits in finally so an action that throws does not leave later requests for
            // the same key waiting.
            try { return await continuation(); }
            finally { semaphore.Release(); }
        }
    }
}
