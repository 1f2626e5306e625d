using System;

namespace CylaLia.Base.Tools.SSCC
{
    /// An SSCC that is malformed or already used.
    public class SSCCException : Exception
    {
        public SSCCException(string message) : base(message) { }
    }
}
