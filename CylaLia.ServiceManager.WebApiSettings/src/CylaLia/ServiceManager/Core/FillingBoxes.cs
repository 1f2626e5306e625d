using System;

namespace CylaLia.ServiceManager.Core
{
    /// <summary>
    /// The message comes first and the inner exception second, which is the reverse of
    /// LanguageSetting and RegistryError.
    /// </summary>
    public class FillingBoxes : Exception
    {
        public FillingBoxes(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
