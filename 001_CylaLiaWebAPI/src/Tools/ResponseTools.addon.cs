using System.Net;
using System.Net.Http;

namespace CylaLia.WebAPI.Tools
{
    public static partial class ResponseTools
    {
        /// The value as JSON with the given status, as GetResponse(object, status) answers.
        public static HttpResponseMessage GetResponse<T>(T value, HttpStatusCode status) => GetResponse((object)value, status);
    }
}
