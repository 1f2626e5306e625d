using System.Net;

namespace CylaLia.Base
{
    /// A request refused with the message as the answer's text (500).
    public class HttpException : CylaLia.WebAPI.CTWebAPIException
    {
        public HttpException(string message) : base(message, HttpStatusCode.InternalServerError) { }
    }
}
