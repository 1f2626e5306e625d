using System;

namespace CylaLia.WebAPI.Model
{
    /// Nothing was found for the request.
    public class CylaLiaNoContentException : Exception
    {
        public CylaLiaNoContentException() : base("NoContent") { }
    }
}
