using System;

namespace CylaLia.Base
{
    /// A request that lacks what its connection or context must give (e.g. the document's licence information).
    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message)
        {
        }
    }
}
