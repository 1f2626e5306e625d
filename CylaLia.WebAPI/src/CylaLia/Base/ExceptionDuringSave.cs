using System;

namespace CylaLia.Base
{
    /// A save of a business object that failed, with the HTTP status to answer with.
    public class ExceptionDuringSave : Exception
    {
        public ExceptionDuringSave(string message, int httpStatusCode = 500) : base(message)
        {
            HttpStatusCode = httpStatusCode;
        }

        public int HttpStatusCode { get; }
    }
}
