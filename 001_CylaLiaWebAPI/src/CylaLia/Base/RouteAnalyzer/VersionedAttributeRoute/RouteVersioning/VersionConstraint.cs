using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Routing;

namespace CylaLia.Base.RouteAnalyzer.VersionedAttributeRoute.RouteVersioning
{
    /// Matches requests whose API version (header or query "api-version"; none given: 1) is the allowed one.
    public class VersionConstraint : IHttpRouteConstraint
    {
        public VersionConstraint(int allowedVersion)
        {
            AllowedVersion = allowedVersion;
        }

        public int AllowedVersion { get; }

        public bool Match(HttpRequestMessage request, IHttpRoute route, string parameterName, IDictionary<string, object> values, HttpRouteDirection routeDirection)
        {
            if (routeDirection != HttpRouteDirection.UriResolution) return true;
            string version = request.Headers.TryGetValues("api-version", out var headers) ? headers.FirstOrDefault()
                : request.GetQueryNameValuePairs().Where(q => q.Key == "api-version").Select(q => q.Value).FirstOrDefault();
            return (int.TryParse(version, out int v) ? v : 1) == AllowedVersion;
        }
    }
}
