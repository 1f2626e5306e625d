namespace CylaLia.Base
{
    /// An error that is only its message.
    public class SimpleException : System.Exception
    {
        public SimpleException(string message) : base(message) { }
    }
}
