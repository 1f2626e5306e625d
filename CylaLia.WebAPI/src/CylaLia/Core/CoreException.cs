using System;

namespace CylaLia.Core
{
    /// A refusal of the WMS's own logic, with the message the caller gets.
    public partial class CoreException : Exception
    {
        public CoreException(string message) : base(message) { }
    }
}
