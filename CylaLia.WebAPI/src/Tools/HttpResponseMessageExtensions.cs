using System;
using System.Net.Http;
using NLog;

namespace CylaLia.WebAPI.Tools
{
    /// The response helpers in extension form.
    public static class HttpResponseMessageExtensions
    {
        private static readonly Logger log = LogManager.GetLogger("CylaLia WMS Server");

        public static void AddPaginationHeader(this HttpResponseMessage response, string paginationHeader) => ResponseTools.AddPaginationHeader(response, paginationHeader);

        /// Logs how many rows the request's query gave and (with queryStart) how long it took.
        public static void BusinessLoggingData(this HttpResponseMessage response, int rowCount, DateTime? queryStart = null) =>
            log.Debug("{0}: {1} rows{2}", response.RequestMessage?.RequestUri, rowCount, queryStart.HasValue ? $" in {(DateTime.Now - queryStart.Value).TotalMilliseconds} ms" : "");
    }
}
