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
    }
}
