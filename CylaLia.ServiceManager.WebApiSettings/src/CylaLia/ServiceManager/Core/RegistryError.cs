using System;

namespace CylaLia.ServiceManager.Core
{
    public class RegistryError : Exception
    {
        /// <summary>
        /// The inner exception comes first and the message second, which is the reverse of
        /// FillingBoxes and SapException.
        /// </summary>
        public RegistryError(Exception innerException, string message)
            : base(message, innerException)
        {
        }
    }
}
