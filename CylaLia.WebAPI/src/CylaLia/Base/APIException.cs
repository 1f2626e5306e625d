using System;

namespace CylaLia.Base
{
    /// A rule of an API action broken: its message, the HTTP status to answer with and a longer description.
    public class APIException : Exception
    {
        public APIException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
        public int HttpStatusCode { get; set; } = 500;
        public string ErrorDescription { get; set; } = "";
        public ExceptionType ExceptionType { get; set; } = ExceptionType.WithException;
    }
}
