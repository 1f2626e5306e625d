using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    /// The answer to a request without a body (400 Bad Request).
    public class BadRequestResult : IHttpActionResult
    {
        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadRequest) { ReasonPhrase = "Bad Request" });
    }
}
