// Stand-in for Owin/Katana (not served): the application builder, a chain of request handlers.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Owin
{
    /// A middleware answers a request, or gives null to pass it to the next one.
    public delegate Task<HttpResponseMessage> Middleware(HttpRequestMessage request, CancellationToken cancellationToken);

    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
        IAppBuilder Use(object middleware, params object[] args);
    }

    public class AppBuilder : IAppBuilder
    {
        private readonly List<Middleware> chain = new List<Middleware>();
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            chain.Add((Middleware)middleware);
            return this;
        }

        /// Runs the request through the chain; 404 when no middleware answers.
        public async Task<HttpResponseMessage> Invoke(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            foreach (var middleware in chain)
            {
                var response = await middleware(request, cancellationToken);
                if (response != null) return response;
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request };
        }
    }
}
