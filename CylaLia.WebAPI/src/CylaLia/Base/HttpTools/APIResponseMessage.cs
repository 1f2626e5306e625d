using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace CylaLia.Base.HttpTools
{
    /// The answer of an API action: its HTTP status and a JSON body with the message, notification and error of the action.
    public class APIResponseMessage : HttpResponseMessage
    {
        public APIResponseMessage(HTTPStatusCode status, string notification, string error, string errorDescription, string message)
            : this((int)status, new { Message = message, Notification = notification, IsError = status != HTTPStatusCode.OK, Error = error, ErrorDescription = errorDescription })
        {
        }

        /// An error answer: the message, the description of an APIException (and the exception itself unless it says WithoutException)
        /// and the ERP's last error when the company has one.
        public APIResponseMessage(string message, bool isError, int status, Exception ex, CylaLia.BaseLayer.DI.Company company)
            : this(status, new
            {
                Message = message,
                IsError = isError,
                ErrorDescription = (ex as APIException)?.ErrorDescription ?? "",
                Exception = (ex as APIException)?.ExceptionType == ExceptionType.WithoutException ? null : ex?.ToString(),
                ErpError = company != null && company.GetLastErrorCode() != 0 ? company.GetLastErrorDescription() : ""
            })
        {
        }

        private APIResponseMessage(int status, object body) : base((HttpStatusCode)status)
        {
            Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }
    }
}
