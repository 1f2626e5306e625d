/*
 * Gates Web API actions in a fixed order: anonymous-marked actions pass, then a request with a
 * live connection token passes, and only then are Authorization credentials turned into an
 * identity and logged in. The token from the login is put into the request before the action runs,
 * so the action reads it as if the client had sent it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Tools;

namespace CylaLia.Tools.Licensing
{
    /// Lets through requests whose "token" header names a registered connection (and [AllowAnonymous] actions).
    /// A request with login credentials in its Authorization header is logged in after the licence and user checks: its new token comes back in the "token" response header.
    public class CTAuthorizeAttribute : FilterAttribute, IAuthorizationFilter
    {
        /// <summary>
        /// Only one instance of this filter may be applied to a target.
        /// </summary>
        public override bool AllowMultiple => false;

        public async Task<HttpResponseMessage> ExecuteAuthorizationFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            // Both the action and its controller are checked, so marking either one is enough; the
            // continuation runs the rest of the pipeline unchanged.
            if (actionContext.ActionDescriptor.GetCustomAttributes<AllowAnonymousAttribute>().Any() || actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<AllowAnonymousAttribute>().Any())
                return await continuation();
            var request = actionContext.Request;
            var manager = ConnectionManager.Manager;
            // A token that ConnectionManager resolves to a connection needs no login.
            if (manager.Get(request.GetHeader("token")) != null) return await continuation();
            if (request.Headers.Authorization == null) return Refuse(request, "Not logged in");
            string token;
            try
            {
                IdentityModel identity = IdentityTools.Manager.GetIdentityModel(request);
                // A non-empty ErrorMessage from the identity checks stops the request before Login
                // is called.
                if (!string.IsNullOrEmpty(identity.ErrorMessage)) return Refuse(request, identity.ErrorMessage);
                token = manager.Login(request, identity);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException)
            {
                return Refuse(request, ex.Message);
            }
            // Removing first leaves exactly one token value, since Add would append to a stale
            // token the client sent.
            request.Headers.Remove("token");
            request.Headers.Add("token", token);
            var response = await continuation();
            response.Headers.Add("token", token);
            return response;
        }

        /// <summary>
        /// Every refusal is a 401 whose body is the plain-text reason.
        /// </summary>
        private static HttpResponseMessage Refuse(HttpRequestMessage request, string message) =>
            new HttpResponseMessage(HttpStatusCode.Unauthorized) { RequestMessage = request, ReasonPhrase = "Unauthorized", Content = new StringContent(message) };
    }
}
