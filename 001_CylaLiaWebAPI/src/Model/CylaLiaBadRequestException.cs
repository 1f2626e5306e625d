using System;

namespace CylaLia.WebAPI.Model
{
    /// A request missing or giving a wrong value; the message names the value.
    public class CylaLiaBadRequestException : Exception
    {
        public CylaLiaBadRequestException(string name) : base(name) { }
    }
}
