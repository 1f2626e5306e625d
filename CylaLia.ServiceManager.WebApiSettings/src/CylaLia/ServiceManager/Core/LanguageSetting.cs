using System;

namespace CylaLia.ServiceManager.Core
{
    public class LanguageSetting : Exception
    {
        /// <summary>
        /// The inner exception comes first and the message second, which is the reverse of
        /// FillingBoxes and SapException.
        /// </summary>
        public LanguageSetting(Exception innerException, string message)
            : base(message, innerException)
        {
        }
    }
}
