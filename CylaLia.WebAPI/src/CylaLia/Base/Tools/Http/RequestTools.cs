using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using CylaLia.Base.Extensions.Http;

namespace CylaLia.Base.Tools.Http
{
    /// Values the terminal sends in request headers.
    public static class RequestTools
    {
        public static string GetToken(HttpRequestMessage request) => request.GetHeader("token");
        public static string GetScannerPrefix(HttpRequestMessage request) => request.GetHeader("ScannerPrefix") ?? "";
        public static string GetScannerSufix(HttpRequestMessage request) => request.GetHeader("ScannerSufix") ?? "";
        public static string GetScannerGroupSeparator(HttpRequestMessage request) => request.GetHeader("ScannerGroupSeparator") ?? "";
        public static string GetUserNameWMS(HttpRequestMessage request) => request.GetWMSConnection()?.WMSUserName;

        /// The client's address: the first X-Forwarded-For entry, else the host's "RemoteIpAddress" request property, else "".
        public static string GetAddressIPv4(HttpRequestMessage request) =>
            request.GetHeader("X-Forwarded-For")?.Split(',')[0].Trim() ?? (request.Properties.TryGetValue("RemoteIpAddress", out var ip) ? ip?.ToString() : null) ?? "";

        /// The list filter values of the query string (all its values but the paging ones and those the action binds itself).
        public static Dictionary<string, string> GetFilterValues(HttpRequestMessage request)
        {
            var bound = new HashSet<string>(request.GetActionDescriptor()?.GetParameters().Select(p => p.ParameterName) ?? Enumerable.Empty<string>(), StringComparer.InvariantCultureIgnoreCase) { "page", "pageSize" };
            return request.GetQueryNameValuePairs().Where(kv => !bound.Contains(kv.Key))
                .GroupBy(kv => kv.Key, StringComparer.InvariantCultureIgnoreCase).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.InvariantCultureIgnoreCase);
        }

        /// The list filter as SQL: each filter value searched in its column (of alias) ignoring case, joined with AND; "" without filter.
        public static string ComposeWhereQuery(HttpRequestMessage request, string alias = "") =>
            string.Join(" AND ", GetFilterValues(request).Where(kv => !string.IsNullOrEmpty(kv.Value)).Select(kv =>
                $"UPPER({(string.IsNullOrEmpty(alias) ? "" : alias + ".")}\"{kv.Key.Replace("\"", "\"\"")}\") LIKE UPPER(N'%{kv.Value.Replace("'", "''")}%')"));
    }
}
