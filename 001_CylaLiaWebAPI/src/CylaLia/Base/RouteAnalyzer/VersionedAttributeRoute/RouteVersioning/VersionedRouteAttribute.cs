using System.Collections.Generic;
using System.Web.Http.Routing;

namespace CylaLia.Base.RouteAnalyzer.VersionedAttributeRoute.RouteVersioning
{
    /// An attribute route that answers only requests of the given API version (header or query "api-version"; none given: 1).
    public class VersionedRouteAttribute : RouteFactoryAttribute
    {
        public VersionedRouteAttribute(string template, int allowedVersion) : base(template)
        {
            AllowedVersion = allowedVersion;
        }

        public int AllowedVersion { get; }

        public override IDictionary<string, object> Constraints => new HttpRouteValueDictionary { { "api-version", new VersionConstraint(AllowedVersion) } };
    }
}
