using System;

namespace CylaLia.ServiceManager.Core
{
    /// <summary>
    /// The message comes first and the inner exception second, matching the base Exception
    /// constructor.
    /// </summary>
    public class SapException : Exception
    {
        public SapException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
