using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI
{
    /// An answer of the SU document API with the status and message given (the message as the content).
    public class CTWebAPIException : HttpResponseException
    {
        public CTWebAPIException(string message, HttpStatusCode status)
            : base(new HttpResponseMessage(status) { Content = new StringContent(message) })
        {
        }
    }
}
