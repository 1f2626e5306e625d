using System;

namespace CylaLia.Core
{
    /// A request the business rules refuse; its message goes back to the caller.
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message) { }
    }
}
