using System;

namespace CylaLia.Base
{
    /// An error of the manufacturing add-on; HttpStatusCode null when it gives none.
    public class ProcessForceException : Exception
    {
        public ProcessForceException(string message, int? httpStatusCode = null) : base(message)
        {
            HttpStatusCode = httpStatusCode;
        }

        public int? HttpStatusCode { get; }
    }
}
