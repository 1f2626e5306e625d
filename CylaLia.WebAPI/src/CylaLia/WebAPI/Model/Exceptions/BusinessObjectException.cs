namespace CylaLia.WebAPI.Model.Exceptions
{
    /// A request a business object cannot serve (message for the caller).
    public class BusinessObjectException : System.Exception
    {
        public BusinessObjectException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
