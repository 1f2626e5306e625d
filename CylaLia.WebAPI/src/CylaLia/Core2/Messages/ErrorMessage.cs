namespace CylaLia.Core2.Messages
{
    /// One fault of an answer to the add-on's web API calls: the input it concerns, where it came from and its text.
    public class ErrorMessage
    {
        public object Object { get; set; }
        public string Source { get; set; }
        public string Message { get; set; }
    }
}
