using System;

namespace CylaLia.Base
{
    /// A request the business rules refuse; its message is the reason shown to the user.
    public class BusinessLogicException : Exception
    {
        public BusinessLogicException(string message) : base(message)
        {
        }
    }
}
