using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Connection;
using OpenNETCF.IoC;

namespace CylaLia.Base.Extensions.Http
{
    public static class HttpRequestMessageExtensions
    {
        /// The first value of the named header, or null.
        public static string GetHeader(this HttpRequestMessage request, string name) =>
            request != null && request.Headers.TryGetValues(name, out IEnumerable<string> values) ? values.FirstOrDefault() : null;

        /// The kinds of client, named by the request's "ClientType" header.
        public enum ClientType { Unknown, Web, webClient, VCL, wdaC }

        public static ClientType GetClientType(this HttpRequestMessage request) =>
            Enum.TryParse(request.GetHeader("ClientType"), true, out ClientType type) ? type : ClientType.Unknown;

        /// The connection registered under the request's "token" header; with required (or create) set, a request without one is answered 401.
        /// forceNewConnection gives a connection of its own (same company and user); logHeader logs the token at debug level; skipForceSLDConnect changes nothing here (no landscape server connection is forced).
        public static WMSConnection GetWMSConnection(this HttpRequestMessage request, bool required = false, bool create = false, bool skipForceSLDConnect = false, bool logHeader = false, bool forceNewConnection = false)
        {
            if (logHeader) NLog.LogManager.GetLogger("CylaLia WMS Server").Debug("token: " + request.GetHeader("token"));
            var conn = RootWorkItem.Services.Get<ConnectionManager>()?.GetConnection(request.GetHeader("token"));
            if (conn == null && (required || create))
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.Unauthorized) { ReasonPhrase = "Not logged in", Content = new StringContent("No connection is registered for this token.") });
            if (conn != null && forceNewConnection)
                conn = new WMSConnection(conn.BaseInfo, conn.UserName, conn.Password, conn.ServerName, conn.DatabaseName, conn.Token, true) { WMSUserName = conn.WMSUserName };
            return conn;
        }

        /// All query-string parameters (the first value of a name given twice).
        public static System.Collections.Generic.Dictionary<string, string> GetQueryStrings(this HttpRequestMessage request) =>
            request.GetQueryNameValuePairs().GroupBy(kv => kv.Key, System.StringComparer.InvariantCultureIgnoreCase).ToDictionary(g => g.Key, g => g.First().Value, System.StringComparer.InvariantCultureIgnoreCase);

        /// The value of a query-string parameter, or null.
        public static string GetQueryString(this HttpRequestMessage request, string key) =>
            request.GetQueryNameValuePairs().Where(kv => string.Equals(kv.Key, key, System.StringComparison.InvariantCultureIgnoreCase)).Select(kv => kv.Value).FirstOrDefault();
    }
}
