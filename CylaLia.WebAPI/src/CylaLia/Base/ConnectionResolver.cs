using System.Net.Http;
using System.Threading;
using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;

namespace CylaLia.Base
{
    /// The connection of the request being served (by its "token" header), for code that is handed no controller.
    public static class ConnectionResolver
    {
        private static readonly AsyncLocal<HttpRequestMessage> request = new AsyncLocal<HttpRequestMessage>();

        /// The request being served (set as a controller starts on it).
        public static HttpRequestMessage Request { get => request.Value; set => request.Value = value; }

        public static WMSConnection Connection => Request.GetWMSConnection(true);

        /// The ERP company of the caller's connection.
        public static SAPbobsCOM.Company GetCompanyService() => Connection.Company;
    }
}
